using System.Globalization;
using Provenance.Common.PolFormat;
using Provenance.Common.Social;

namespace Provenance.Common.Login;

/// <summary>
/// What PlayOnline says when it won't take an account's login, with the numbers Square Enix gave it:
/// POLMessage.LOGINDIALOG_BLOCK_MSG_ID_LIST, POLLogin_M.BAD_PASSWORD_MESSAGE and the connection errors.
/// Every journey that reaches a refused or blocked account uses this single table.
/// </summary>
public static class PolAccountNotices
{
    /// <summary>What POLMessage_M says of an account with no Content ID (POLComm, English).</summary>
    public const string NoFfxiContentId =
        "You have no Content ID for FINAL FANTASY XI. Please obtain a new Content ID or reactivate " +
        "a cancelled one in order to play the game and/or to use the PlayOnline services.";

    /// <summary>What a block blamed on PlayOnline's own servers says.</summary>
    public const string ServerTroubleText = "The server may be experiencing problems.";

    /// <summary>POLCommon_M's CONNECTION_ERROR - the balloon for anything that got no reply.</summary>
    private const string ConnectionLost =
        "Connection terminated or not available. Please try connecting again later or check " +
        "cables, networking devices, and network settings.";

    /// <summary>POLLogin_M.BAD_PASSWORD_MESSAGE, logged when a login failure leaves no decoded notice
    /// behind.</summary>
    public const string BadPassword =
        "PlayOnline passwords corresponding to the following are now invalid.\n\n" +
        "- PlayOnline passwords under 8 characters\n" +
        "- PlayOnline passwords using the same characters as ones PlayOnline ID";

    /// <summary>
    /// Status 222 gives the code "LM-02", and 245 gives "LM-25".
    /// </summary>
    private static Notice N(int status, bool blocks, string text) => new(status, $"LM-{status - 220:00}", blocks, text);

    /// <summary>
    /// Why Play is blocked for an account: no FINAL FANTASY XI Content ID, or a handle change that wasn't
    /// confirmed. Null when nothing blocks it.
    /// </summary>
    public static string? PlayBlockedReason(PolSocialSnapshot snap)
    {
        // Any value but "none", null included, counts as having the service, and only then does an
        // unconfirmed handle block Play.
        if (snap.FfxiService != "none")
        {
            return snap.HandleUnconfirmed
                ? "A handle change wasn't confirmed, and FINAL FANTASY XI could send it again when it starts. Log out and back in to play."
                : null;
        }

        // This is reached only when FfxiService is exactly "none".
        return NoFfxiContentId;
    }

    /// <summary>
    /// The notice for an account PlayOnline answered with a login dialog status. 253-255 read as 221.
    /// </summary>
    public static Notice?
        For(int status, PolRegion region = PolRegion.UnitedStates, int days = 0)
    {
        // These three share 221's notice and show its LM-01 code.
        if (status is >= 253 and <= 255)
        {
            status = 221;
        }

        // Europe replaces only the statuses it lists. Other European statuses, and every other
        // region, read Table. A status in neither gives null. With days of 0 or less, 222 reads
        // "within the allowed number of days".
        var notice = region == PolRegion.Europe && Europe.TryGetValue(status, out var replaced)
            ? replaced
            : Table.GetValueOrDefault(status);

        // PlayOnline's own text carries a %s for the 222 factory to fill with the trial's days.
        return notice is not null && notice.Text.Contains("%s", StringComparison.Ordinal)
            ? notice with { Text = notice.Text.Replace("%s", days > 0 ? days.ToString(CultureInfo.InvariantCulture) : "the allowed number of", StringComparison.Ordinal) }
            : notice;
    }

