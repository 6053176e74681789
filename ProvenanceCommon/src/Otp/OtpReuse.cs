using System.Security.Cryptography;
using System.Text;
using Provenance.Common.Credentials;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Otp;

/// <summary>
/// Whether a one-time code has already been used, so the same one isn't sent to the target again while
/// the provider's mail is still arriving.
/// </summary>
/// <remarks>
/// <para>
/// An email can arrive after the 30-second window, so the next attempt's 2FA step gets the same code
/// from the provider and sends it again — which, since the provider rejects reusing a code, leaves the
/// device stuck. This remembers the codes used here for two minutes, so
/// <see cref="OtpNavigator.SelectIncorrectMethod"/> can tell the provider they don't work and ask for
/// another. The store is local and shared by all administrators.
/// </para>
/// <para>
/// The codes are held as a hash, under a key of their own: whether one has been used isn't a secret
/// this file needs — it only answers "do I already hold this code?". Holding the code itself would be
/// a second list of 2FA codes, each usable until the window has passed.
/// </para>
/// <para>
/// Every write is one short block under a lock shared between processes, so two Provenance processes
/// can't trample each other's writes.
/// </para>
/// </remarks>
public static class OtpReuse
{
    /// <summary>Why the key exists — what Windows shows when it asks for it.</summary>
    private const string Protects = "the record of one-time codes sent in the last 2 minutes: those codes are no longer known as used";

    /// <summary>The key and the store's cell lock — one name, so both belong to the same administrators.</summary>
    private const string GateName = "otp-recent";

    /// <summary>Overridden by the tests; null is the folder every admin's part of the app shares.</summary>
    private static string? _storePath;
    private static string? _keyPath;
    private static string StorePath { get => _storePath ?? ProtectedFolders.PathFor("otp-recent.txt"); }
    private static string KeyPath => _keyPath ?? ProtectedFolders.PathFor("otp-recent.key");

    /// <summary>How long a used code stays on record.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(2);

    /// <summary>Who starts opening the key first does it — the others wait for that same read.</summary>
    private static readonly object KeyGate = new();

    /// <summary>
    /// The key, read once and kept on refusal too — <see cref="FallbackKey"/> stands in for it — so a
    /// failed open isn't asked for again with every lookup.
    /// </summary>
    private static Task<byte[]>? _key;

