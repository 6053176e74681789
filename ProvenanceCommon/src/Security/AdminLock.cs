using System.Security.Principal;

namespace Provenance.Common.Security;

/// <summary>
/// Named locks shared between copies of Provenance, each held as a lock file opened exclusively in <see cref="Dir"/>.
/// A process that dies holding one frees it with the process.
/// </summary>
public static class AdminLock
{
    /// <summary>
    /// Volatile, so a folder set on one thread at startup is seen by threads that take locks later.
    /// </summary>
    private static volatile string? _dir;
    /// <summary>
    /// Only these two HResults mean another holder and are retried; any other IOException escapes
    /// the retry loop.
    /// </summary>
    private const int SharingViolation = -2147024864;
    private const int LockViolation = -2147024863;

    /// <summary>The folder the lock files live in, set once at startup, before anything takes a lock that depends on it.</summary>
    public static string? Dir
    {
        get => _dir;
        // Null leaves locks unset; a blank folder is refused.
        set => _dir = value is null || !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException("A folder is needed.", nameof(value));
    }

    /// <summary>The path of a named lock's file.</summary>
    public static string PathFor(string name)
    {
        // Contains refuses any double dot, not only a whole ".." part.
        if (!IO.FileNames.IsPlainFileName(name) || name.Contains(".."))
            throw new ArgumentException("A plain lock name is needed.", nameof(name));
        // There is no fallback folder, knowingly: two copies using different folders would each hold a private lock.
        return Path.Combine(_dir ?? throw new InvalidOperationException("The folder of Provenance's locks is not set (AdminLock.Dir): a lock needs a folder only administrators can open."),
            name + ".lock");
    }

    /// <summary>Stands in for the Windows user's SID, for tests on a machine without one.</summary>
    internal static string? UserForTest { get; set; }

    /// <summary>
    /// The name of a lock the current Windows user alone shares.
    /// </summary>
    public static string PerUser(string name)
    {
        if (UserForTest is { } user) return name + "-" + user;
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new InvalidOperationException("The current Windows user has no SID.");
        // For example, PerUser("settings") gives "settings-" followed by the user's SID, so each
        // Windows user has a lock of their own.
        return name + "-" + sid;
    }

    /// <summary>
    /// Holds the lock <paramref name="name"/> for the handle's lifetime, waiting up to <paramref name="timeout"/> for another
    /// copy of Provenance to let go. Null when the deadline passes.
    /// </summary>
    public static IDisposable? TryAcquire(string name, TimeSpan timeout, CancellationToken ct = default, bool reentrant = false)
    {
        var path = PathFor(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return TryAcquireFile(path, timeout, ct, reentrant);
    }

    /// <summary>Take a lock on a file's own path, the same way <see cref="TryAcquire"/> would have taken one named after it in
    /// <see cref="Dir"/>. With <paramref name="reentrant"/>, a thread that already holds the path reentrantly takes it again.</summary>
    public static IDisposable? TryAcquireFile(string lockPath, TimeSpan timeout, CancellationToken ct = default, bool reentrant = false)
    {
        // Canonicalised, so the same file reached through different spellings is one lock in this process's books, not two.
        var path = Path.GetFullPath(lockPath);
        var threadId = Environment.CurrentManagedThreadId;
        // Only a hold taken reentrantly by this same thread is joined. A plain hold, or one on
        // another thread, is waited on like another process's.
        if (reentrant)
        {
            lock (Gate)
                if (Held.TryGetValue(path, out var mine) && mine.Reentrant && mine.ThreadId == threadId)
                {
                    mine.Count++;
                    return new Handle(path, mine);
                }
        }

        var start = Environment.TickCount64;
        // Zero or less means one try. A day or more is treated as no deadline. Anything else is
        // rounded up, so 1.2 ms waits 2 ms.
        var waitMs = timeout <= TimeSpan.Zero ? 0
            : timeout >= TimeSpan.FromDays(1) ? long.MaxValue / 2 : (long)Math.Ceiling(timeout.TotalMilliseconds);
        // The open is tried before the deadline is checked, so even a zero timeout gets one
        // attempt.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open itself the lock; OpenOrCreate makes the file the
                // first time.
                var holder = new Holder(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, bufferSize: 1), threadId, reentrant);
                lock (Gate) Held[path] = holder;
                return new Handle(path, holder);
            }
            catch (IOException ex) when (ex.HResult is LockViolation or SharingViolation) { }
            if (Environment.TickCount64 - start >= waitMs) return null;
            // WaitOne is true only when ct is cancelled; otherwise it returns after RetryEvery and
            // the loop tries again.
            if (ct.WaitHandle.WaitOne(RetryEvery)) ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>How often a waiting caller retries.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Holds <paramref name="lockPath"/> exclusively for the handle's lifetime, waiting up to <paramref name="timeout"/>
    /// for another copy of Provenance to let go. Throws when the deadline passes.
    /// </summary>
    public static IDisposable AcquireFile(string lockPath, TimeSpan timeout)
        => TryAcquireFile(lockPath, timeout)
            ?? throw new IOException($"Another copy of Provenance held {Path.GetFileName(lockPath)} for {timeout.TotalSeconds:0.#}s.");

    /// <summary>Every file lock this process holds, by full path.</summary>
    private static readonly Dictionary<string, Holder> Held = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Held and every Holder's Count.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>One held file: the exclusively opened stream, the thread that took it (for reentrancy), and how many
    /// handles are out.</summary>
    private sealed class Holder(FileStream stream, int threadId, bool reentrant)
    {
        public readonly FileStream Stream = stream;
        public readonly int ThreadId = threadId;
        public readonly bool Reentrant = reentrant;
        public int Count = 1;
    }

    /// <summary>
    /// Releases one hold: the last one closes the file.
    /// </summary>
    private sealed class Handle(string path, Holder holder) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exactly one release per handle.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (Gate)
            {
                var held = holder;
                if (--held.Count > 0) return; // a reentrant nest's outer hold still holds the path
                // Only its own record is removed, should the path map to another Holder.
                if (Held.TryGetValue(path, out var current) && ReferenceEquals(current, held))
                    Held.Remove(path);
            }
            // Closing the file is the release.
            holder.Stream.Dispose();
        }
    }
}
