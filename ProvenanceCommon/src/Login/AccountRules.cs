using Provenance.Common.Credentials;
using Provenance.Common.Otp;

namespace Provenance.Common.Login;

/// <summary>
/// The rules about a saved account that don't need a window or the network to check.
///
/// <para>Kept apart from the dialog so they can be checked without one, and so the dialog reads
/// as what's done to the window rather than as the rules themselves.</para>
/// </summary>
public static class AccountRules
{
    /// <summary>
    /// What a credential field means when it comes back from the dialog.
    /// </summary>
    public enum SideEdit
    {
        /// <summary>Both fields are still blank, so the stored password is kept as it is.</summary>
        Keep,

        /// <summary>An ID and a password were typed, so they replace what's stored.</summary>
        Replace,

        /// <summary>One blank and one typed.</summary>
        Fill,
    }

    /// <summary>
    /// No trimming, so a field holding only spaces counts as typed.
    /// </summary>
    public static SideEdit SideEditOf(string id, string password)
    {
        if (id.Length == 0 && password.Length == 0) return SideEdit.Keep;
        // Fill means exactly one of the two fields was typed.
        return id.Length > 0 && password.Length > 0 ? SideEdit.Replace : SideEdit.Fill;
    }

    /// <summary>
    /// True when the account isn't usable, or its problem is that the login details are needed
    /// again.
    /// </summary>
    public static bool NeedsAllDetails(bool usable, string? multiProblem) =>
        !usable || (multiProblem?.StartsWith("Provenance needs this account's login details again.",
            StringComparison.Ordinal) ?? false);

    /// <summary>
    /// True when the dialog came back with "fill in" on a side whose stored account couldn't be
    /// supplied.
    /// </summary>
    public static bool FillFailed(SideEdit polEdit, PolAccount? pol, SideEdit squareEnixEdit,
        SquareEnixAccount? squareEnix) =>
        (polEdit == SideEdit.Fill && pol is null) ||
        (squareEnixEdit == SideEdit.Fill && squareEnix is null);

    /// <summary>
    /// True when a setting that takes effect only at the next log-in has been changed, so that
    /// a log-in already under way can be left running when nothing it uses was touched.
    ///
    /// <para>A different ID counts as a change, as does any typed password or any change to
    /// the one-time code settings. A blank ID leaves the stored one as it is.</para>
    /// </summary>
    public static bool ChangesLogIn(
        AccountDialogResult r, (string PolId, string SquareEnixId) saved,
        bool useOtp, string otpSource, string otpItem, string otpAccount = "") =>
        (r.PolId.Length > 0 && !string.Equals(r.PolId, saved.PolId, StringComparison.OrdinalIgnoreCase)) ||
        (r.SeaId.Length > 0 && !string.Equals(r.SeaId, saved.SquareEnixId, StringComparison.OrdinalIgnoreCase)) ||
        !(r.PolPassword.Length == 0 && r.SeaPassword.Length == 0 && r.UseOtp == useOtp &&
         r.OtpSource == otpSource && r.OtpItem == otpItem && r.OtpAccount == otpAccount);

    /// <summary>
    /// The PlayOnline ID as much as keeps it told apart from another saved one: the first two
    /// characters and stars in place of the rest, so a row doesn't carry the whole credential.
    /// </summary>
    public static string MaskedId(string polId) =>
        polId.Length > 2 ? polId[..2] + new string('*', polId.Length - 2) : polId;

    /// <summary>
    /// True when an account's name is a generated one rather than the person's &#8212; "New
    /// account (2)", or two characters followed by stars and optionally a space and a number,
    /// such as "SE****** 2".
    /// </summary>
    public static bool IsPlaceholderName(string name)
    {
        // Null or empty is never treated as generated, so it is kept as a real name.
        if (string.IsNullOrEmpty(name)) return false;
        // Any name with this prefix counts, numbered or not.
        if (name.StartsWith("New account", StringComparison.Ordinal)) return true;
        // Two characters at the front, then stars, then nothing or a space and digits.
        if (name.Length < 3 || name[2] != '*') return false;
        // name[2] is already a star, so at least one is trimmed. "SE****** 2" leaves " 2", which
        // is true; "SE******" leaves nothing, which is true; "SE** " leaves " ", which is false
        // because a number must follow the space.
        var rest = name.AsSpan(2).TrimStart('*');
        return rest.IsEmpty || (rest.Length > 1 && rest[0] == ' ' &&
            rest.Slice(1).IndexOfAnyExceptInRange('0', '9') < 0);
    }

