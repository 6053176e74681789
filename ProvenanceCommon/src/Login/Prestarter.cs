using System.Diagnostics;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Install;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// Starts the game payload before the login finishes, so pol.exe boots while
/// the login runs. Owns the payload from the pre-start until the hand-over:
/// a login that was cancelled, never comes, or does not take a ready payload
/// within the limit ends the payload before it can collide with later work.
/// No pre-start happens while Ashita or Windower is the third-party hook.
/// </summary>
public sealed class Prestarter
{
    /// <summary>
    /// Test hooks. Any member left null falls back to the real behaviour chosen in the constructor.
    /// </summary>
    internal record Seams
    {
        public Func<bool> GameIsInstalled { get; init; } = null!;
        public Func<Prestarted, bool> PrestartAlive { get; init; } = null!;
        public Action WarmDns { get; init; } = null!;
        public Func<Prestarted> Start { get; init; } = null!;
        public Func<bool, Prestarted> StartFor { get; init; } = null!;
        public TimeSpan? ReadyLimit { get; init; }
    }

    internal const string PrestartLock = "prestart";

    /// <summary>
    /// Shared by every instance. It holds the Environment.TickCount64 milliseconds of the last
    /// warm-up, and 0 means never warmed.
    /// </summary>
    private static long _dnsWarmedAt;

    private readonly ISettingsService _settings;
    private readonly Watcher _watcher;
    private readonly OurPol _pol;
    private readonly Func<bool> _sessionActive;
    private readonly object _gate;
    private readonly Func<bool> _gameIsInstalled;
    private readonly Func<Prestarted, bool> _prestartAlive;
    private readonly Action _warmDns;
    private readonly Func<bool, Prestarted> _start;
    private readonly TimeSpan? _readyLimit;
    private volatile bool _closed;
    private Task<Prestarted?>? _prestart;
    private int _prestartHolds;

    internal Prestarter(ISettingsService settings, Watcher watcher, OurPol pol,
        Func<bool> sessionActive, object gate, Seams? seams = null)
    {
        _settings = settings;
        _watcher = watcher;
        _pol = pol;
        _sessionActive = sessionActive;
        _gate = gate;
        _gameIsInstalled = seams?.GameIsInstalled ?? (() => GameInstalled(_settings.RegionOrDefault));
        // A pre-start without a stamp never counts as alive, so the login starts its own pol.exe.
        _prestartAlive = seams?.PrestartAlive ?? (pre => pre.Stamp is { } s && _pol.Ours(s));
        _warmDns = seams?.WarmDns ?? ResolveDns;
        // StartFor wins over Start. A plain Start ignores the loginComing flag.
        Func<bool, Prestarted> start = seams?.StartFor;
        if (start == null)
        {
            var plain = seams?.Start;
            start = plain != null ? _ => plain() : StartPrestarted;
        }
        _start = start;
        _readyLimit = seams?.ReadyLimit;
    }

    /// True while the viewer holds pre-starts off (see <see cref="HoldPrestarts"/>).
    internal bool Holding
    {
        get { lock (_gate) return _prestartHolds > 0; }
    }

    internal void Close() => _closed = true;

    /// <summary>
    /// Warms the game servers' DNS cache, then starts the pre-start.
    /// </summary>
    public void Prestart(bool loginComing = false)
    {
        _warmDns();
        StartEarly(loginComing);
    }

    /// <summary>
    /// Starts pol.exe ahead of the login so its start-up overlaps the login's
    /// own work. Ignored while our game is running, a pre-start is already
    /// pending or held off, or a third-party hook is in use.
    /// </summary>
    public void StartEarly(bool loginComing = false)
    {
        lock (_gate)
        {
            if (!MayPrestart()) return;
            // Set under the gate, so two callers cannot both start a pre-start.
            _prestart = Task.Run(() => _start(loginComing));
        }
    }

