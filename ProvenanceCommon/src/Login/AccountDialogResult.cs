namespace Provenance.Common.Login;

/// <summary>
/// What an <see cref="IAccountDialog"/> hands back (ADR-0088/0151; OTP: ADR-0160): the two
/// credentials, plus — when <see cref="UseOtp"/> — where this session's one-time code comes
/// from (<see cref="OtpSource"/>: saved then, or read live at the code prompt). Its printed
/// form masks both IDs and both passwords.
/// </summary>
public sealed record AccountDialogResult(
    string PolId,
    string PolPassword,
    string SeaId,
    string SeaPassword,
    bool UseOtp,
    string OtpSource = "",
    string OtpItem = "",
    string OtpAccount = "")
{
    /// <summary>No log line ever prints the two credentials.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // A record's ToString prints whatever PrintMembers appends. A property added later is not
        // printed at all unless it is added here, so new credentials stay hidden by default.
        builder.Append("PolId = ***, PolPassword = ***, SeaId = ***, SeaPassword = ***");
        builder.Append(", UseOtp = ").Append(UseOtp);
        builder.Append(", OtpSource = ").Append(OtpSource);
        builder.Append(", OtpItem = ").Append(OtpItem);
        builder.Append(", OtpAccount = ").Append(OtpAccount);
        return true;
    }
}
