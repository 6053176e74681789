using Provenance.Common.PolFormat;
using Serilog;
using System.Text.RegularExpressions;

namespace Provenance.Common.Login;

/// <summary>
/// Status is null when the file gives no text, and Text then falls back to CantPlay.
/// </summary>
public sealed record PlaySwitchState(bool PlayOn, bool PatchOn, string? Status)
{
    /// <summary>
    /// What AskAsync returns when the file can't be read, so a failed fetch never stops Play.
    /// </summary>
    public static readonly PlaySwitchState Open = new(true, true, null);
}

/// <summary>
/// Whether Play is switched on for FINAL FANTASY XI.
///
/// Square Enix switches Play on and off for a game from outside, through a file of <c>define</c>s on an
/// ordinary web server – <c>http://wh000.pol.com:51304/pcd/sftp/ja-JP/ff11/sfst02.pml</c> behind POLComm's
/// Play button. A button greyed in that file comes back without an update.
///
/// An answer is used for a minute, and "playbutton_enable" being 0 is what turns Play off. "patch_enable"
/// isn't the account's – only whether THIS client is offered the patch.
/// </summary>
public static partial class PlaySwitch
{
    /// <summary>What sits in <c>playbutton_text</c> when the switch is off, and what POLComm falls back to.</summary>
    public const string CantPlay = "You cannot play FINAL FANTASY XI. Check the current news for information.";

    public const string Host = "wh000.pol.com";

    /// <summary>
    /// Japan reads the ja-JP file. Every other region, Europe included, reads en-US.
    /// </summary>
    public static Uri
        Address(PolRegion region) =>
        new($"http://{Host}:51304/pcd/sftp/{(region is PolRegion.Japan ? "ja-JP" : "en-US")}/ff11/sfst02.pml");

    /// <summary>The dialog's text when Play comes up while it's switched off.</summary>
    public static string Text(PlaySwitchState state) => state.Status ?? CantPlay;

    /// <summary>
    /// Why this state stops Play. The text is POLComm's own answer, so it reads the way PlayOnline's dialog
    /// does. Null when Play is switched on.
    /// </summary>
    public static AccountFailure? Failure(PlaySwitchState state) =>
        state.PlayOn ? null : new AccountFailure(AccountFailureKind.CantPlay, Text(state));

    /// <summary>
    /// Reads a <c>define</c> file into a map. These files use <c>^nn</c> and <c>&amp;name=value;</c> codes
    /// in their text, which don't belong in anything shown to the player.
    /// </summary>
    public static PlaySwitchState
        Read(string pml)
    {
        // A name defined twice makes ToDictionary throw, since names are compared ordinally and
        // must be unique.
        var defines = Define()
            .Matches(pml)
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.Ordinal);