    /// <summary>
    /// The dialog's reading of the boxes, with the passwords taken out.
    /// </summary>
    public static AccountDialogResult WithoutPasswords(AccountDialogResult typed) =>
        typed with { PolPassword = "", SeaPassword = "" };

    /// <summary>
    /// What's wrong with a set of account details as they're typed, or null when they'll do.
    ///
    /// <para>The passwords and the Square Enix ID each also get a check for characters outside
    /// printable ASCII.</para>
    /// </summary>
    public static FormProblem? CheckForm(bool required, string polId, string polPassword,
        string squareEnixId, string squareEnixPassword, bool useOtp, string otpSource,
        string otpItem)
    {
        // When not required, a blank ID passes. Any typed ID is checked untrimmed here, so a space
        // counts against the 8.
        if (required || polId.Length > 0)
            if (polId.Length != 8 || !polId.All(char.IsAsciiLetterOrDigit))
                return new FormProblem(
                    "A PlayOnline ID is 8 letters and numbers.", AccountField.PolId);

        // Checks run in field order and return at the first failure, so only one problem is
        // reported at a time.
        if (required && polPassword.Length == 0)
            return new FormProblem(
                "Enter your PlayOnline password.", AccountField.PolPassword);
        // The length cap applies even when the form isn't required.
        if (polPassword.Length > 16)
            return new FormProblem(
                "A PlayOnline password can't be longer than 16 characters.",
                AccountField.PolPassword);
        if (PasswordProblem(polPassword) is { } polProblem)
            return new FormProblem(polProblem, AccountField.PolPassword);

        if (required && squareEnixId.Length == 0)
            return new FormProblem(
                "Enter your Square Enix ID.", AccountField.SquareEnixId);
        // '@' is printable ASCII, so the character check below wouldn't catch an email address on
        // its own.
        if (squareEnixId.Contains('@'))
            return new FormProblem(
                "Use your Square Enix ID here, not your email address.",
                AccountField.SquareEnixId);
        if (SquareEnixIdProblem(squareEnixId) is { } idProblem)
            return new FormProblem(idProblem, AccountField.SquareEnixId);

        if (required && squareEnixPassword.Length == 0)
            return new FormProblem(
                "Enter your Square Enix password.", AccountField.SquareEnixPassword);
        if (PasswordProblem(squareEnixPassword) is { } seaProblem)
            return new FormProblem(seaProblem, AccountField.SquareEnixPassword);

        // Only a chosen source needs an item. An item that is only spaces counts as blank.
        if (useOtp && otpSource.Length > 0 && otpItem.Trim().Length == 0)
            return new FormProblem(
                "Enter the item that holds the authenticator, or choose to type the code in.",
                AccountField.OtpItem);
        // An item name starting with a dash would read as a flag to the tool.
        if (useOtp && ToolFacts.ForSource(otpSource) is not null &&
            OtpSources.StartsWithDash(otpItem))
            return new FormProblem(
                "Provenance can't use an item name that starts with a dash.",
                AccountField.OtpItem);

        // Null means every check passed.
        return null;
    }

