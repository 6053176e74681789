namespace Provenance.Common.Login;

using Provenance.Common.Hook;
using Provenance.Common.PolFormat;

/// <summary>
/// The text shown for a hook's exit, and for a login that ended before the game.
/// </summary>
public static class HookExitText
{
    /// <summary>The first sentence of <see cref="DetailsAgainText"/>.</summary>
    public const string DetailsAgainLead = "Provenance needs this account's login details again.";

    /// <summary>
    /// What is shown after PlayOnline has had to ask for some saved details again (HAND-407): the message lets
    /// the player enter them again rather than suggesting a restart.
    /// </summary>
    public const string DetailsAgainText = DetailsAgainLead + " Press Manage Accounts and edit this account to add them.";

    /// <summary>The longest password PlayOnline accepts.</summary>
    public const int MaxPolPasswordLength = 16;

    /// <summary>What is shown when the password that PlayOnline has been given is longer than 16 characters.</summary>
    public const string PolPasswordTooLongText =
        "Your saved PlayOnline password is longer than 16 characters, which PlayOnline doesn't allow. "
        + "Press Manage Accounts, edit this account and enter it again.";

    /// <summary>What is shown when the hook did not say where the login stopped at all.</summary>
    public const string PlayUnreadableText =
        "Provenance couldn't start the game. Close Provenance and open it again.";

    /// <summary>What is shown when PlayOnline refused the start of a game by its own mistake.</summary>
    public const string PlayRefusedText =
        "PlayOnline didn't let the game start. Log in again and try once more.";

    /// <summary>What is shown when PlayOnline closed before the game had been reached.</summary>
    public const string PlaySessionClosedText =
        "Your PlayOnline session closed before the game could start. Log in again and try once more.";

    /// <summary>What is shown when Provenance could not prepare the folder its hook talks through.</summary>
    public const string PrivateFolderText =
        "Provenance couldn't use its own folder. Restart Provenance and try again.";

    /// <summary>What is shown when the player's own environment stopped the login from being logged in.</summary>
    public const string UnsafeStartText =
        "Provenance couldn't start PlayOnline safely. Restart Provenance and try again.";

    /// <summary>What is shown after PlayOnline has turned the account down.</summary>
    public const string RefusedText =
        "PlayOnline didn't accept your login details. Check your PlayOnline ID, passwords and one-time password.";

    /// <summary>What is shown when the game would not start at all.</summary>
    public const string GameStartFailedText =
        "FINAL FANTASY XI couldn't start. Try again, and if it keeps happening, check the game's files with Repair.";

    /// <summary>What is shown when PlayOnline has an account with no handle on it and none was made.</summary>
    public const string NoPolHandleText = "This PlayOnline account doesn't have a handle, and none was created.";

    /// <summary>What is shown when PlayOnline had nothing of its own to say.</summary>
    public const string UnfinishedText = "The PlayOnline login didn't finish. Try again.";

    /// <summary>What is shown when PlayOnline went silent at the wrong moment of the login.</summary>
    public const string StalledText = "PlayOnline stopped responding during the login. Try again in a moment.";

    /// <summary>What is shown when PlayOnline closed while the login was going on.</summary>
    const string ClosedBeforeLogInText = "PlayOnline closed before the login finished.";

    /// <summary>What is shown for the one notice PlayOnline sends beyond the usual account ones.</summary>
    const string TurnedAwayText =
        "PlayOnline turned this account away. Log in with the PlayOnline Viewer to see why.";

    /// <summary>The end of a <see cref="LoadFailedText"/> message, which names the list that did not load.</summary>
    const string LoadFailedEnd = ", so you've been logged out. Try again in a moment.";

    /// <summary>
    /// What to show a login that ended without logging in, given the exit code of the hook.
    /// </summary>
    internal static (int ExitCode, string Text) EndedBeforeLogIn(int? exitCode) => ((HookExit?)exitCode) switch
    {
        HookExit.AddressesNotFound => (
            PolLaunchBase.ExitCode.PolChatUnreachable,
            "PlayOnline has been updated, and this version of Provenance doesn't support it yet. Check for a Provenance update."),
        HookExit.DetailsUnreadable => (PolLaunchBase.ExitCode.NeedsSavedDetailsAgain, DetailsAgainText),
        HookExit.NoHandle => (PolLaunchBase.ExitCode.NoPolHandle, NoPolHandleText),
        HookExit.BadIpcFolder => (PolLaunchBase.ExitCode.BadPolRuntimeDir, PrivateFolderText),
        HookExit.UnsafeStart => (PolLaunchBase.ExitCode.BadPolRuntimeDir, UnsafeStartText),
        HookExit.GameStartFailed => (PolLaunchBase.ExitCode.BadPolRuntimeDir, GameStartFailedText),
        HookExit.Refused => (PolLaunchBase.ExitCode.PolRefusedLogin, RefusedText),
        HookExit.TurnedAway => (PolLaunchBase.ExitCode.AccountNotice, TurnedAwayText),
        HookExit.ListLoadFailed => (PolLaunchBase.ExitCode.PolChatUnreachable, LoadFailedText("")),
        _ => (PolLaunchBase.ExitCode.PolChatUnreachable, ClosedBeforeLogInText),
    };

