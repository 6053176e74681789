/*
 * Fetches a six-digit one-time password for a URL from KeePassXC by starting keepassxc-proxy and
 * talking to it through KeePassXcClient over the proxy's standard input and output. FetchAsync
 * finds the proxy, runs the key exchange, reuses or renews the pairing kept in the Windows
 * credential store, handles a locked database, then picks one entry and reads its code. Every
 * client call goes through ProxyCalls, which kills the proxy when a call's time limit runs out so
 * that a blocked read ends. Failures come back as OtpFetchResult problems rather than exceptions,
 * except for cancellation and a proxy that will not start.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Provenance.Common.Credentials;
using Provenance.Common.Security;
using Provenance.Common.Settings;

namespace Provenance.Common.Otp;

public static class KeePassXc
{
    /// <summary>
    /// Name under which the pairing id (as user name) and its base64 key (as secret) are saved in
    /// the credential store.
    /// </summary>
    const string AssociationKey = "keepassxc-association";
    const string NoAnswer = "KeePassXC didn't answer.";

    /// <summary>The stored pairing, or null when the store can't be read.</summary>
    static StoredCredential? ReadAssociation(WindowsCredentialStore store)
    {
        try { return store.Read(AssociationKey); }
        catch (CredentialUnreadableException) { return null; }
    }

    /// <summary>
    /// Returns the code, or a problem with a reason, a message and a suggested fix; the proxy is
    /// killed in the finally block on every path, success included.
    /// </summary>
    internal static async Task<OtpFetchResult> FetchAsync(string url, string squareEnixId, CancellationToken ct)
    {
        var proxy = FindProxy();
        if (proxy is null) return OtpSources.Problem("not installed", "Provenance needs KeePassXC installed with its installer.", OtpFix.TypeInstead);

        // The credential key is read only once KeePassXC is known to be installed.
        var store = await CredentialKey.WrappedAsync().WaitAsync(ct);

        // Process.Start can return null, which is turned into an exception here rather than a
        // problem result.
        using var process = Process.Start(ToolProcess.StartInfo(proxy, [], true))
            ?? throw new InvalidOperationException("keepassxc-proxy did not start.");
        // Nothing reads keepassxc-proxy's error output; it is drained so a full pipe can't block the proxy.
        _ = process.StandardError.ReadToEndAsync(ct);
        // Created before the try so that the finally block can stop the proxy whatever fails
        // later.
        var calls = new ProxyCalls(process, ct);
        try
        {
            using var client = new KeePassXcClient(process.StandardInput.BaseStream, process.StandardOutput.BaseStream);
            try
            {
                // The key exchange runs before any other client call, with a 10 second limit.
                await calls.CallNoResult(t => client.ExchangeKeysAsync(t), TimeSpan.FromSeconds(10), "KeePassXC isn't open, or its browser integration is off.");

                var pairing = await PairAsync(client, store, calls);
                if (pairing is null) return OtpSources.Problem("not paired", "KeePassXC didn't accept the connection.", OtpFix.TryAgain);
                var (id, key) = pairing.Value;

                // The lookup gets 60 seconds; with unlock set it is only a prompt and gets 15.
                async Task<IReadOnlyList<KeePassXcEntry>> GetEntries(bool unlock, int secs)
                    => await calls.Call(t => client.GetLoginsAsync(url, id, key, unlock, t), TimeSpan.FromSeconds(secs), NoAnswer);

                // Locked: ask KeePassXC to unlock, wait until it is, and ask once more.
                IReadOnlyList<KeePassXcEntry> entries;
                try
                {
                    entries = await GetEntries(false, 60);
                }
                catch (KeePassXcException e) when (e.Code == KeePassXcException.DatabaseLocked)
                {
                    // Whatever the unlock request returns or throws is ignored; the wait below
                    // decides whether the database opened.
                    try { await GetEntries(true, 15); }
                    catch (KeePassXcException) { }
                    await calls.CallNoResult(t => client.WaitForUnlockAsync(t), TimeSpan.FromMinutes(2), "KeePassXC is still locked.");
                    entries = await GetEntries(false, 60);
                }

                // The reason text below uses the count before PickEntry filters, so an empty
                // lookup reads "no entry with a code".
                var (picked, problem) = PickEntry(entries, squareEnixId, url);
                if (picked is null) return OtpSources.Problem(entries.Count == 0 ? "no entry with a code" : "several entries", problem!, OtpFix.TypeInstead);

                // A valid code already in the entry is used without asking KeePassXC a second
                // time.
                if (picked.Totp is { } stored && OtpSources.SixDigits.IsMatch(stored)) return new OtpFetchResult(stored);
                var code = await calls.Call(t => client.GetTotpAsync(picked.Uuid, t), TimeSpan.FromSeconds(15), NoAnswer);
                if (code is not null && OtpSources.SixDigits.IsMatch(code)) return new OtpFetchResult(code);
                return OtpSources.Problem("no code", $"No KeePassXC entry for {url} has a one-time password.", OtpFix.TypeInstead);
            }
            catch (KeePassXcException e)
            {
                // Any KeePassXC error from the steps above, pairing included, ends here; codes
                // without their own case get the generic message and no fix argument.
                var reason = $"KeePassXC error {e.Code}";
                return e.Code switch
                {
                    KeePassXcException.Denied => OtpSources.Problem(reason, "KeePassXC refused access to the entry."),
                    KeePassXcException.DatabaseLocked => OtpSources.Problem(reason, "KeePassXC is locked.", OtpFix.TryAgain),
                    KeePassXcException.NoLogins => OtpSources.Problem(reason, $"KeePassXC has no entry for {url}.", OtpFix.OpenGuide),
                    _ => OtpSources.Problem(reason, "KeePassXC didn't give the code."),
                };
            }
        }
        finally
        {
            calls.Stop();
        }
    }

    /// <summary>The stored pairing, or a new one when KeePassXC no longer accepts it. A new pairing has to be approved in KeePassXC.</summary>
    static async Task<(string id, byte[] key)?> PairAsync(KeePassXcClient client, WindowsCredentialStore store, ProxyCalls calls)
    {
        // A store that can't be read counts the same as no pairing, so a new one is requested.
        var saved = ReadAssociation(store);
        var savedId = saved?.UserName;
        byte[]? savedKey = null;
        if (saved is { } current)
        {
            // The buffer is larger than needed so that an over-long secret still decodes; only
            // exactly 32 bytes are accepted, as from a 44-character base64 string.
            Span<byte> raw = stackalloc byte[64];
            if (Convert.TryFromBase64String(current.Secret, raw, out var n) && n == 32) savedKey = raw[..32].ToArray();
        }
        // The saved pairing is used only when id and key are both present and KeePassXC still
        // accepts them.
        if (savedId is not null && savedKey is not null && await calls.Call(t => client.TestAssociateAsync(savedId, savedKey, t), TimeSpan.FromSeconds(15), NoAnswer)) return (savedId, savedKey);

        var key = KeePassXcClient.NewIdKey();
        // Association waits up to two minutes, leaving time for the user to approve it in
        // KeePassXC.
        var id = await calls.Call(t => client.AssociateAsync(key, t), TimeSpan.FromMinutes(2), "KeePassXC didn't allow Provenance in time.");
        // The new pairing is saved before it is tested, so a failed test still leaves it stored.
        store.Save(AssociationKey, id, Convert.ToBase64String(key));
        return await calls.Call(t => client.TestAssociateAsync(id, key, t), TimeSpan.FromSeconds(15), NoAnswer) ? (id, key) : null;
    }

    /// <summary>Of the entries with a code: the only one, or the one whose login is the user's Square Enix ID, or none.</summary>
    internal static (KeePassXcEntry? Picked, string? Problem) PickEntry(IReadOnlyList<KeePassXcEntry> entries, string squareEnixId, string url)
    {
        // Entries without a code are dropped only when at least one has one; if none has, all are
        // kept and a single one is still picked, its code asked for later by Uuid.
        if (entries.Any(e => !string.IsNullOrEmpty(e.Totp))) entries = [.. entries.Where(e => !string.IsNullOrEmpty(e.Totp))];
        if (entries.Count == 0) return (null, $"No KeePassXC entry for {url} has a one-time password.");
        if (entries.Count == 1) return (entries[0], null);

        // Login is compared without regard to case, and the first match wins; a blank ID never
        // matches.
        var picked = string.IsNullOrWhiteSpace(squareEnixId) ? null : entries.FirstOrDefault(e => string.Equals(e.Login, squareEnixId, StringComparison.OrdinalIgnoreCase));
        return picked is not null ? (picked, null) : (null, $"More than one KeePassXC entry for {url} has a one-time password. Set the username of the right one to your Square Enix ID.");
    }

    /// <summary>Removes the stored pairing once no profile uses KeePassXC any more.</summary>
    public static void ForgetIfUnused(IEnumerable<Account> profiles) => ForgetIfUnused(profiles, () => CredentialKey.Keyless);

    /// <summary>
    /// Any exception, including one from enumerating the profiles, is logged as a warning and not
    /// thrown.
    /// </summary>
    internal static void ForgetIfUnused(IEnumerable<Account> profiles, Func<WindowsCredentialStore> keylessStore)
    {
        try
        {
            if (profiles.Any(p => p.OtpSource == "keepassxc")) return;
            keylessStore().Delete(AssociationKey);
        }
        catch (Exception e) { Serilog.Log.Warning(e, "Removing the KeePassXC association failed"); }
    }

    static string? FindProxy()
    {
        // ProgramW6432 is tried before AppPaths.ProgramFiles; the first proxy that exists and
        // passes PathSafety.IsAdminOnly is used.
        foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), AppPaths.ProgramFiles })
        {
            if (root is not { Length: > 0 }) continue;
            var exe = Path.Combine(root, "KeePassXC", "keepassxc-proxy.exe");
            if (File.Exists(exe) && PathSafety.IsAdminOnly(exe)) return exe;
        }
        return null;
    }

    /// <summary>Runs calls to keepassxc-proxy with a time limit.</summary>
    sealed class ProxyCalls(Process proxy, CancellationToken ct)
    {
        /// <summary>Kills the proxy. A blocked read only returns once its stream closes.</summary>
        public void Stop()
        {
            // Errors are ignored because the process may exit between the check and the kill.
            try { if (!proxy.HasExited) proxy.Kill(); }
            catch { }
        }

        /// <summary>
        /// The limit runs on a token linked to the caller's, and when that token fires the proxy is
        /// killed, which ends reads blocked on its streams.
        /// </summary>
        public async Task<T> Call<T>(Func<CancellationToken, Task<T>> work, TimeSpan limit, string message = NoAnswer)
        {
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timer.CancelAfter(limit);
            using var registration = timer.Token.Register(Stop);
            try
            {
                return await work(timer.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(message);
            }
            catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
            {
                // A read cut short by the kill sees a closed stream: reported as the expiry or the cancellation behind it.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw new TimeoutException(message);
            }
        }

        /// <summary>
        /// Wraps a call without a result so that it gets the same limit and kill handling.
        /// </summary>
        public Task CallNoResult(Func<CancellationToken, Task> work, TimeSpan limit, string message) => Call(async t => { await work(t); return true; }, limit, message);
    }
}

public sealed class KeePassXcException(int code, string message) : Exception(message)
{
    public const int DatabaseLocked = 1;
    public const int NoPublicKey = 3;
    public const int CannotDecrypt = 4;
    public const int Denied = 6;
    public const int NotAssociated = 8;
    public const int NoLogins = 15;
    public const int BadFrame = -1;

    public int Code => code;
}

public sealed record KeePassXcEntry(string Name, string Login, string Uuid, string? Totp)
{
    /// <summary>
    /// Replaces the members a record's ToString prints, so only "Totp = ***" appears and no name,
    /// login, uuid or code shows in logs.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Totp = ***");
        return true;
    }
}