    /// <summary>
    /// What's wrong with a pair of credentials, or null when they'll do &#8212; the bit of
    /// <see cref="CheckForm"/> that decides whether a saved account can be logged in at all,
    /// without a window to ask again.
    ///
    /// <para>Narrower than CheckForm because the one-time settings play no part in whether a
    /// saved pair can be used.</para>
    /// </summary>
    private static string? ValidateDetails(
        string polId, string polPassword, string squareEnixId, string squareEnixPassword)
    {
        // Unlike CheckForm, the ID is judged trimmed here. This matches the trimming PrepareLogIn
        // does before use.
        if (string.IsNullOrWhiteSpace(polId)) return "Enter your PlayOnline ID.";
        if (polId.Trim().Length != 8 || !polId.Trim().All(char.IsAsciiLetterOrDigit))
            return "A PlayOnline ID is 8 letters and numbers.";

        // Passwords aren't trimmed, and only an empty one fails here.
        if (string.IsNullOrEmpty(polPassword)) return "Enter your PlayOnline password.";

        // Whitespace-only fails here, while surrounding spaces are allowed and trimmed later.
        if (string.IsNullOrWhiteSpace(squareEnixId)) return "Enter your Square Enix ID.";
        if (squareEnixId.Contains('@'))
            return "Use your Square Enix ID here, not your email address.";

        if (string.IsNullOrEmpty(squareEnixPassword)) return "Enter your Square Enix password.";

        return null;
    }

    /// <summary>
    /// The pair a log-in is about to be made with, and whether there's one to make at all.
    ///
    /// <para>Anything other than "there isn't one" surfaces as a message in
    /// <see cref="Problem"/> rather than an exception.</para>
    /// </summary>
    public sealed record LogInDetails(
        PolAccount? Pol, SquareEnixAccount? SquareEnix, string? Problem)
    {
        /// <summary>True when there's nothing saved to log in with.</summary>
        public bool Missing => Pol is null && Problem is null;
    }

    /// <summary>
    /// Loads and checks the saved pair. See <see cref="LogInDetails"/> for the shape.
    /// </summary>
    public static LogInDetails PrepareLogIn(ICredentialService credentials, string profileId)
    {
        var pol = credentials.LoadPolAccount(profileId);
        var squareEnix = credentials.LoadSquareEnixAccount(profileId);
        // Either half missing makes the result Missing: Pol and Problem are both null.
        if (pol is null || squareEnix is null)
            return new LogInDetails(null, null, null);
        // A failed check sets Problem, so Missing stays false and the message is shown instead.
        if (ValidateDetails(pol.PolId, pol.Password, squareEnix.Username, squareEnix.Password)
            is { } problem)
        {
            return new LogInDetails(null, null, problem +
                " Press Manage Accounts and edit this account to fix it.");
        }

        // Trimmed to match what the checks accept, without changing what's stored. Only the
        // IDs are trimmed; the passwords are used as they are. The PlayOnline ID is
        // uppercased too.
        return new LogInDetails(new PolAccount(pol.PolId.Trim().ToUpperInvariant(), pol.Password),
            new SquareEnixAccount(squareEnix.Username.Trim(), squareEnix.Password), null);
    }

    /// <summary>The message when a pair isn't there to use.</summary>
    public static string MissingDetailsText(bool bothEntries) =>
        bothEntries
            ? "Provenance needs this account's login details again. Press Manage Accounts and edit this account to add them."
            : "This account's login details are missing. Press Manage Accounts and edit this account to add them.";

    /// <summary>
    /// The missing-details half of <see cref="LogInDetails"/>, worded once rather than by
    /// each caller.
    /// </summary>
    public static AccountFailure MissingDetailsFailure(bool bothEntries) =>
        new(bothEntries
            ? AccountFailureKind.Credential
            : AccountFailureKind.Account, MissingDetailsText(bothEntries));

    /// <summary>
    /// What stops the game from being started, read from the account's state after logging
    /// in. Null when nothing blocks the game from launching.
    /// </summary>
    public static AccountFailure? PlayGateFailure(
        global::Provenance.Common.Social.PolSocialSnapshot? snap)
    {
        // Without a snapshot the launch is blocked rather than let through.
        if (snap is null)
            return new AccountFailure(AccountFailureKind.Account,
                "Provenance couldn't read this account's details after it logged in, so the game wasn't started.");

        // No reason means nothing blocks, so null lets the game start.
        if (PolAccountNotices.PlayBlockedReason(snap) is not { } text)
            return null;

        // A "none" FfxiService is reported as an install failure, and every other blocking reason
        // as an account failure.
        return new AccountFailure(
            snap.FfxiService is "none" ? AccountFailureKind.Install
                                       : AccountFailureKind.Account, text);
    }