    /// <summary>
    /// What the balloon around "Unable to log in to PlayOnline." says, for the reason a refused login came
    /// back with.
    /// </summary>
    public static string LogInRefused(int reason, PolRegion region = PolRegion.UnitedStates) =>
        reason switch
        {
            -203 or -202 => "Incorrect PlayOnline ID and/or password.",

            // Europe's wording of the login restriction differs from the rest.
            -5310 when region == PolRegion.Europe =>
                "Due to a change in your connection settings or the detection of suspicious access to your " +
                "account, login to your account has been temporarily restricted. For more information about " +
                "the login restriction, please refer to the following page. " +
                "http://support.eu.square-enix.com/j/lbgb",

            -5310 =>
                "Due to either a change in your connection settings or the detection of suspicious access " +
                "to your account, login to your account has been temporarily restricted. Instructions for " +
                "lifting this restriction have been sent to the email address registered to your " +
                "Square Enix Account. For more information about the login restriction, please refer to " +
                "the following page: http://support.na.square-enix.com/j/lbna",

            -5311 or -5312 => "The Square Enix ID, Square Enix password, or one-time password entered is incorrect.",
            -5426 => "Square Enix Account Certification Error. An unexpected problem occurred. Persistent problems can be reported from Service & Support.",
            -1036 => "Connection cancelled.",

            -205 => "Your account login has been temporarily disabled due to three consecutive password errors. Please try again later.",
            -201 => "This PlayOnline ID is already logged in elsewhere.",
            -204 => "This version of PlayOnline is too old to log in with.",

            < -220 and > -256 => For(-reason, region) is { } notice
                ? notice.Text + " (" + notice.Code + ")"
                : "Unable to log in due to unexpected error.",

            // NetworkErrMessage is "Network Connection Error (code %d)".
            _ => $"Network Connection Error (code {reason})."
        };

    /// <summary>
    /// PlayOnline's <c>jail.pml</c>, per region and language.
    /// </summary>
    public static string JailUrl(PolRegion region, int? language) =>
        region switch
        {
            PolRegion.Japan => "http://info.playonline.com/snews/ja-JP/jail.pml",
            PolRegion.Europe when language == 2 => "http://info.playonline.com/snews/en-GB/jail.pml",
            _ => "http://info.playonline.com/snews/en-US/jail.pml"
        };

    /// <summary>
    /// What a player reads for one block on the account: <c>LM-&lt;n&gt;</c> for a login dialog notice,
    /// <c>disconnect-bit</c>, <c>jail</c> for a Feature Limitation, and <c>load:...=&lt;code&gt;</c> for
    /// an error PlayOnline answered with.
    /// </summary>
    public static string Blocked(string what, PolRegion region = PolRegion.UnitedStates, int? language = null)
    {
        // This is the text for a "disconnect-bit" block.
        const string Disconnected = "PlayOnline disconnected this account as soon as it logged in.";

        // LM-<n> is the login dialog notice for status 220 + n.
        if (what.StartsWith("LM-", StringComparison.Ordinal) && int.TryParse(what[3..], out int lm)
            && For(220 + lm, region) is { } notice)
        {
            // "LM-2" looks up 222 and shows "(LM-02)". "LM-33" reaches 253, which reads as 221 and
            // shows "(LM-01)". A number with no notice falls through the checks below and ends at
            // the generic text.
            return notice.Text + " (" + notice.Code + ")";
        }

        if (what == "disconnect-bit")
        {
            return Disconnected;
        }

        if (what == "jail")
        {
            // Europe with language 2 points at the en-GB page. Every other region except Japan
            // points at en-US.
            return "This PlayOnline account is restricted. See " + JailUrl(region, language) +
                   " for details.";
        }

        // A server that wasn't there or wouldn't give the account.
        if (Login.PolAccountNotices.ServerProblem(what) is { } wrong)
        {
            // Server trouble is decided before the code switch below, so those codes read as
            // ServerTroubleText and never show as a coded refusal.
            return wrong;
        }

        if (LoadCode(what) is { } load)
        {
            // Codes -5433 to -5430 all share the connection-lost balloon. An unlisted code shows
            // its number.
            return load switch
            {
                -5442 or -5443 => "Unauthorized connection to server detected.",
                >= -5433 and <= -5430 => ConnectionLost,
                -5434 => "Service for the specified PlayOnline ID has been suspended.",
                -5332 => "Your PlayOnline password has been changed. Please log in again with the new password.",
                -5333 => "Unable to log in to PlayOnline. Logins from this PlayOnline ID are restricted to a specific IP address.",
                _ => $"PlayOnline turned this account away (code {load}).",
            };
        }

        // This covers any other block, including a load: block whose code doesn't parse.
        return "PlayOnline turned this account away.";
    }

