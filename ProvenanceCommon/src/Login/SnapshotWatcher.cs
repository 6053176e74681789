using Provenance.Common.Social;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// Follows the social snapshot the hook writes for the held pol.exe (<c>social.json</c>, with its stored lines in
/// <c>store.json</c>), and hands each one that is new on.
/// </summary>
internal sealed class SnapshotWatcher
{
    private readonly Func<int?> _pid;
    private readonly Action<PolSocialSnapshot> _updated;
    private readonly object _gate = new();
    private FileSystemWatcher? _watcher;

    /// <summary>The last writes of the two files when a snapshot was last handed on.</summary>
    private (DateTime Social, DateTime Store) _seen;

    /// <param name="pid">the pol.exe held now, or null</param>
    /// <param name="updated">told each new snapshot, on the thread that read it</param>
    internal SnapshotWatcher(Func<int?> pid, Action<PolSocialSnapshot> updated)
    {
        _pid = pid;
        _updated = updated;
    }

    /// <summary>Whether the files are watched; when they aren't, the caller's poll reads them.</summary>
    internal bool Watching
    {
        get { lock (_gate) return _watcher != null; }
    }

    /// <summary>Watches <paramref name="pid"/>'s files from now on and reads them once straight away.</summary>
    internal void Start(int pid)
    {
        lock (_gate)
        {
            StopLocked();
            var path = SocialSnapshotFiles.PathForPid(pid);
            try
            {
                var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, $"pol_hook.{pid}.*.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                FileSystemEventHandler changed = (_, e) => Changed(e.Name);
                watcher.Changed += changed;
                watcher.Created += changed;
                watcher.Renamed += (_, e) => Changed(e.Name);
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException
                or PlatformNotSupportedException)
            {
                // The session's poll reads the files instead.
                Log.Warning(e, "Couldn't watch the friend list file of pol.exe {Pid}", pid);
            }
        }
        Read();
    }

    /// <summary>Stops watching; a later <see cref="Start"/> hands the current snapshot on again.</summary>
    internal void Stop()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        _watcher?.Dispose();
        _watcher = null;
        _seen = default;
    }

    private void Changed(string? name)
    {
        if (name is not null && (name.EndsWith(".social.json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".store.json", StringComparison.OrdinalIgnoreCase)))
            Read();
    }

    /// <summary>Reads the held pol.exe's snapshot and hands it on, unless neither file changed since the last one.</summary>
    internal void Read()
    {
        if (_pid() is not int pid) return;
        (DateTime, DateTime) written;
        try
        {
            written = (File.GetLastWriteTimeUtc(SocialSnapshotFiles.PathForPid(pid)),
                File.GetLastWriteTimeUtc(SocialSnapshotFiles.StorePathForPid(pid)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }
        lock (_gate)
        {
            if (written == _seen) return;
        }
        // A file caught mid-write reads as null, and the next change reads it again.
        if (SocialSnapshotFiles.TryRead(pid) is not { } snapshot) return;
        var stored = SocialSnapshotFiles.TryReadStore(pid);
        lock (_gate)
        {
            if (written == _seen) return;
            _seen = written;
        }
        _updated(snapshot with { Stored = stored });
    }
}
