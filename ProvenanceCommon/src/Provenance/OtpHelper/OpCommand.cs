namespace Provenance.OtpHelper;

using System.Text.RegularExpressions;

/// <summary>What to get back from the <c>op</c> launch.</summary>
/// <remarks>
/// In OTP mode the item is read with <c>item get &lt;item&gt; --otp</c>, which yields the item's one-time password.
/// <c>--account</c> is added only when the account is an opaque account id; anything else is left out.
/// In accounts mode the configured accounts are listed as JSON.
/// </remarks>
internal static class OpCommand
{
    internal const string OtpMode = "otp";
    internal const string AccountsMode = "accounts";

    internal const string AppUnlock = "OP_BIOMETRIC_UNLOCK_ENABLED";

    /// <summary>An account id: one to 64 ASCII letters or digits.</summary>
    private static readonly Regex AccountShape = new("^[A-Za-z0-9]{1,64}$");

    internal static bool IsAccountId(string text) => AccountShape.IsMatch(text);

    internal static IReadOnlyList<string> Arguments(string mode, string item, string account)
    {
        if (mode == AccountsMode)
        {
            return ["account", "list", "--format", "json"];
        }

        List<string> arguments = ["item", "get", item, "--otp"];
        if (IsAccountId(account))
        {
            arguments.AddRange(["--account", account]);
        }

        return arguments;
    }
}
