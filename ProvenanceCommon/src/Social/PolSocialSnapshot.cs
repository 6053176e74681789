namespace Provenance.Common.Social;

using Provenance.Common.Hook;

/// <summary>Mailboxes, sends, profiles, the picture the game shows, and the account's
/// handles: the rest of what PlayOnline has about you, refreshed on its own clock.</summary>
public sealed record PolSocialSnapshot(PolStatus MyStatus, string MyHandle, int MyProfilePictureId,
    IReadOnlyList<PolFriend> Friends, IReadOnlyList<PolMessage> Messages,
    string FfxiService = "active", int Notice = 0, string Presence = "")
{
    /// <summary>
    /// Appear-offline, no handle, picture id -1, no friends or messages, and every other property at
    /// its default.
    /// </summary>
    public static readonly PolSocialSnapshot Empty = new(PolStatus.AppearOffline, "", -1,
        [], [], Notice: 0);

    /// <summary>The mail's own send job.</summary>
    public HookJob SendJob { get; init; } = HookJob.None;
    public bool FriendsLoaded { get; init; } = true;
    public string Sampler { get; init; } = "";
    public GameWrites? GameWrites { get; set; }
    public int Beat { get; set; } = 0;
    public bool GameFriends { get; set; }
    public bool Lean { get; set; }
    public string Mail { get; set; } = "";
    public bool StatusBusy { get; set; } = false;
    public int NoticeDays { get; set; } = 0;
    public bool BadPassword { get; set; } = false;

    /// <summary>
    /// Kept in send order: SendStateFor reads the last match here, and AllSends puts the mail's own
    /// result after these.
    /// </summary>
    public IReadOnlyList<PolSendResult> SendResults { get; set; } = [];

    /// <summary>Every send this process made, in the order it went out: the sweep's results,
    /// then the mail's own result. The one list the send panel reads.</summary>
    public IEnumerable<PolSendResult> AllSends =>
        SendResults.Append(new PolSendResult(SendJob.Token, SendJob.State, 0, 0, -1));

    public IReadOnlyList<PolQueuedSend> SendQueue { get; set; } = [];

    /// <summary>What came back, both hows and both kinds.</summary>
    public IReadOnlyList<PolReturnedSend> Returned { get; set; } = [];

    /// <summary>What we put into the game's own message list, for the audit to check
    /// against the envelopes it recorded as ours.</summary>
    public IReadOnlyList<PolSentLine> GameSent { get; set; } = [];
    public IReadOnlyList<int> AnsweredInGame { get; set; } = [];

    /// <summary>The state of the send with the given token: the mail's own job first,
    /// then the latest matching sweep result; null when unknown.</summary>
    public string? SendStateFor(string token)
    {
        // A null or empty token returns null without looking at any job or result.
        if (string.IsNullOrEmpty(token))
            return null;
        // The mail's own job is checked first, so it wins over any sweep result that carries the
        // same token.
        if (SendJob.Token == token)
            return SendJob.State;
        // LastOrDefault makes the latest result win when one token appears more than once; with no
        // match the ?. access yields null.
        return SendResults.LastOrDefault(r => r.Token == token)?.State;
    }

    /// <summary>
    /// ProfileServerBusy does not look at this job.
    /// </summary>
    public HookJob EditJob { get; set; } = HookJob.None;

    /// <summary>An invite's own field, which edits the same string the status line does.</summary>
    public string MyComment { get; set; } = "";
    public string MyKey { get; set; } = "";

    public IReadOnlyList<PolBlocked> Blocked { get; set; } = [];
    /// <summary>
    /// Only "saving" marks the profile server busy.
    /// </summary>
    public HookJob PictureJob { get; set; } = HookJob.None;
    /// <summary>
    /// Only "searching" marks the profile server busy.
    /// </summary>
    public HookJob SearchJob { get; set; } = HookJob.None;
    public SearchResult Search { get; set; } = SearchResult.None;

    public HookJob ProfileJob { get; set; } = HookJob.None;

    /// <summary>Another user's read-only profile.</summary>
    public PolProfile? Profile { get; set; }

    /// <summary>The groups mailbox's own list.</summary>
    public IReadOnlyList<PolGroup> GroupList { get; set; } = [];
    /// <summary>
    /// ProfileServerBusy does not look at this job.
    /// </summary>
    public HookJob GroupJob { get; set; } = HookJob.None;
    /// <summary>
    /// ProfileServerBusy counts both "loading" and "saving" here.
    /// </summary>
    public HookJob MeJob { get; set; } = HookJob.None;

    public HookJob CharacterJob { get; set; } = HookJob.None;
    public PolCharacterLookup? Character { get; set; }

    public HookJob FfxiProfileJob { get; set; } = HookJob.None;
    public PolFfxiProfile? FfxiProfile { get; set; }

    /// <summary>Whether the profile server is inside anything of ours right now: a search,
    /// a profile, character or game-profile load, a load or save of our own profile, a
    /// picture save, a chat zone or room search, or a handle switch.</summary>
    public bool ProfileServerBusy =>
        SearchJob.State == "searching"
        || ProfileJob.State == "loading"
        || MeJob.State is "loading" or "saving"
        || CharacterJob.State == "loading"
        || FfxiProfileJob.State is "loading"
        || PictureJob.State is "saving"
        || Chat is { ZonesJob.State: "searching" } or { RoomsJob.State: "searching" }
        // The handles picker's own check: a switch goes through the profile server.
        || (HandleJob.State == "working" && HandleOp == "switch");

    public PolStoredLines? Stored { get; init; }

    /// <summary>The account's handles.</summary>
    public IReadOnlyList<PolHandle> Handles { get; set; } = [];

    /// <summary>The related handles that could not be fetched live, kept by name so the
    /// safe full list remains selectable before their content ids are seen again.</summary>
    public IReadOnlyList<PolContentId> ContentIds { get; set; } = [];

    /// <summary>The handles picker's own job.</summary>
    public HookJob HandleJob { get; set; } = HookJob.None;

    /// <summary>What the handle job is doing, such as "switch".</summary>
    public string HandleOp { get; set; } = "";
    /// <summary>
    /// ProfileServerBusy does not read this flag; only HandleJob and HandleOp count.
    /// </summary>
    public bool HandleUnconfirmed { get; set; }

    /// <summary>
    /// When this is null, ProfileServerBusy counts no chat zone or room search.
    /// </summary>
    public ChatRoomsSnapshot? Chat { get; set; }

    public GroupChatSnapshot? GroupChat { get; set; }
}
