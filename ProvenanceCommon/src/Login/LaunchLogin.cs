using System;
using System.Text;
using Provenance.Common.Credentials;
using Provenance.Common.Settings;

namespace Provenance.Common.Login;

/// <summary>
///     The launch login. Everything the launcher can submit.
/// </summary>
public sealed record LaunchLogin(
    Account Account,
    PolAccount? Pol,
    SquareEnixAccount? SquareEnix,
    string? Otp,
    int HomeSlot,
    bool Lean,
    string? ThirdPartyHookProfile,
    IProgress<LaunchProgress>? Progress,
    Func<string?> AskHandleName,
    Func<bool>? BeforePol = null,
    bool Plain = false,
    Game.ThirdParty.ThirdPartyHook? Platform = null,
    string? Character = null,
    string? World = null) {
    /// <summary>Prevents leaking of the OTP through the record's text output.</summary>
    private bool PrintMembers(StringBuilder builder) {
        // ToString shows only this text, so no other member is printed either, e.g. "LaunchLogin {
        // Otp = *** }". Returning true adds the space before the closing brace.
        builder.Append("Otp = ***");
        return true;
    }
}