    /// <summary>The code of a <c>load:...=&lt;code&gt;</c> block, and null for any other block.</summary>
    private static int? LoadCode(string what)
    {
        // "load:x=-5434" gives -5434. With no '=', IndexOf gives -1, so the slice starts at 0, and
        // "load:..." fails to parse and gives null.
        if (!what.StartsWith("load:", StringComparison.Ordinal) ||
            !int.TryParse(what[(what.IndexOf('=') + 1)..], out var code))
        {
            return null;
        }

        return code;
    }

    /// <summary>
    /// What blame a block took on PlayOnline itself - a server that wasn't there or wouldn't give the
    /// account - and null for the rest.
    /// </summary>
    public static string? ServerProblem(string what)
    {
        // In the pattern, "and" binds tighter than "or", so this matches -5438 to -5435, plus
        // -5371 and -5370.
        return LoadCode(what) is { } code && code is >= -5438 and <= -5435 or -5371 or -5370 ? ServerTroubleText : null;
    }

    /// <summary>
    /// What a session says when PlayOnline drops it, for the reason it was dropped with.
    /// </summary>
    public static string SessionLost(int reason, PolRegion region = PolRegion.UnitedStates) =>
        reason switch
        {
            >= 0 => "Disconnected from PlayOnline.",
            -1039 => "Disconnected. The current PlayOnline ID was used to log in from another terminal.",
            -1038 or -1025 or -1024 => "Disconnected. Now offline.",
            _ => NetworkError(reason is int.MinValue ? int.MaxValue : -reason, region),
        };

    /// <summary>
    /// The "Network Connection Error" balloon, with the text behind its POL- number when there is one
    /// that needs no number filled in.
    /// </summary>
    public static string NetworkError(int code, PolRegion region = PolRegion.UnitedStates)
    {
        // The code pads to four digits, so 5 shows as POL-0005.
        var head = $"Network Connection Error\nPOL-{code:0000}";
        var text = PolErrors.Text(code, region);
        // Text holding %d is left out, since no number is filled into it. With no text, only the
        // head shows.
        return text is null || text.Contains("%d") ? head : head + "\n" + text;
    }

    /// <summary>
    /// Code is "LM-" and the status less 220, in two digits.
    /// </summary>
    public sealed record Notice(int Status, string Code, bool Blocks, string Text);

