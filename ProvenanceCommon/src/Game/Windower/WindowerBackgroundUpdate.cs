namespace Provenance.Common.Game.Windower;

// One Windower update running in the background for a folder, stopped once its limit runs out or the
// app ends. Waiting on it gives up a short grace after the limit.
internal sealed class WindowerBackgroundUpdate
{
    static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    const string Unfinished = "Windower couldn't be fully updated this time, so the game starts with the files it already has.";

    readonly CancellationTokenSource _cts;
    readonly CancellationToken _appEnd;
    readonly Task _task;
    readonly DateTime _giveUp;
    string? _notice;

    internal WindowerBackgroundUpdate(string folder, WindowerUpdateRun run, CancellationToken appEnd, TimeSpan limit)
    {
        Folder = folder;
        _appEnd = appEnd;
        // App end or the limit, whichever comes first, cancels the token the run is retargeted to.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(appEnd);
        _cts.CancelAfter(limit);
        run.Retarget(_cts.Token);
        // For example, a 60 s limit cancels at 60 s, and waiting gives up at 70 s.
        _giveUp = DateTime.UtcNow + limit + Grace;
        _task = Task.Run(() => FinishAsync(run));               // the update itself runs off the caller's thread
    }

    public string Folder { get; }

    public bool Finished => _task.IsCompleted;

    internal Task Done => _task;

    // One-shot: the notice is handed out once and then cleared.
    internal string? TakeNotice() => Interlocked.Exchange(ref _notice, null);

    // Blocks until the update has finished or the time left has run out.
    internal bool Wait(CancellationToken ct) => _task.Wait(Left(), ct);

    // The same without blocking: true once the update has finished, false once the time left has run out.
    internal async Task<bool> WaitAsync(CancellationToken ct = default)
    {
        using var stopTimer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await Task.WhenAny(_task, Task.Delay(Left(), stopTimer.Token));
        stopTimer.Cancel();                                    // the delay isn't left running once the update is done
        // A cancelled caller gets an exception rather than false, even if the update finished.
        ct.ThrowIfCancellationRequested();
        return _task.IsCompleted;
    }

    /// <summary>
    /// This is clamped to zero once the deadline has passed, so a late wait returns at once.
    /// </summary>
    TimeSpan Left() => _giveUp > DateTime.UtcNow ? _giveUp - DateTime.UtcNow : TimeSpan.Zero;

    async Task FinishAsync(WindowerUpdateRun run)
    {
        try
        {
            var result = await run.FinishAsync();
            WindowerLauncher.LogUpdate(result);
            // A run that ends with errors in its result also sets the notice.
            if (result.Errors.Count > 0) _notice = Unfinished;
        }
        catch (OperationCanceledException) when (_appEnd.IsCancellationRequested)
        {
            // This is tested before the next catch, so an app-end cancellation isn't reported as
            // the limit running out and raises no notice.
            Serilog.Log.Information("Windower's update was stopped, Provenance is closing");
        }
        catch (OperationCanceledException)
        {
            // Its own limit ran out while the app is still open.
            Serilog.Log.Warning("Windower's update took longer than its limit, so it was stopped");
            _notice = Unfinished;
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Windower's update failed behind the login");
            _notice = Unfinished;
        }
        finally
        {
            run.Dispose();
            _cts.Dispose();
        }
    }
}

// One list for the whole launcher, keyed by the folder's full path. Stop cancels every update and waits
// for them all within the given time.
internal sealed class WindowerBackgroundUpdates
{
    internal static WindowerBackgroundUpdates Shared { get; } = new();

    readonly object _gate = new();
    readonly Dictionary<string, WindowerBackgroundUpdate> _byFolder = new(StringComparer.OrdinalIgnoreCase);
    readonly CancellationTokenSource _ending = new();

    /// <summary>
    /// The full path without a trailing separator, compared ignoring case, so "C:\W\" and "c:\w"
    /// share an entry.
    /// </summary>
    static string Key(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    internal WindowerBackgroundUpdate Start(string folder, WindowerUpdateRun run, TimeSpan limit)
    {
        var key = Key(folder);
        var update = new WindowerBackgroundUpdate(key, run, _ending.Token, limit);
        // A later start for the same folder replaces the earlier entry.
        lock (_gate) _byFolder[key] = update;
        return update;
    }

    // The update still running for this folder, if there is one.
    internal WindowerBackgroundUpdate? Running(string folder)
    {
        lock (_gate)
            return _byFolder.TryGetValue(Key(folder), out var update) && !update.Finished ? update : null;
    }

    internal void Stop(TimeSpan wait)
    {
        // Cancelled first, so every update's linked token stops before the wait.
        _ending.Cancel();
        WindowerBackgroundUpdate[] all;
        lock (_gate) all = _byFolder.Values.ToArray();
        Task.WaitAll(all.Select(u => u.Done).ToArray(), wait);
    }
}
