namespace Provenance.Common.Otp;

// What a live account screen shows when the command-line tool it needs is missing, too old, or can't even be checked, and
// what its button does about it. Pure: the account screen decides which state it is in, and for which tool.
public static class ToolFix
{
    /// <summary>
    /// Button text for each fix; any other value gets null rather than a label.
    /// </summary>
    public static string? Label(OtpFix fix) => fix switch
    {
        OtpFix.Install => "INSTALL IT",
        OtpFix.OpenOnePasswordSettings => "OPEN 1PASSWORD SETTINGS",
        OtpFix.TypeInstead => "TYPE THE CODE INSTEAD",
        OtpFix.TryAgain => "TRY AGAIN",
        _ => null,
    };

    /// <summary>
    /// The first three are offers made before any download, the rest report how an install attempt
    /// ended. A view not listed gets empty text.
    /// </summary>
    public static string Text(ToolView view, string tool) => view switch
    {
        ToolView.Missing => ToolTexts.Offer(FindState.NotInstalled, tool),
        ToolView.CantCheck => ToolTexts.Offer(FindState.CantCheck, tool),
        ToolView.TooOld => ToolTexts.Offer(FindState.TooOld, tool),
        ToolView.Installing => ToolTexts.Downloading(tool),
        ToolView.Ready => ToolTexts.Ready(tool),
        ToolView.DownloadFailed => ToolTexts.Result(tool, ToolInstall.DownloadFailed),
        ToolView.CheckFailed => ToolTexts.Result(tool, ToolInstall.CheckFailed),
        ToolView.DownloadCantCheck => ToolTexts.Result(tool, ToolInstall.CantCheck),
        ToolView.DownloadTooOld => ToolTexts.Result(tool, ToolInstall.TooOld),
        ToolView.NotSupported => ToolTexts.Result(tool, ToolInstall.NotSupported),
        _ => "",
    };

    // The fix this view can act on, or null when it can't. A tool with no build for this machine gets no button.
    public static OtpFix? Button(ToolView view, string tool) => view switch
    {
        ToolView.Missing or ToolView.CantCheck or ToolView.TooOld => OtpFix.Install,
        ToolView.DownloadFailed or ToolView.CheckFailed or ToolView.DownloadCantCheck or ToolView.DownloadTooOld => OtpFix.TryAgain,
        ToolView.Ready when tool == "op" => OtpFix.OpenOnePasswordSettings,
        _ => null,
    };

    /// <summary>
    /// Anything other than CantCheck or TooOld, NotInstalled included, shows as Missing and so gets
    /// the install button.
    /// </summary>
    public static ToolView ViewFor(FindState state) => state switch
    {
        FindState.CantCheck => ToolView.CantCheck,
        FindState.TooOld => ToolView.TooOld,
        _ => ToolView.Missing,
    };

    /// <summary>
    /// Meant for failures only: Installed, or any result not named here, shows as DownloadFailed
    /// with a Try Again button.
    /// </summary>
    public static ToolView ViewFor(ToolInstall failed) => failed switch
    {
        ToolInstall.CheckFailed => ToolView.CheckFailed,
        ToolInstall.CantCheck => ToolView.DownloadCantCheck,
        ToolInstall.TooOld => ToolView.DownloadTooOld,
        ToolInstall.NotSupported => ToolView.NotSupported,
        _ => ToolView.DownloadFailed,
    };

    // Null when 1Password opened; otherwise what the user sees. Bitwarden has no settings to open, so this is 1Password's button only.
    public static string? OpenSettings() => OnePassword.OpenSettings() ? null : "Windows didn't open 1Password.";
}
