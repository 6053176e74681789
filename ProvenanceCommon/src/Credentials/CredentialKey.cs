using System.Security.Cryptography;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace Provenance.Common.Credentials;

/// <summary>
/// The one master key the saved credentials are wrapped under: <see cref="Length"/>
/// random bytes kept in a file in the per-user protected folder.
/// </summary>
public static class CredentialKey
{
    /// <summary>
    /// Its length: the 32 bytes one AES-256-GCM key takes.
    /// </summary>
    public const int Length = 32;

    /// <summary>What the user is told when the key cannot be opened.</summary>
    public const string UnavailableText = "Provenance can't open the key that protects your saved login details. Restart Provenance and try again.";

    /// <summary>What the key protects: the logins and the KeePassXC connection it wraps.</summary>
    public const string SavedAccounts = "the saved accounts and the KeePassXC connection: each account asks for its login details again, and KeePassXC asks to allow Provenance again";

    /// <summary>Its file's name, inside the per-user protected folder.</summary>
    private const string FileName = "cred.key";

    /// <summary>How long opening the key file waits for the admin lock: far past the few milliseconds any file holds it.</summary>
    private static readonly TimeSpan GateWait = TimeSpan.FromSeconds(10);

    /// <summary>Serialises reading <see cref="_inUse"/> and the wrapped store built over it.</summary>
    private static readonly object InUseGate = new();

    /// <summary>Serialises the keyless store below, so two threads never build two.</summary>
    private static readonly object KeylessGate = new();

    /// <summary>
    /// Null until first read. Setting null makes the next read fall back to the standard path.
    /// </summary>
    private static string? _filePath;

    /// <summary>
    /// Where this key is kept: a fixed file in the per-user protected folder.
    /// Settable for the tests; setting it drops the key in hand.
    /// </summary>
    public static string FilePath
    {
        // Resolved lazily and outside any lock, so two threads may both compute the same path.
        get => _filePath ??= ProtectedFolders.PathFor(FileName);
        [param: AllowNull]
        internal set
        {
            // Under InUseGate, so an InUse running at the same time cannot cache a key read from
            // the old path after the switch.
            lock (InUseGate)
            {
                _filePath = value;
                DropInUse();
            }
        }
    }

    /// <summary>
    /// The cached key, touched only under InUseGate. Callers get clones, so zeroing this array
    /// leaves copies already handed out intact.
    /// </summary>
    private static byte[]? _inUse;

    /// <summary>The credential target's app prefix.</summary>
    private static string _prefix = "Provenance";

    /// <summary>
    /// Built over its own clone of the key. It is dropped together with the key, so it never
    /// outlives a key change.
    /// </summary>
    private static WindowsCredentialStore? _wrapped;

    /// <summary>The credential target prefix both stores are built with; changing it drops both cached stores.</summary>
    internal static string Prefix
    {
        // Read without taking KeylessGate, since Wrapped reads it under InUseGate. The volatile
        // read sees the last write.
        get => Volatile.Read(ref _prefix);
        set
        {
            // The two gates are taken one after the other and never nested, so this setter adds no
            // lock order that could deadlock.
            lock (KeylessGate)
            {
                _prefix = value;
                _keyless = null;
            }
            lock (InUseGate)
                DropInUse();
        }
    }

    private static WindowsCredentialStore? _keyless;

    /// <summary>
    /// The store that never wraps, for the settings' own small, non-secret entries, built on first use from the prefix in force then.
    /// </summary>
    public static WindowsCredentialStore Keyless
    {
        get
        {
            // The ??= runs under the gate, so only one keyless store is ever built per prefix.
            lock (KeylessGate) return _keyless ??= new WindowsCredentialStore(Prefix, null);
        }
    }

    /// <summary>
    /// The wrapped store for the profile's logins, built over the key once so every call in the process uses the same instance. The first call opens the key: <see cref="WarmUp"/> does that at launch.
    /// </summary>
    public static WindowsCredentialStore Wrapped()
    {
        // InUse takes InUseGate again, which is allowed because Monitor locks are reentrant on the
        // same thread.
        lock (InUseGate)
            return _wrapped ??= new WindowsCredentialStore(Prefix, InUse());
    }

    /// <summary>
    /// The wrapped store, opened off the calling thread: for the places where a
    /// click must not wait on the key file.
    /// </summary>
    public static Task<WindowsCredentialStore> WrappedAsync()
        => Task.Run(Wrapped);

    /// <summary>
    /// Opens the key on a background thread at launch, so it is in hand before the
    /// first click that needs it. A key that will not open does not throw here: the
    /// caller that needs it reports.
    /// </summary>
    public static async Task WarmUp()
    {
        // Only a key that won't open is swallowed. Any other failure still reaches whoever awaits
        // the warm-up.
        try { await WrappedAsync().ConfigureAwait(false); }
        catch (CredentialKeyUnavailableException) { }
    }

