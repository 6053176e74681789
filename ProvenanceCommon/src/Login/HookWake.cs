namespace Provenance.Common.Login;

using System.Runtime.Versioning;
using Serilog;

/// <summary>
/// Watches the one or two files the hook writes, so <see cref="Wait"/> rechecks them when one of them has
/// changed instead of only once every interval.
/// </summary>
/// <remarks>
/// Every message of the login is written as its own file, so every arrival wakes the wait and the answer
/// goes back soon after it arrives. The interval is a recheck rather than the pace.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class HookWake : IDisposable
{
    /// <summary>Raised by watchers running on the thread pool, cleared by the polling loop, so it has to be thread-safe.</summary>
    private readonly AutoResetEvent _changed = new(false);

    /// <summary>
    /// Empty either before any path is watched or after a failure stopped them all; Watching reads
    /// this count.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];

    HookWake() { }

    /// <summary>
    /// Whether the files are actually being watched: when they are not, only the interval wakes up the loop.
    /// </summary>
    internal bool Watching => _watchers.Count > 0;

    /// <summary>
    /// Watches <paramref name="paths"/>. Any of them may not exist yet; when one cannot be watched at all the
    /// loop keeps polling on its own, so a login is never at the mercy of the watcher.
    /// </summary>
    internal static HookWake Of(params string[] paths)
    {
        var wake = new HookWake();
        try
        {
            foreach (var path in paths)
            {
                // Each watcher covers one file name in its directory. A path whose directory does
                // not exist throws ArgumentException, which is caught below.
                var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime,
                };
                // Changes, creations and renames into the watched name all wake the wait.
                watcher.Changed += (_, _) => wake.Poke();
                watcher.Created += (_, _) => wake.Poke();
                watcher.Renamed += (_, _) => wake.Poke();
                // Events are raised from here on, so the files are watched from the moment the login starts
                // rather than from when Wait begins.
                watcher.EnableRaisingEvents = true;
                wake._watchers.Add(watcher);
            }
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException
            or PlatformNotSupportedException)
        {
            Log.Warning(e, "Couldn't watch the hook's files, so the login checks them every 250ms");
            // One path that cannot be watched stops every watcher already started, so the wait
            // then relies on the interval alone.
            wake.StopWatching();
        }
        return wake;
    }

    void Poke()
    {
        // A watcher event can still arrive after Dispose has closed the event; that late poke is
        // dropped.
        try { _changed.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns after a change, or after <paramref name="max"/> if there has been none. False only when
    /// the wait timed out.
    /// </summary>
    internal bool Wait(TimeSpan max, CancellationToken ct) =>
        WaitHandle.WaitAny([_changed, ct.WaitHandle], max) != WaitHandle.WaitTimeout;

    void StopWatching()
    {
        foreach (var watcher in _watchers)
            watcher.Dispose();
        _watchers.Clear();
    }

    public void Dispose()
    {
        StopWatching();
        // Watchers are stopped before the event is closed, so no new pokes are raised against it.
        _changed.Dispose();
    }
}