    /// <summary>A key for this run only — for when the key file can't be opened.</summary>
    private static readonly Lazy<byte[]> FallbackKey = new(() => RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Whole seconds since the Unix epoch, in UTC, which is the unit of every line's stamp and of
    /// Keep.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// The code's key, read once on a worker and cached. Resolves to the in-memory fallback if the key
    /// can't be opened.
    /// </summary>
    private static Task<byte[]> KeyAsync()
    {
        // The lock guards only the creation of the task, and the file read runs on a worker
        // outside it. A failed open caches the fallback for the rest of the process.
        lock (KeyGate)
            // Task.Run, not Task.FromResult: reading the key file is blocking I/O and must not
            // happen on the UI thread.
            return _key ??= Task.Run(() =>
            {
                try
                {
                    return CredentialKey.Open(KeyPath, Protects);
                }
                catch (Exception ex)
                {
                    // An unavailable key is logged without its exception, and anything else is
                    // logged with it. Hashes made under the fallback never match those made under
                    // the file's key, so codes recorded by other runs go unseen.
                    Log.Warning(ex is CredentialKeyUnavailableException ? null : ex, "The used one-time codes are checked with a key in memory for this run: their key file could not be opened");
                    return FallbackKey.Value;
                }
            });
    }

    /// <summary>
    /// Opens the key in the background — so the prompt, when it comes, is asked early rather than
    /// between two 2FA steps.
    /// </summary>
    public static Task OpenKeyInBackground() =>
        KeyAsync();

    /// <summary>Moves the key and the store — the tests', never the app's.</summary>
    internal static void SetPathsForTest(string storePath, string keyPath)
    {
        // The key path and the cached key change together under KeyGate, so the next lookup opens
        // the new file.
        _storePath = storePath;

        lock (KeyGate)
        {
            _keyPath = keyPath;
            _key = null;
        }
    }

    /// <summary>The key, waited for.</summary>
    internal static byte[] KeyForTest() => KeyAsync().GetAwaiter().GetResult();

    /// <summary>The key a lookup fell back to because its file would not open.</summary>
    internal static bool IsFallbackKey(byte[] key) =>
        FallbackKey.IsValueCreated && ReferenceEquals(key, FallbackKey.Value);

    /// <summary>
    /// A keyed hash of one code, hex so its line reads and pipes like everything else here.
    /// <paramref name="reuseKey"/> is what the value is about — an account's address, or a run's activation — so one
    /// number in two places isn't the same event in both; <see cref="OtpNavigator.SelectIncorrectMethod"/> looks only in
    /// its own context.
    /// </summary>
    internal static string HashFor(byte[] key, string reuseKey, string code) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(reuseKey + "\n" + code)));

    /// <summary>What's still inside the window — both reads and the prune want exactly this.</summary>
    internal static List<string> Prune(IEnumerable<string> lines, long nowUnix)
    {
        // Keep is 120 seconds. At now = 1000, a line stamped 880 stays and one stamped 879 goes.
        var oldest = nowUnix - (long)Keep.TotalSeconds;
        return lines.Where(line =>
        {
            var parts = line.Split(' ');
            // A line must be exactly a stamp and a hash separated by one space. Blank or malformed
            // lines are dropped.
            return parts is [var stamp, _] &&
                long.TryParse(stamp, out var at) && at >= oldest;
        }).ToList();
    }

    /// <summary>Has this code been used for this event recently?</summary>
    public static Task<bool> WasUsedAsync(string key, string code) =>
        Task.Run(() => WasUsed(key, code));

    /// <summary>Remembers the code as used for this event — and gives the line back, so a cancelled 2FA step can take it out again.</summary>
    public static Task<string?> MarkUsedAsync(string key, string code) =>
        Task.Run(() => MarkUsed(key, code));

    /// <summary>Takes a line back out of the store — for when the code it stands for was cancelled before there was anything to change.</summary>
    public static Task UnmarkAsync(string line) =>
        Task.Run(() => Unmark(line));

    /// <summary>
    /// The same, blocking — the lock's IPC and disk write don't belong on the UI thread.
    /// </summary>
    internal static bool WasUsed(string key, string code)
    {
        try
        {
            // Blocks this thread on the key, which is why callers reach it through Task.Run.
            var hash = HashFor(KeyAsync().GetAwaiter().GetResult(), key, code);
            return Read().Any(e => e.Hash == hash);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not check the used one-time codes");
            // A failed check answers "not used", so the code goes out rather than being held back.
            return false;
        }
    }

    internal static string? MarkUsed(string key, string code)
    {
        // Kept over the store's read and write, so another process's rewrite of the same store can't land between the
        // prune and the line added to it.
        IDisposable? lockHandle = null;
        try
        {
            // Before the lock rather than after it — waiting for the key has no business holding an IPC lock.
            var hash = HashFor(KeyAsync().GetAwaiter().GetResult(), key, code);
            try
            {
                // With allowDenial, a denied lock comes back null and the write goes ahead
                // unlocked. A throw is logged and does the same.
                lockHandle = TryLock(allowDenial: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not take the lock of the used one-time codes; writing without it");
            }

            var line = $"{Now} {hash}";   // Returned even when the lock was not held: that the code has been used is true either way.
            // The whole store is rewritten: every line still in the window, plus the new one.
            WriteStore(Read().Select(e => $"{e.At} {e.Hash}").Append(line));
            return line;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not record a used one-time code");
            return null;
        }
        finally
        {
            lockHandle?.Dispose();
        }
    }

    /// <summary>Removes the given line from the store, whether or not the pruning has rewritten it since.</summary>
    internal static void Unmark(string line)
    {
        // Going through Rewrite means the removal also prunes, and it writes only if it holds the
        // lock.
        Rewrite(line);
    }

    /// <summary>Seconds until the target presents a new one-time code, plus a margin for the request to reach it.</summary>
    public static int SecondsToNextCode() => SecondsToNextCode(Now);

    /// <summary>The clock the method takes, for a test of the arithmetic.</summary>
    internal static int SecondsToNextCode(long now) => 30 - (int)(now % 30) + 2;

    /// <summary>
    /// The reads, pruned from the store a line at a time — only when there's something to take away, so a
    /// check doesn't rewrite it for nothing.
    /// </summary>
    internal static List<(long At, string Hash)> Read()
    {
        try
        {
            if (!File.Exists(StorePath))
                return [];

            var lines = File.ReadAllLines(StorePath);
            // Rewrite reads the file again under the lock instead of writing kept, so a line
            // another process added since this read isn't lost.
            var kept = Prune(lines, Now);
            if (kept.Count < lines.Length)
                Rewrite();

            // Prune's already dropped the blank lines and the ones whose timestamp doesn't parse.
            return kept.Select(line => line.Split(' '))
                .Select(parts => (At: long.Parse(parts[0]), parts[1]))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the used one-time codes");
            // A failed read counts as no codes used.
            return [];
        }
    }

    /// <summary>
    /// Prunes the store under <see cref="AdminLock"/>, and takes the given <paramref name="remove"/> line
    /// out: read under the lock and written under it, so another process's write can't land in between.
    /// </summary>
    private static void Rewrite(string? remove = null)
    {
        IDisposable? lockHandle = null;
        try
        {
            // allowDenial is true only for a plain prune. A removal asks without it.
            lockHandle = TryLock(allowDenial: remove is null);

            // Without the lock, nothing is written. A line that should have been removed stays
            // until it ages past Keep.
            if (lockHandle is null)
            {
                // The taker-out keeps holding a line, where the prune makes no promise about what it let go.
                if (remove is not null)
                    Log.Warning("Could not take the lock of the used one-time codes; a cancelled code stays recorded");

                return;
            }

            if (!File.Exists(StorePath))
                return;

            var lines = File.ReadAllLines(StorePath);
            var kept = Prune(lines, Now);
            // Writes when the line to remove was found or the prune dropped something. Otherwise
            // the file is left untouched.
            if (!(remove is not null && kept.Remove(remove)) && kept.Count == lines.Length)
                return;

            WriteStore(kept);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, remove is null ? "Could not remove old one-time codes from the store" : "Could not remove a cancelled one-time code from the store");
        }
        finally
        {
            lockHandle?.Dispose();
        }
    }

    /// <summary>
    /// The store's lock, or null when another process holds it past the wait. With <paramref name="allowDenial"/>, a lock
    /// file this account may not open is taken as not held rather than thrown.
    /// </summary>
    private static IDisposable? TryLock(bool allowDenial)
    {
        try
        {
            return AdminLock.TryAcquire(GateName, TimeSpan.FromSeconds(3));
        }
        catch (UnauthorizedAccessException) when (allowDenial)
        {
            return null;
        }
    }

    /// <summary>The whole store in one replace — atomic on its own, so readers never see it half-written.</summary>
    private static void WriteStore(IEnumerable<string> lines)
    {
        // Through AtomicFile, never a temp file of its own.
        AtomicFile.Write(StorePath, string.Concat(lines.Select(l => l + Environment.NewLine)));
    }
}
