using System.Diagnostics;
using System.Text.Json;
using Serilog;

namespace Provenance.Common.Otp;

/// <summary>Fetches the current code for a Bitwarden login's authenticator, through the `bw` command-line tool. That tool opens Bitwarden's own offline vault (the one on this PC, which syncs with the Bitwarden website) where it's signed in. Provenance drives it through here.</summary>
public static class Bitwarden
{
    /// <summary>What the dialogue says beside Login.</summary>
    public const string LoginText = "Bitwarden asks for your email, master password and two-step login code in a window of its own.";

    /// <summary>
    /// LoginGate guards _login and _loginWindow. _session is read and written outside it, and
    /// LockAtExitAsync swaps it out with Interlocked.
    /// </summary>
    static readonly object LoginGate = new();
    static string? _session;
    static Task<BitwardenLogin>? _login;
    static Process? _loginWindow;

    /// <summary>One code for a Bitwarden item. <paramref name="masterPassword"/> unlocks the vault first, when there is one; without it the session from an earlier unlock is used.</summary>
    internal static async Task<OtpFetchResult> FetchAsync(string item, string? masterPassword, CancellationToken ct)
    {
        // The item goes to bw as a bare argument, so a leading dash could be read as an option.
        if (OtpSources.StartsWithDash(item))
        {
            return OtpSources.Problem("item starts with a dash",
                "Provenance can't use an item name that starts with a dash.", OtpFix.TypeInstead);
        }
        var found = await Task.Run(() => ToolFinder.Find("bw"), ct);
        try
        {
            var bw = found.Path;
            if (bw is null)
            {
                return OtpSources.ToolProblem("bw", found);
            }
            try
            {
                var env = new Dictionary<string, string>();
                // This matches only a non-empty password. Null or "" falls through to the session
                // kept from an earlier unlock.
                if (masterPassword is [_, ..])
                {
                    // The password goes in through an environment variable named by --passwordenv,
                    // never on the command line. --raw makes bw print only the session key.
                    var unlocked = await ToolProcess.RunAsync(bw, ["unlock", "--passwordenv",
                        "PROVENANCE_BW_PASSWORD", "--raw", "--nointeraction"],
                        new Dictionary<string, string> { ["PROVENANCE_BW_PASSWORD"] = masterPassword },
                        TimeSpan.FromSeconds(60), ct);
                    // Exit 0 with nothing printed still fails, because there would be no key to
                    // keep.
                    if (unlocked.Exit != 0 || unlocked.Out.Trim() is not [_, ..])
                    {
                        return OtpSources.Problem(
                            OtpSources.AndSaid($"didn't unlock (exit {unlocked.Exit})", unlocked.Err, item),
                            "Bitwarden didn't unlock.", OtpFix.MasterPassword);
                    }
                    // The key is kept for later fetches without a password, and so LockAtExitAsync
                    // can lock with it.
                    _session = unlocked.Out.Trim();
                }
                if (_session is { } sessionKey)
                {
                    env["BW_SESSION"] = sessionKey;
                }
                // Status comes first, so a locked or logged-out vault gets its own message rather
                // than an error from get.
                var state = await StatusAsync(bw, env, ct);
                if (state == "unauthenticated")
                {
                    return OtpSources.Problem("not logged in",
                        "Bitwarden needs logging in. Press Manage Accounts and edit this account to log in to it.",
                        OtpFix.TypeInstead);
                }
                if (state == "locked")
                {
                    _session = null;   // that key is spent
                    return OtpSources.Problem("locked", "Bitwarden is locked.", OtpFix.MasterPassword);
                }
                if (state != "unlocked")
                {
                    // An empty state means bw's status output couldn't be read.
                    return OtpSources.Problem(
                        state.Length is 0 ? "no status" : $"unknown status ({OtpSources.Said(state, item)})",
                        "Bitwarden didn't answer.", OtpFix.TryAgain);
                }
                var result = await ToolProcess.RunAsync(bw, ["get", "totp", item, "--nointeraction"],
                    env, TimeSpan.FromSeconds(30), ct);
                // Only this exact error line leads to one sync and one retry. The sync's exit code
                // is only logged, and a second miss goes to ProblemFor.
                if (result.Exit != 0 && OtpSources.ErrorLine(result.Err) == "Not found.")
                {
                    var synced = await ToolProcess.RunAsync(bw, ["sync", "--nointeraction"],
                        env, TimeSpan.FromSeconds(60), ct);
                    Log.Information("Bitwarden item not found, synced (exit {Exit}) and asked again",
                        synced.Exit);
                    result = await ToolProcess.RunAsync(bw, ["get", "totp", item, "--nointeraction"],
                        env, TimeSpan.FromSeconds(30), ct);
                }
                return OtpSources.CodeFrom(result, err => ProblemFor(err, item));
            }
            finally
            {
                // This runs on every way out of the inner try, early returns included.
                ToolInstaller.UpdateInBackground("bw");
            }
        }
        finally
        {
            found?.Dispose();
        }
    }