        // A missing status reads as empty and ends up null. Codes are stripped before trimming, so
        // "^01 Down&c=1; " becomes "Down".
        string? status = TextCode().Replace(defines.GetValueOrDefault("status", ""), "").Trim();
        // Only an explicit "0" switches either flag off. An absent define leaves it on.
        return new(defines.GetValueOrDefault("playbutton_enable") != "0",
            defines.GetValueOrDefault("patch_enable") != "0",
            status is "" or "0" ? null : status);
    }

    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The last good answer per address, so each region is kept apart. Said shares the lock on
    /// Kept.
    /// </summary>
    private static readonly Dictionary<Uri, (DateTime At, PlaySwitchState State)> Kept = new();

    private static readonly Dictionary<Uri, string> Said = new();

    /// <summary>
    /// With redirects off, a 3xx answer fails EnsureSuccessStatusCode and counts as no answer.
    /// </summary>
    private static readonly HttpClient Http =
        new(new SocketsHttpHandler { AllowAutoRedirect = false });

    /// <summary>Fetch. Seam for tests.</summary>
    internal static Func<Uri, CancellationToken, Task<string>>
        Fetch { get; set; } = FromSe;

    /// <summary>The clock. Seam for tests.</summary>
    internal static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>How long to wait for an answer. Seam for tests.</summary>
    internal static TimeSpan Limit { get; set; } = TimeSpan.FromSeconds(10);

    public static async Task<PlaySwitchState>
        AskAsync(PolRegion region, CancellationToken ct, bool fresh = false)
    {
        Uri address = Address(region);
        lock (Kept)
        {
            // fresh skips this read, but its answer is still kept below. An answer 60 seconds old
            // or older is asked for again.
            if (!fresh && Kept.TryGetValue(address, out var known) && Now() - known.At < Keep)
            {
                return known.State;
            }
        }

        // Only the limit's own timeout is caught below. The filter checks ct, not limit, so the
        // caller's cancellation is rethrown.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Limit);
        PlaySwitchState state;
        try
        {
            state = Read(await Fetch(address, limit.Token).ConfigureAwait(false));
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or OperationCanceledException or IOException)
        {
            // The state of Play is only known once the file can be read, so a failure lets Play go ahead.
            // A failure is never kept: the next connection asks again.
            if (Changed(address, "no answer"))
            {
                Log.Information("Couldn't ask PlayOnline whether Play is switched on ({Why:l}), so Play goes ahead", e.Message);
            }

            return PlaySwitchState.Open;
        }

        // The fetch runs outside the lock, so callers arriving together may each fetch, and the
        // last one to finish is kept.
        lock (Kept)
        {
            Kept[address] = (Now(), state);
        }

        // A failure is recorded as "no answer", so the first good answer after a failure is logged
        // even when its flags match the earlier answer.
        if (!Changed(address, $"{state.PlayOn} {state.PatchOn}"))
        {
            return state;
        }

        if (state.PlayOn)
        {
            Log.Debug("PlayOnline has Play switched on for FINAL FANTASY XI");
        }
        else
        {
            Log.Information("PlayOnline has Play switched off for FINAL FANTASY XI, patching {Patch:l}",
                state.PatchOn ? "on" : "off");
        }

        return state;
    }

    /// <summary>
    /// Only a change gets logged, so a login for every minute of the switch being off is one line and not
    /// sixty.
    /// </summary>
    private static bool Changed(Uri address, string answer)
    {
        lock (Kept)
        {
            if (Said.GetValueOrDefault(address) == answer)
            {
                return false;
            }

            Said[address] = answer;
            return true;
        }
    }

    /// <summary>Tests only.</summary>
    internal static void Forget()
    {
        lock (Kept)
        {
            Kept.Clear();
            Said.Clear();
        }
    }

    private static async Task<string> FromSe(Uri address, CancellationToken ct)
    {
        using var ask = new HttpRequestMessage(HttpMethod.Get, address);
        // Setting the header this way sends the host without the :51304 port.
        ask.Headers.Host = address.Host;

        // The PlayOnline viewer's own User-Agent, Accept and Accept-Language.
        ask.Headers.TryAddWithoutValidation("User-Agent", "PlayOnline-PML-Viewer/1.00 [en] (Windows XP)");
        ask.Headers.TryAddWithoutValidation("Accept",
            "text/x-playonline-pml, image/x-playonline-ang, image/png, image/jpeg, */*");
        // For /pcd/sftp/ja-JP/ff11/sfst02.pml, Segments[3] is "ja-JP/", which is sent as "ja-JP".
        ask.Headers.TryAddWithoutValidation("Accept-Language", address.Segments[3].TrimEnd('/'));

        using var answer = await Http.SendAsync(ask, ct).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        return await answer.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The name must follow a "$", which isn't captured. A value can't hold a double quote.
    /// </summary>
    [GeneratedRegex("<define\\s+name=\"\\$(\\w+)\"\\s+value=\"([^\"]*)\"\\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex
        Define();

    /// <summary>
    /// This is case-sensitive, so only lowercase &amp;name=value; codes are stripped. A caret takes
    /// just two digits: "^123" leaves "3".
    /// </summary>
    [GeneratedRegex(@"\^\d\d|&[a-z]+=[^;]*;")]
    private static partial Regex
        TextCode();
}
