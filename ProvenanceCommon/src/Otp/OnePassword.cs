using Serilog;

namespace Provenance.Common.Otp;

using System.Diagnostics;
using System.Text.Json;
using Provenance.OtpHelper;

// 1Password, asked through its own `op` CLI, which runs through OnePasswordHelper. The user names an item and only the
// name is kept.
public static class OnePassword
{
    // 1Password's developer-settings screen, where its CLI integration is switched on.
    const string SettingsLink = "onepassword://settings/developers";

    public const string WaitText = "Getting the code from 1Password. Confirm with Windows Hello when it asks.";
    public const string OpenSettingsFailedText = "Windows didn't open 1Password.";

    // Handed to `op` as an environment variable rather than on its command line.
    static readonly Dictionary<string, string> Env = new() { ["OP_BIOMETRIC_UNLOCK_ENABLED"] = "true" };

    internal static async Task<OtpFetchResult> FetchAsync(string? item, string? account, CancellationToken ct)
    {
        // Before the tool is even looked for — the message should be about the name rather than about whether
        // 1Password happens to be installed.
        if (OtpSources.StartsWithDash(item))
            return OtpSources.Problem("item starts with a dash", "Provenance can't use an item name that starts with a dash.", OtpFix.TypeInstead);

        // The token only stops Find from starting. Once Find is running it isn't interrupted, and
        // the await finishes after it.
        using var found = await Task.Run(() => ToolFinder.Find("op"), ct);
        var path = found.Path;
        if (path is null) return OtpSources.ToolProblem("op", found);

        try
        {
            // The 90 seconds must also cover the time the user spends on the Windows Hello prompt
            // that WaitText mentions.
            var r = await OnePasswordHelper.RunAsync(path, OpRequest.Otp(item, account), Env, TimeSpan.FromSeconds(90), ct);
            return OtpSources.CodeFrom(r, err => ProblemFor(err, item!));
        }
        finally { ToolInstaller.UpdateInBackground("op"); }
    }

    internal static (string Status, string Hint, OtpFix Fix) ProblemFor(string err, string item)
    {
        // A case-insensitive substring test on op's error text. The checks run in order and the
        // first match wins.
        bool Says(string s) => err.Contains(s, StringComparison.OrdinalIgnoreCase);

        if (Says("No accounts configured for use with 1Password CLI") || Says("account is not signed in"))
            return ("integration off", "1Password's CLI integration is turned off.", OtpFix.OpenOnePasswordSettings);
        if (Says("cannot connect to 1Password app") || Says("LostConnectionToApp"))
            return ("app not reachable", "1Password isn't open.", OtpFix.TryAgain);
        if (Says("authorization prompt dismissed"))
            return ("prompt closed", "The 1Password prompt was closed.", OtpFix.TryAgain);
        if (Says("isn't an item"))
            return ("not an item", $"1Password has no item called \"{item}\".", OtpFix.TypeInstead);
        if (Says("More than one item matches"))
            return ("several items", $"More than one 1Password item is called \"{item}\".", OtpFix.TypeInstead);

        // Anything unmatched still says "didn't give the code", with op's text kept in the status.
        return (OtpSources.AndSaid("unrecognised error", err, item), "1Password didn't give the code.", OtpFix.TryAgain);
    }

    // --- Listing the accounts -------------------------------------------------------------------

    // Lists the accounts `op` knows. Returns null when it didn't run or failed.
    public static async Task<IReadOnlyList<OnePasswordAccount>?> AccountsAsync(string op, CancellationToken ct)
    {
        try
        {
            var r = await OnePasswordHelper.RunAsync(op, OpRequest.Accounts, Env, TimeSpan.FromSeconds(20), ct);
            // Only the exit code is logged, not op's output.
            if (r.Exit != 0)
            {
                Log.Information("Listing 1Password's accounts: exit {Exit}", r.Exit);
                return null;
            }
            return ParseAccounts(r.Out);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Warning(e, "Listing 1Password's accounts failed"); return null; }
    }

    // Keeps only the entries whose account_uuid is an account ID, each one once.
    internal static IReadOnlyList<OnePasswordAccount> ParseAccounts(string? json)
    {
        // Empty output gives an empty list, not null. Null is kept for "op didn't run or failed".
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json!);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];

            var accounts = new List<OnePasswordAccount>();
            foreach (var account in doc.RootElement.EnumerateArray())
            {
                string Text(string name) => account.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()! : "";
                // This must come before Text is first called, because TryGetProperty throws on
                // anything that isn't an object.
                if (account.ValueKind != JsonValueKind.Object) continue;
                var id = Text("account_uuid");
                // The first entry with a given ID wins; later duplicates are skipped.
                if (!OpCommand.IsAccountId(id) || accounts.Any(x => x.Id == id)) continue;
                accounts.Add(new(id, Text("url"), Text("email")));
            }
            return accounts;
        }
        catch (JsonException) { return []; }
    }

    // --- Opening 1Password's settings -----------------------------------------------------------

    public static bool OpenSettings()
    {
        try
        {
            // The link goes in as its own argument with no shell, so it reaches Explorer as one
            // quoted value.
            var psi = new ProcessStartInfo(AppPaths.ExplorerExe) { UseShellExecute = false };
            psi.ArgumentList.Add(SettingsLink);
            using var _ = Process.Start(psi);
            // True means Explorer started, not that 1Password opened. The process handle is
            // released without waiting for it.
            return true;
        }
        catch (Exception e) { Log.Warning(e, "Could not open 1Password's developer settings"); return false; }
    }
}