    /// <summary>Turns the error from a `bw get totp` that didn't work into what to show, and how it can be fixed.</summary>
    internal static (string Summary, string Explanation, OtpFix Fix) ProblemFor(string err, string item)
    {
        // These checks match substrings in any case. "Not found." below has to be the whole error
        // line instead.
        bool Says(string s) => err.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Says("Premium status is required"))
        {
            return ("premium needed", "Bitwarden only gives one-time passwords to Premium accounts.",
                OtpFix.TypeInstead);
        }
        if (Says("More than one result was found"))
        {
            return ("several items", $"More than one Bitwarden item is called \"{item}\".", OtpFix.TypeInstead);
        }
        if (Says("No TOTP available"))
        {
            return ("no authenticator key", $"The Bitwarden item \"{item}\" has no authenticator key.",
                OtpFix.TypeInstead);
        }
        if (OtpSources.ErrorLine(err) == "Not found.")
        {
            return ("not an item", $"Bitwarden has no item called \"{item}\".", OtpFix.TypeInstead);
        }
        return (OtpSources.AndSaid("unrecognised error", err, item), "Bitwarden didn't give the code.",
            OtpFix.TryAgain);
    }

    /// <summary>What `bw status` says Bitwarden's state is; empty when it gives none.</summary>
    static async Task<string> StatusAsync(string bw, IDictionary<string, string>? env, CancellationToken ct)
    {
        var status = await ToolProcess.RunAsync(bw, ["status", "--nointeraction"],
            env, TimeSpan.FromSeconds(30), ct);
        try
        {
            // A root that isn't an object, a missing "status" or a non-string value all throw and
            // become "". A JSON null gives "".
            using var doc = JsonDocument.Parse(status.Out);
            return doc.RootElement.GetProperty("status").GetString() ?? "";
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Fail toward "Bitwarden didn't answer", and say on the record what it said first.
            Log.Information("Bitwarden gave no status (exit {Exit}): {Said}",
                status.Exit, OtpSources.Said(status.Err, ""));
            return "";
        }
    }

    /// <summary>The server a login goes to: the one the form's list picked, else what the other box says. Only an https address with a host and nothing else on it counts.</summary>
    public static string? Server(string picked, string typed)
    {
        // A non-empty pick is returned unchecked.
        if (picked is [_, ..])
        {
            return picked;
        }
        if (!Uri.TryCreate(typed.Trim(), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || url.Host.Length is 0 || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0)
        {
            return null;
        }
        return url.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>The Bitwarden login running now: its window is showing and bw is waiting on it. Null when none is.</summary>
    public static Task<BitwardenLogin>? LoginRunning
    {
        // A finished login reads as none, so the next LogInAsync starts afresh.
        get { lock (LoginGate) { return _login is { IsCompleted: false } running ? running : null; } }
    }

    /// <summary>For tests only: seeds the login a second `LogInAsync` would join.</summary>
    internal static void SetLoginForTest(Task<BitwardenLogin>? login)
    {
        lock (LoginGate) { _login = login; }
    }

    /// <summary>Logs self-hosted Bitwarden in, once: tells bw which server, then runs `bw login --quiet` with a window of its own (a hidden console can't carry the password). The window is up until it's finished; when it is, Bitwarden is locked again, and another login joins this one rather than starting a second.</summary>
    public static Task<BitwardenLogin> LogInAsync(string server)
    {
        lock (LoginGate)
        {
            // A caller that joins a running login has its server ignored.
            if (_login is { IsCompleted: false } running)
            {
                return running;
            }
            // Assigning inside the lock keeps two callers from both starting a login.
            return _login = Task.Run(() => RunLoginAsync(server));
        }
    }

    static async Task<BitwardenLogin> RunLoginAsync(string server)
    {
        using var found = await Task.Run(() => ToolFinder.Find("bw"));
        if (found.Path is not { } bw)
        {
            return BitwardenLogin.NoTool;
        }
        var before = await StatusAsync(bw, null, CancellationToken.None);
        // An account that is already logged in is left alone, and its server isn't changed.
        if (before is "locked" or "unlocked")
        {
            Log.Information("Bitwarden login: already logged in");
            return BitwardenLogin.AlreadyLoggedIn;
        }
        if (before != "unauthenticated")
        {
            Log.Information("Bitwarden login: no status from bw");
            return BitwardenLogin.NoAnswer;
        }
        // The server has to be set before login for the login to go to it.
        var config = await ToolProcess.RunAsync(bw, ["config", "server", server, "--nointeraction"],
            null, TimeSpan.FromSeconds(30), CancellationToken.None);
        if (config.Exit != 0)
        {
            Log.Information("Bitwarden login: the server wasn't taken (exit {Exit})", config.Exit);
            return BitwardenLogin.ServerRefused;
        }
        var info = ToolProcess.StartInfo(bw, ["login", "--quiet"], false);
        Exception? failure = null;
        try
        {
            using var window = Process.Start(info)
                ?? throw new InvalidOperationException("bw did not start.");
            // It is published so LockAtExitAsync can close the window.
            lock (LoginGate) { _loginWindow = window; }
            await window.WaitForExitAsync();
        }
        catch (Exception e)
        {
            failure = e;
        }
        // This is cleared whether the window exited or never started.
        lock (LoginGate) { _loginWindow = null; }
        // Locking runs even after a failure, before it's rethrown, so a login never leaves the
        // vault unlocked.
        if (await LockAsync(bw, null, TimeSpan.FromSeconds(30), CancellationToken.None) is { } locked)
        {
            Log.Information("Bitwarden locked (exit {Exit})", locked);
        }
        if (failure is not null)
        {
            // Rethrowing this way keeps the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // If it's still unauthenticated, the window was closed without logging in.
        var result = await StatusAsync(bw, null, CancellationToken.None) switch
        {
            "locked" or "unlocked" => BitwardenLogin.SignedIn,
            "unauthenticated" => BitwardenLogin.Cancelled,
            _ => BitwardenLogin.NoAnswer
        };
        Log.Information("Bitwarden login: {Result}", result);
        return result;
    }

    /// <summary>Locks Bitwarden, with the session key when there is one. The exit code, or null when bw couldn't be run.</summary>
    static async Task<int?> LockAsync(string bw, string? session, TimeSpan limit,
        CancellationToken ct)
    {
        try
        {
            // Without a session, bw locks with no key of ours.
            var env = session is not null
                ? new Dictionary<string, string> { ["BW_SESSION"] = session }
                : null;
            // Failures here, cancellation included, are logged, and the caller gets null.
            var locked = await ToolProcess.RunAsync(bw, ["lock", "--nointeraction"], env, limit, ct);
            return locked.Exit;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Locking Bitwarden failed");
            return null;
        }
    }

    /// <summary>When Provenance leaves: closes a login window still open, and locks Bitwarden again if it was unlocked from here or a login was running.</summary>
    public static async Task LockAtExitAsync()
    {
        Process? window;
        // The window is read once under the lock, and the rest uses this copy.
        lock (LoginGate) { window = _loginWindow; }
        try
        {
            window?.Kill(true);
        }
        catch (Exception e)
        {
            Log.Debug(e, "Closing Bitwarden's login window failed");
        }
        // A login locks without a key, so a running login window is reason enough.
        var key = Interlocked.Exchange(ref _session, null);
        // If nothing was unlocked from here, Bitwarden is left as it is.
        if (key is null && window is null)
        {
            return;
        }
        try
        {
            using var found = ToolFinder.Find("bw");
            if (found.Path is not { } bw)
            {
                return;
            }
            // The five seconds bound both bw's time limit and the token, so leaving isn't held up.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await LockAsync(bw, key, TimeSpan.FromSeconds(5), cts.Token);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Locking Bitwarden failed");
        }
    }
}