    /// <summary>
    /// A copy of the key in hand, loaded or made on first use and cached until changed. When opening fails this throws <see cref="CredentialKeyUnavailableException"/>: with no key the logins would be saved in the clear, so the caller withholds them.
    /// </summary>
    internal static byte[] InUse()
    {
        // If OpenFile throws, _inUse stays null and the next call tries the file again.
        lock (InUseGate)
        {
            _inUse ??= OpenFile(FilePath, SavedAccounts);
            // A clone, so a caller zeroing its copy never wipes the cached key.
            return (byte[])_inUse.Clone();
        }
    }

    /// <summary>The key at <paramref name="path"/> (the standard one when <see langword="null"/>), or a fresh one when none is there. A private copy every call, so the caller keeps it.</summary>
    /// <exception cref="CredentialKeyUnavailableException">Reading or making the key failed; the cause is inside.</exception>
    public static byte[] Open(string? path, string protects = SavedAccounts)
    {
        // Not cached and not under InUseGate: each call reads or makes the file afresh.
        return OpenFile(path, protects);
    }

    /// <summary>
    /// Drops the key in hand and reads it again from its file, for a key file that was replaced behind it.
    /// </summary>
    public static void Reload()
    {
        lock (InUseGate)
        {
            // This also clears _wrapped, so the next Wrapped() builds over the reloaded key. If
            // the reload fails, both stay null.
            DropInUse();
            try
            {
                _inUse = OpenFile(FilePath, SavedAccounts);
            }
            catch (CredentialKeyUnavailableException)
            {
                // The next read that needs the key reports it
            }
        }
    }

    private static void DropInUse()
    {
        // Zeroed before release, so the old key does not linger in the array.
        if (_inUse is { } bytes)
            CryptographicOperations.ZeroMemory(bytes);
        _inUse = null;
        _wrapped = null;
    }

    /// <summary>Opens the key and logs that a read failed, so all callers share the one behaviour.</summary>
    private static byte[] OpenFile(string? path, string protects)
    {
        // Every failure, including a lock timeout, becomes the one exception type callers catch.
        try { return LoadOrCreate(path, protects); }
        catch (Exception ex)
        {
            Log.Error(ex, "Provenance could not open its key file");
            throw new CredentialKeyUnavailableException(ex);
        }
    }

    /// <summary>
    /// The key at <paramref name="path"/> (default the standard one), or a fresh one
    /// when none is there. A file that does not hold <see cref="Length"/> bytes is
    /// damaged: it is deleted and replaced with a fresh key, and the log says that
    /// what it protected (<paramref name="protects"/>) cannot be read any more. An
    /// <see cref="IOException"/> when no key can be read or made.
    /// </summary>
    public static byte[] LoadOrCreate(string? path = null,
        string protects = SavedAccounts)
    {
        // A full path, so the same key file always maps to the same lock path whatever form the
        // path was given in.
        path = Path.GetFullPath(path ?? FilePath);

        // The file's admin lock, so a replace here cannot overlap another process
        // reading or making the same key
        using var _ = AdminLock.AcquireFile(LockPathFor(path), GateWait);

        // A key with its length already checked returns here. A failure to open other than a
        // missing file escapes TryRead, so an unreadable file is never deleted or replaced.
        var (saved, damaged) = TryRead(path);
        if (saved is not null) return saved;
        if (damaged)
        {
            Log.Warning(
                "The key file {Path} is not a valid key; a new key is made. What it protected ({Protects}) cannot be read any more",
                path, protects);
            // The delete must come first because CreateNew needs the file absent. If the delete
            // fails, the create fails too and an IOException follows.
            FileDelete.Try(path);
        }

        return TryCreate(path) ?? throw new IOException(
            $"Provenance could not read or make its credential key {path}.");
    }

    /// <summary>
    /// The admin lock's own file for the key file at <paramref name="keyPath"/>:
    /// <c>&lt;name&gt;.lock</c> beside the file. Never the key path with a replaced
    /// extension: that file is the secret, and a lock file opened over it would
    /// truncate it.
    /// </summary>
    internal static string LockPathFor(string keyPath)
        => Path.GetFullPath(keyPath) + ".lock";

    private static (byte[]? Key, bool Damaged) TryRead(string path)
    {
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Any length other than 32 bytes, an empty file included, is treated as damaged.
            if (stream.Length != Length)
                return (null, true);

            var saved = new byte[Length];
            stream.ReadExactly(saved);

            // The caller returns on a non-null key before it looks at the flag.
            return (saved, true);
        }
        catch (FileNotFoundException)
        {
            // No file is not damage: nothing is deleted, no warning is logged, and a fresh key is
            // made.
            return (null, false);
        }
    }

    /// <summary>Writes a fresh key to a file that must not exist yet, through <see cref="AtomicFile.CreateNew"/>; <see langword="null"/> when that fails.</summary>
    private static byte[]? TryCreate(string path)
    {
        var key = RandomNumberGenerator.GetBytes(Length);
        if (AtomicFile.CreateNew(path, key))
            return key;

        // The key that was never saved is zeroed before it is dropped.
        CryptographicOperations.ZeroMemory(key);
        return null;
    }
}