    /// <summary>
    /// What kind of failure a shown sentence is, for when only its words are to hand.
    ///
    /// <para>The sentence about the game not starting is an install failure; anything else is
    /// an account failure.</para>
    /// </summary>
    public static AccountFailureKind PlayFailureKind(string text) =>
        text is "Provenance couldn't start the game. Close Provenance and open it again."
            ? AccountFailureKind.Install
            : AccountFailureKind.Account;

    /// <summary>The plain-English title for a failed log-in.</summary>
    internal static string TitleFor(int code) => code switch
    {
        LoadResult.Codes.Refused => "Login not accepted",
        LoadResult.Codes.Unconfirmed => "Login didn't finish",
        LoadResult.Codes.StoreReset => "PlayOnline handle needed",
        LoadResult.Codes.HandleRefused => "Handle not accepted",
        LoadResult.Codes.PolNotResponding => "PlayOnline stopped responding",
        LoadResult.Codes.RefusedAccountBlocked => "PlayOnline Notification",
        LoadResult.Codes.MissingPassword or LoadResult.Codes.PolNotInstalled
            => "PlayOnline didn't start",
        LoadResult.Codes.MissingDetails => "Account details incomplete",
        _ => "Couldn't log in",
    };

    /// <summary>
    /// What to show when a log-in fails, plus whether to switch off the setting that made it
    /// retry on its own and whether to open Manage Accounts.
    /// </summary>
    public static (string Title, string Body, bool DisableAutoLogin, bool OpenManageAccounts)
        LoginFailure(int code, string? detail, bool autoLogin)
    {
        // The && applies to the whole pattern. Auto-login is turned off only when it was on and
        // the code is one of these three. For example, Refused with autoLogin false gives false.
        var disableAutoLogin = code is LoadResult.Codes.Refused
            or LoadResult.Codes.RefusedAccountBlocked or LoadResult.Codes.MissingDetails
            && autoLogin;
        // A supplied detail replaces the generic text, and the extra sentences below are still
        // appended.
        var body = detail
            ?? $"Provenance couldn't log in to PlayOnline (code {code}).";
        if (code == LoadResult.Codes.Refused)
            body += "\n\nIf your password has changed, press Manage Accounts and edit " +
                "this account to update it, then log in again.";
        if (disableAutoLogin)
            body += "\n\nProvenance has turned off Log In Automatically, so it won't try " +
                "this account again by itself.";
        // Manage Accounts opens for every code except these five.
        return (TitleFor(code), body, disableAutoLogin,
            code is not (LoadResult.Codes.MissingDetails or LoadResult.Codes.RefusedAccountBlocked
                or LoadResult.Codes.HandleRefused or LoadResult.Codes.StoreReset
                or LoadResult.Codes.Refused));
    }

    public static string? PasswordProblem(string password)
    {
        // An empty password passes, because All is true on an empty string.
        if (!IsPrintableAscii(password))
            return "Passwords can only use English letters, numbers and keyboard symbols.";
        return null;
    }

    /// <summary>
    /// Same rule as the password: a Square Enix ID may only hold printable ASCII characters.
    /// </summary>
    public static string? SquareEnixIdProblem(string squareEnixId)
    {
        if (!IsPrintableAscii(squareEnixId))
            return "A Square Enix ID can only use English letters, numbers and keyboard symbols.";
        return null;
    }

    /// <summary>
    /// The range '!' to '~' leaves out space and control characters, so a password or ID containing
    /// a space is rejected.
    /// </summary>
    private static bool IsPrintableAscii(string s) => s.All(c => c is >= '!' and <= '~');
}