    /// <summary>The start conditions, checked under the gate everywhere.</summary>
    private bool MayPrestart()
    {
        // A pending task, held or not, blocks a second pre-start. This check is also what refuses
        // a given-back task once a new one has started.
        if (_closed || _prestart != null || _sessionActive() || _prestartHolds > 0) return false;
        var third_party = _settings.Current.ThirdPartyHookPlatform;
        return third_party is not (ThirdPartyHook.Ashita or ThirdPartyHook.Windower)
            && PolPaths.Supported(_settings.DetectedRegion);
    }

    /// <summary>Resolves the game servers' addresses so every answer lands in the system DNS cache.</summary>
    private static void ResolveDns()
    {
        var now = Environment.TickCount64;
        // Warms at most once per 600_000 ms (10 minutes). For example, warmed at tick 1_000_000
        // and called again at 1_500_000 gives 500_000 < 600_000, so the call is skipped.
        if (_dnsWarmedAt != 0 && now - _dnsWarmedAt < 600_000) return;
        _dnsWarmedAt = now;
        // Fire and forget. The answer itself is never used, and a lookup failure only leaves the
        // cache cold.
        _ = Task.Run(async () =>
        {
            try { await System.Net.Dns.GetHostAddressesAsync("ci000.pol.com").ConfigureAwait(false); }
            catch (System.Net.Sockets.SocketException) { }
        });
    }

    internal Prestarted? StartPrestarted(bool loginComing = false)
    {
        try
        {
            var (viewer, game, launcher) = _watcher.FindFiles();
            if (game == null || !_gameIsInstalled() || SignedBuilds.Check(viewer) != ViewerBuild.State.Supported) return null;
            if (ViewerQueue.QueuedWorkPending(viewer))
            {
                Log.Information("Not pre-starting pol.exe: the PlayOnline Viewer has update work queued, the next login finishes it first");
                return null;
            }
            _watcher.BeforeStart(viewer, "before the pre-start");
            // Taken before the launcher runs, so the launcher's own time counts against the ready
            // limit.
            var began = DateTime.UtcNow;
            var psi = Watcher.LauncherStart(launcher, game);
            HookEnvironment.SetPrestart(psi.Environment, loginComing);
            using var proc = _watcher.StartProcess(psi);
            // The launcher exits with 0 and reports the pid of pol.exe, which is a different
            // process from the launcher itself.
            if (proc == null || Watcher.RunLauncher(proc, Watcher.Limit) is not { ExitCode: 0 } run
                || HookLog.StartedPid(run.Out) is not { } pid)
                return null;

            // Clears files left under a recycled pid before this pre-start's record is written.
            HookFiles.ClearHandoverFiles(pid);
            var stamp = ProcessStamp.Of(pid);
            if (stamp != null) HookFiles.NotePrestart(pid, stamp.Value);
            Log.Information("Pre-started pol.exe (pid {Pid}), waiting for the login", pid);
            return new Prestarted(pid, stamp, began);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Pre-start failed; the login starts pol.exe itself");
            return null;
        }
    }

    private static bool GameInstalled(PolRegion region)
    {
        var folder = PolPaths.TryGetInstallFolder(region, GameProduct.Game);
        return folder != null && File.Exists(Path.Combine(folder, GameProduct.Game.KeyFile));
    }