    /// <summary>
    /// LOGINDIALOG_BLOCK_MSG_ID_LIST in English. 222 carries a %s for the days the account can still
    /// transfer to regular billing.
    /// </summary>
    private static readonly Dictionary<int, Notice> Table = Enumerable.ToDictionary(new[]
    {
        N(221, true, "Unable to log in due to unexpected error."),
        N(222, false, "Because the free trial period has ended, all relevant Content IDs have been cancelled automatically. If you complete procedures to transfer your account to regular billing-based gameplay within %s days (including today), you will be able to continue playing with your current character data."),
        N(223, false, "Due to internet congestion, it will take longer than usual to complete registration for PlayOnline. Please wait for an e-mail confirming its completion."),
        N(224, false, "Your account will be closed at the end of this month due to missing payment information. Please log in from a Japanese copy of the PlayOnline Viewer for further details."),
        N(225, false, "Your current payment method cannot be used at this time. Please log in from a Japanese Viewer which you originally registered with for further details."),
        N(226, true, "Your account has been temporarily closed due to problems with your payment information or with your past payment. Please login from a Japanese Viewer which you originally registered with for further details."),
        N(227, true, "Unable to log in due to an unexpected error."),
        N(228, true, "PlayOnline/FINAL FANTASY XI has been cancelled. Reactivate the PlayOnline/FINAL FANTASY XI service account to access services again."),
        N(229, true, "Your account has been temporarily closed due to problems with your payment information or with your past payment. Please log in from a Japanese copy of the PlayOnline Viewer for further details."),
        N(230, true, "Your account has been temporarily closed due to a problem with one of the member information verification procedures. Please log in from a Japanese copy of the PlayOnline Viewer for further details."),
        N(231, true, "This account has been suspended due to violation of the PlayOnline or FINAL FANTASY XI agreements. Please refer to the \"Account Penalties\" page under \"Online Manners\" in the \"Rules & Policies\" section of the official website for details on account penalties."),
        N(232, false, "There are problems with your payment information or your past payments. Please login from a Japanese Viewer which you originally registered with for further details."),
        N(233, true, "Your account has been temporarily closed due to problems with the member information verification procedure. Please login from a Japanese Viewer which you originally registered with for further details."),
        N(234, false, "Your Webmoney prepaid period is expiring for one or more services. Please log in from a Japanese copy of the PlayOnline Viewer and resolve this issue by the end of the month."),
        N(235, true, "The Beta test period has ended. The PlayOnline ID you used during the Beta test is no longer valid. To continue using PlayOnline, please re-register for membership and obtain a new PlayOnline ID."),
        N(236, false, "This month's fees have been billed."),
        N(237, true, "This account has been banned due to a violation of a service agreement, and can no longer be used. Refer to the \"Account Penalties\" page under \"Online Manners\" in the \"Rules and Policies\" section of the official website for details."),
        N(238, false, "The credit card you have registered expires this month. To continue using PlayOnline, please re-register a valid card by going to \"Update Payment Information\" in the \"Membership\" section of \"Service & Support.\""),
        N(239, true, "Unable to reactivate your PlayOnline account per your request. Please contact the Square Enix Support Center for further details if you have any questions."),
        N(240, true, "Your account is closed due to an expired card and unpaid fees. You can reactivate your account by paying these fees with a valid card."),
        N(241, true, "Your account has been closed due to unpaid fees resulting from declined authorization on your credit card. You can reactivate your account by paying these fees with a valid card."),
        N(242, true, "Your account is closed due to receiving a chargeback on past fees. You need to pay these fees before you are allowed to reactivate your account."),
        N(243, true, "Your account is closed due to receiving a chargeback on a payment for a previous charge. Please proceed and pay the outstanding amount."),
        N(244, true, "A Square Enix account is required to use PlayOnline services. Please obtain a Square Enix account before continuing."),
        N(245, true, "To use PlayOnline services, you will need to log in to the Square Enix Account Management System and reactivate them."),
        N(246, true, "A Square Enix account is required to reactivate PlayOnline services. Please obtain a Square Enix account before continuing."),
        N(247, true, "Due to an unresolved issue with service fees, PlayOnline services have been suspended. To use these services again, please pay the overdue service fees before continuing."),
        N(248, true, "Due to an unresolved issue with service fees, PlayOnline services have been suspended. To use these services again, please pay the overdue service fees."),
        N(249, false, "There are Content IDs with billing periods that will soon end. If you do not perform a Content ID contract extension by the end of the month (or by the date that the period ends), the associated Content IDs will be automatically cancelled and made unusable the following day. If you would like to continue to use PlayOnline services, please obtain a Square Enix account and perform the necessary procedures."),
        N(250, false, "The credit card registered for your payment method will expire at the end of the month. If the credit card's registered details (the expiration date, or a new card) are not updated, the associated Content IDs will be automatically cancelled and made unusable. If you would like to continue to use PlayOnline services, please obtain a Square Enix account and perform the necessary procedures."),
        N(251, true, "Due to either an unresolved issue with service fees or a violation of the PlayOnline or FINAL FANTASY XI agreements, PlayOnline services have been suspended. Please contact the Square Enix Support Center for details."),
        N(252, false, "The credit card registered for your payment method will expire at the end of the month. Please update the credit card information before it expires. You can do so from \"Register/Update Payment Method\" within the Square Enix Account Management System."),
    }, n => n.Status);

    /// <summary>
    /// The notices whose European wording differs from the table above.
    /// </summary>
    private static readonly Dictionary<int, Notice> Europe = Enumerable.ToDictionary(new[]
    {
        N(221, true, "Your account is closed due to unpaid fees."),
        N(234, false, "There are Content IDs with contract periods ending in the near future. If you do not perform a Content ID contract extension by the last day of the month (or, in the case of free trial periods, the day that the period ends), you will be unable to use the Content ID from the day after the period has ended."),
        N(237, true, "This account has been banned due to a violation of the PlayOnline or FINAL FANTASY XI agreements. Please contact the Square Enix Support Centre for any questions regarding this notice. You may also refer to the \"Account Penalties\" page under \"Online Manners\" in the \"Rules and Policies\" section of the official website for details on account penalties."),
        N(239, true, "Unable to reactivate your PlayOnline account per your request. Please contact the Square Enix Support Centre for further details if you have any questions."),
        N(251, true, "Due to either an unresolved issue with service fees or a violation of the PlayOnline or FINAL FANTASY XI agreements, PlayOnline services have been suspended. Please contact the Square Enix Support Centre for details."),
    }, n => n.Status);
}
