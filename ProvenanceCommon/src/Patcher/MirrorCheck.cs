/*
 * Decides from the patch mirror's pointer whether an installed product matches what the mirror
 * advertises, and falls back to PlayOnline's own check otherwise. Pointer fetches are cached per
 * region folder as tasks. One started at open is reused by the later check instead of starting a
 * second request. A check waits only briefly on a pending fetch, and a failed or slow fetch never
 * blocks the PlayOnline path.
 */
using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Patcher;

public sealed class MirrorCheck
{
    internal TimeSpan Lifetime { get; init; } = TimeSpan.FromMinutes(10);
    internal TimeSpan FailedLifetime { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan FetchLimit { get; init; } = TimeSpan.FromSeconds(10);
    internal TimeSpan WaitLimit { get; init; } = TimeSpan.FromSeconds(3); // a pointer still downloading gets left to PlayOnline
    internal Func<long> Clock { get; init; } = () => Environment.TickCount64;

    /// <summary>
    /// DoneAt holds the Clock tick at which the fetch finished, and ages the entry once the task
    /// has completed.
    /// </summary>
    private sealed class Entry(Task<MirrorPointer?> task) { public Task<MirrorPointer?> Task { get; } = task; public long DoneAt; }

    private readonly Func<string, CancellationToken, Task<MirrorPointer?>> _fetch;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _byFolder = new(StringComparer.Ordinal);

    internal MirrorCheck(Func<string, CancellationToken, Task<MirrorPointer?>> fetch) => _fetch = fetch;

    internal static MirrorCheck Shared { get; } = new((folder, ct) => MirrorClient.Shared.GetPointerAsync(folder, ct));

    /// <summary>
    /// Runs in the background without being awaited. An undetected or unsupported region is
    /// skipped, and any exception is only logged.
    /// </summary>
    public static void StartAtOpen(ISettingsService settings)
        => Task.Run(() =>
        {
            try
            {
                var region = settings.DetectedRegion;
                if (region is not { } r || !PolPaths.Supported(r)) return;
                Shared.Fetching(MirrorLayout.RegionFolder(r));
            }
            catch (Exception e) { Log.Warning(e, "The patch mirror's pointer couldn't be fetched at start"); }
        });

    internal VersionCheck Check(PolUpdater updater, CancellationToken ct)
    {
        var product = updater.Product;
        product.CheckStream();
        var local = PatchVer.ReadOrEmpty(product);
        var answer = Answer(product, local, ct);
        if (answer != null)
        {
            Log.Information("{Product} version check: the mirror answered {Version}", product.Name, answer.Server);
            return answer;
        }
        var check = updater.Check(local, ct);
        Log.Information("{Product} version check: PlayOnline answered {Version}, installed {Local}", product.Name, check.Server, check.Local);
        return check;
    }

    internal VersionCheck? Answer(PatchProduct product, string local, CancellationToken ct)
    {
        // With no installed version there is nothing for the mirror to confirm.
        if (local.Length == 0) return null;
        var folder = MirrorLayout.RegionFolder(product.Region);
        var fetch = Fetching(folder);
        // A pointer not ready within WaitLimit gives null, leaving the check to PlayOnline; the
        // caller's cancellation still throws here.
        if (!fetch.Wait(WaitLimit, ct)) return null;
        var pointer = fetch.Result;
        // The mirror only answers when it advertises exactly the installed version for this game's
        // slug; any difference, missing slug or failed fetch falls through to PlayOnline.
        return pointer is { Versions: var versions }
            && versions.TryGetValue(product.Game.Slug, out var advertised)
            && string.Equals(advertised, local, StringComparison.Ordinal)
                ? VersionCheck.Mirror(local)
                : null;
    }

    // One fetch per region, shared by the fetch at start and the patcher's check
    private Task<MirrorPointer?> Fetching(string folder)
    {
        lock (_gate)
        {
            if (_byFolder.TryGetValue(folder, out var e) && Usable(e)) return e.Task;
            return Store(folder);
        }
    }

    /// <summary>
    /// A running fetch is always reused. A finished one expires by result: with DoneAt 1000 and
    /// Clock 40000, a pointer is still fresh (39000 &lt; 600000 ms), but a null result has expired
    /// (39000 ≥ 30000 ms) and is fetched again.
    /// </summary>
    private bool Usable(Entry e)
        => !e.Task.IsCompleted || Clock() - Volatile.Read(in e.DoneAt)
            < (e.Task.Result != null ? Lifetime : FailedLifetime).TotalMilliseconds;

    private Task<MirrorPointer?> Store(string folder)
    {
        Entry? entry = null;
        // The task is created before its Entry exists, so it reads the entry through a closure.
        // Store runs under _gate, and Fetch takes _gate before reading it, so the entry is always
        // assigned by then.
        var task = Task.Run(() => Fetch(folder, () => entry!));
        entry = new Entry(task);
        _byFolder[folder] = entry;
        return task;
    }

    private async Task<MirrorPointer?> Fetch(string folder, Func<Entry> entry)
    {
        MirrorPointer? pointer = null;
        try
        {
            using var limit = new CancellationTokenSource(FetchLimit);
            pointer = await _fetch(folder, limit.Token).ConfigureAwait(false);
        }
        catch (Exception e) { Log.Information("The patch mirror's pointer for {Region} couldn't be fetched: {Reason}", folder, e.Message); }

        // DoneAt is written before the task completes, so Usable never sees a completed task
        // without its finish time.
        lock (_gate) Volatile.Write(ref entry().DoneAt, Clock());
        return pointer;
    }
}