    /// <summary>
    /// Hands the pre-started payload to the login, or null when the login
    /// should start pol.exe itself. A cancellation that arrives while the
    /// payload gets ready puts it back for the next login.
    /// </summary>
    internal int? TakePrestarted(ProcessStartInfo psi, CancellationToken ct)
    {
        if (TakePrestart(ct) is not { } pre) return null;
        var pid = pre.Pid;
        try
        {
            var log = HookFiles.PathFor(pid, "log");
            // Counts from when the start began, or from now when that is unknown.
            var limit = pre.Began.GetValueOrDefault(DateTime.UtcNow) + (_readyLimit ?? Watcher.Limit);
            while (true)
            {
                // A payload that is gone needs no ending.
                if (!_prestartAlive(pre)) return null;
                if (ct.IsCancellationRequested)
                {
                    GiveBack(Task.FromResult<Prestarted?>(pre));
                    return null;
                }
                if (PrestartIsReady(log)) break;
                if (DateTime.UtcNow >= limit)
                {
                    EndPrestarted(pre);
                    return null;
                }
                // Polls the log every 15 ms until it is ready, the limit passes, or the login is
                // cancelled.
                Thread.Sleep(15);
            }

            // The go file is written under the hand-over lock, the same lock
            // other copies take before ending abandoned pre-starts.
            if (ct.IsCancellationRequested)
            {
                // Checked again because the token may have fired after the ready check.
                GiveBack(Task.FromResult<Prestarted?>(pre));
                return null;
            }
            // Waits up to 5 s. A null result means another copy holds the lock, and the payload is
            // ended rather than handed over unguarded.
            using var hand_over = AdminLock.TryAcquire(PrestartLock, TimeSpan.FromSeconds(5));
            if (hand_over == null || File.Exists(HookFiles.PathFor(pid, "stop")))
            {
                EndPrestarted(pre);
                return null;
            }

            // Removing the record under the lock stops other copies from treating this pol.exe as
            // abandoned.
            File.Delete(HookFiles.PathFor(pid, PrestartLock));
            HookEnvironment.WriteGoFile(pid, psi.Environment);
            Log.Information("Using the pre-started pol.exe (pid {Pid})", pid);
            return pid;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Any failure during the hand-over ends the payload, so it never runs on beside the
            // login's own pol.exe.
            EndPrestarted(pre);
            return null;
        }
    }

    /// <summary>
    /// Waits for a finishing pre-start task's outcome (bounded): its pre-started
    /// payload, or null when there is none to hand over.
    /// </summary>
    private Prestarted? TakePrestart(CancellationToken ct = default)
    {
        Task<Prestarted?>? task;
        lock (_gate)
        {
            // Taken and cleared under the gate, so each outcome has exactly one owner.
            task = _prestart;
            _prestart = null;
        }
        if (task == null) return null;

        // Bounded at 8 s. Cancelling the wait hands the still-running task back rather than ending
        // it.
        try { if (task.Wait(8_000, ct)) return task.Result; }
        catch (OperationCanceledException)
        {
            GiveBack(task);
            return null;
        }
        EndWhenDone(task); // stuck start: it must not run on while the login starts its own pol.exe
        return null;
    }

    /// <summary>Puts an outcome back for the next pickup, or ends it when a new one started meanwhile or start-up can no longer happen.</summary>
    private void GiveBack(Task<Prestarted?> task)
    {
        lock (_gate)
        {
            // This fails when the launcher is closed, a session runs, holds are active, or a newer
            // pre-start took the slot. The task is then ended instead.
            if (MayPrestart())
            {
                _prestart = task;
                return;
            }
        }
        // Ended outside the gate. The continuation may run later.
        EndWhenDone(task);
    }

    /// <summary>Waits for the task's outcome and ends its pre-started payload, if any.</summary>
    private void EndWhenDone(Task<Prestarted?> task) => task.ContinueWith(
        t => { if (t.Result is { } pre) EndPrestarted(pre); },
        TaskContinuationOptions.OnlyOnRanToCompletion);

    private void EndPrestarted(Prestarted pre)
    {
        // Asks the hook to stop and drops the record first. The process stamp then ends only that
        // process, never a recycled pid.
        HookFiles.TryRequestStop(pre.Pid);
        HookFiles.Delete(pre.Pid, PrestartLock);
        if (pre.Stamp is { } stamp) _pol.End(stamp);
    }

    /// <summary>Stops any pre-start waiting for a login: its owner is not going ahead.</summary>
    public void StopPrestart()
    {
        try
        {
            if (TakePrestart() is { } pre) EndPrestarted(pre);
        }
        catch (AggregateException)
        {
            // The pre-start task reported a failure of its own; there is nothing
            // to end, so nothing was lost.
        }
    }