    /// <summary>
    /// What to tell the player once their PlayOnline session has closed, given the hook's exit code.
    /// </summary>
    internal static string SessionClosedText(int? exitCode) => ((HookExit?)exitCode) switch
    {
        HookExit.BadIpcFolder => PrivateFolderText,
        HookExit.UnsafeStart => UnsafeStartText,
        HookExit.GameStartFailed => GameStartFailedText,
        HookExit.TurnedAway => TurnedAwayText,
        HookExit.ListLoadFailed => LoadFailedText(""),
        _ => "Your PlayOnline session has closed. Log in again to see your friends and messages.",
    };

    /// <summary>What to tell a launch whose game exited well, told apart by why it ended.</summary>
    public static string? GameEndedText(int? exitCode) => exitCode == (int)HookExit.GameStartFailed
        ? GameStartFailedText : null;

    /// <summary>
    /// The message the hook sent up before it gave up on a login, turned into the exit code and the text for the
    /// one who asked for it, or null for one that is not worth saying to them.
    /// </summary>
    /// <param name="viewerLanguage">
    /// The language the PlayOnline client was set to, or null if it could not be read; a block notice is
    /// worded in that language.
    /// </param>
    internal static (int ExitCode, string Text)? LoginEnd(HookEvent e, PolRegion region, int? viewerLanguage) => e switch
    {
        DetailsUnreadable => (PolLaunchBase.ExitCode.NeedsSavedDetailsAgain, DetailsAgainText),
        // PlayOnline said why it turned the account down.
        AuthRefused { Reason: { } code } => (
            PolLaunchBase.ExitCode.PolRefusedLogin, PolAccountNotices.LogInRefused(code, region)),
        AuthRefused r => (PolLaunchBase.ExitCode.PolRefusedLogin, RefusedText),
        // A block is worded the way PlayOnline words it, in the language the player has set for their
        // PlayOnline rather than for this computer; one that is a server problem gets that apology instead.
        AccountBlocked blocked => PolAccountNotices.ServerProblem(blocked.Notice) is { } apology
            ? (PolLaunchBase.ExitCode.PolChatUnreachable, apology)
            : (PolLaunchBase.ExitCode.AccountNotice,
                PolAccountNotices.Blocked(blocked.Notice, region, viewerLanguage)),
        ListLoadFailed l => (PolLaunchBase.ExitCode.PolChatUnreachable, LoadFailedText(l.List)),
        NoHandle => (PolLaunchBase.ExitCode.NoPolHandle, NoPolHandleText),
        HandleRefused =>
            (PolLaunchBase.ExitCode.HandleRefused, "PlayOnline didn't accept that handle name. Log in again to try a different one."),
        NoSession => (PolLaunchBase.ExitCode.PolChatUnreachable, UnfinishedText),
        _ => null,
    };

    /// <summary>What is shown when one of the lists PlayOnline was asked for at login did not come down.</summary>
    static string LoadFailedText(string list) => list switch
    {
        "status" => "PlayOnline didn't send your status" + LoadFailedEnd,
        "friends" => "PlayOnline didn't send your friend list" + LoadFailedEnd,
        "handles" => "PlayOnline didn't send your handles" + LoadFailedEnd,
        "content_ids" => "PlayOnline didn't send your Content ID list" + LoadFailedEnd,
        "groups" => "PlayOnline didn't send your friend groups" + LoadFailedEnd,
        _ => "PlayOnline didn't send everything it needs at login" + LoadFailedEnd,
    };

    /// <summary>Whether <paramref name="text"/> is the text shown when a list did not load, rather than one of the other endings.</summary>
    internal static bool IsLoadFailed(string text) => text.EndsWith(LoadFailedEnd, StringComparison.Ordinal);
}