    /// <summary>
    /// Holds pre-starts off and ends any waiting ones until the returned
    /// scope is disposed. PlayOnline viewer work calls this first, before it
    /// modifies any pol.exe file.
    /// </summary>
    public IDisposable HoldPrestarts()
    {
        // Counted before the files are freed, so no new pre-start can begin while they are.
        lock (_gate) _prestartHolds++;
        var hold = new Hold(this);
        try { FreeViewerFiles(); }
        catch
        {
            // The caller gets no scope to dispose, so the hold is let go here.
            hold.Dispose();
            throw;
        }
        return hold;
    }

    /// <summary>Frees the files before the viewer changes them: no waiting pre-start, no other copy's waiting pre-start.</summary>
    internal void FreeViewerFiles()
    {
        // This copy's own pre-start first, then those left by other copies.
        StopPrestart();
        EndWaitingPrestarts();
    }

    /// <summary>
    /// Ends every pol.exe some copy left pre-started, and removes its hand-over
    /// record: the pid is recycled, and a record left behind would make its
    /// hook think a far younger process is the pre-start it expects.
    /// </summary>
    internal void EndWaitingPrestarts()
    {
        // Processes are ended after the lock is released, so the lock covers only the record scan.
        var ends = new List<ProcessStamp>();
        try
        {
            using var hand_over = AdminLock.TryAcquire(PrestartLock, TimeSpan.FromSeconds(5));
            if (hand_over == null)
            {
                // Without the hand-over lock a record cannot be told apart as
                // held or abandoned, so none is touched.
                Log.Warning("Other copies' pre-started pol.exe were left running: the hand-over lock stayed busy");
                return;
            }
            foreach (var record in Directory.GetFiles(HookFiles.RequiredDir, "pol_hook.*.prestart"))
            {
                try
                {
                    var parts = Path.GetFileName(record).Split('.');
                    // A record named other than pol_hook.<pid>.prestart, or with an unreadable
                    // stamp, is skipped and left in place.
                    if (parts.Length != 3 || !int.TryParse(parts[1], out var pid)
                        || !long.TryParse(File.ReadAllText(record).Trim(), out var created)) continue;
                    var stamp = new ProcessStamp(pid, created);
                    // The stamp has to match a live pol.exe of ours. The record is deleted either
                    // way.
                    if (_pol.Ours(stamp))
                    {
                        HookFiles.RequestStop(pid);
                        ends.Add(stamp);
                    }
                    File.Delete(record);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(e, "Could not end the pre-started pol.exe of {Record}", Path.GetFileName(record));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warning(e, "Could not end other copies' pre-started pol.exe");
        }

        foreach (var stamp in ends)
        {
            Log.Information("Ending another copy's pre-started pol.exe (pid {Pid}): the PlayOnline Viewer's files are about to change", stamp.Pid);
            _pol.End(stamp);
        }
    }

    private void Release()
    {
        // Only when the last hold goes does a new pre-start, DNS warming included, begin.
        if (LetGoPrestarts()) Prestart();
    }

    /// <summary>
    /// Lets go of one pre-start hold, decided under the gate: true exactly when
    /// the last of them is gone.
    /// </summary>
    internal bool LetGoPrestarts()
    {
        lock (_gate)
        {
            // An unbalanced release is logged and ignored, so the count never goes below zero.
            if (_prestartHolds == 0)
            {
                Log.Warning("Pre-starts were let go with none held");
                return false;
            }
            return --_prestartHolds == 0;
        }
    }

    /// <summary>True when the young pol.exe's log shows it ready in this run.</summary>
    private static bool PrestartIsReady(string logPath)
    {
        try { return HookLog.PrestartReadyInThisRun(logPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>A pre-started pol.exe: its pid, its process stamp and when its start began.</summary>
    internal sealed record Prestarted(int Pid, ProcessStamp? Stamp, DateTime? Began = null);

    /// <summary>Releases the held pre-starts exactly once.</summary>
    private sealed class Hold(Prestarter owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // A second or concurrent Dispose does nothing.
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release();
        }
    }
}
