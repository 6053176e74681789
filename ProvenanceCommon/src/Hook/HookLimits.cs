namespace Provenance.Common.Hook;

/// <summary>How long to wait on the hook, one number per consumer.</summary>
public static class HookLimits
{
    /// <summary>One thing asked of PlayOnline: a friend-list refresh, a search, a status change.</summary>
    public static readonly TimeSpan PolcoreJob = TimeSpan.FromSeconds(100);

    /// <summary>How long a wait gets to take its turn.</summary>
    public static readonly TimeSpan HookSlotWait = TimeSpan.FromSeconds(120);

    /// <summary>A rename: another turn out, then ours in.</summary>
    public static readonly TimeSpan HookRename = 2d * HookSlotWait;

    /// <summary>One line typed into chat and its answer.</summary>
    public static readonly TimeSpan HookChatAnswer = TimeSpan.FromSeconds(360);

    /// <summary>One line in a group chat.</summary>
    public static readonly TimeSpan HookGroupChat = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan ProfileServerGap = TimeSpan.FromSeconds(3);

    /// <summary>Asked after an edit of a friend's own profile text.</summary>
    public static readonly TimeSpan FriendEdit = HookLimits.PolcoreJob + TimeSpan.FromSeconds(10);
    
    /// <summary>Asked after a status change was refused: the answer is already there, so it is bounded far below a job's wait.</summary>
    public static readonly TimeSpan StatusRefused = TimeSpan.FromSeconds(5);

    /// <summary>Changing a friend's status.</summary>
    public static readonly TimeSpan Status = HookLimits.PolcoreJob + TimeSpan.FromSeconds(10);

    /// <summary>A picture search.</summary>
    public static readonly TimeSpan Picture = 2d * HookLimits.PolcoreJob + TimeSpan.FromSeconds(50);

    /// <summary>An answer to a direct question.</summary>
    public static readonly TimeSpan Answer = 2d * HookLimits.PolcoreJob + TimeSpan.FromSeconds(50);

    /// <summary>A community search by player name.</summary>
    public static readonly TimeSpan Search = 2d * HookLimits.PolcoreJob + TimeSpan.FromSeconds(50);

    /// <summary>Sending a friend request to a player by name.</summary>
    public static readonly TimeSpan FriendRequest = 2d * HookLimits.PolcoreJob + TimeSpan.FromSeconds(50);

    /// <summary>Asked to change someone's character information.</summary>
    public static readonly TimeSpan Profile = HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);

    /// <summary>A FFXI character's profile view by content id or name.</summary>
    public static readonly TimeSpan FfxiProfile = HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);

    /// <summary>A group view.</summary>
    public static readonly TimeSpan Group = HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);

    /// <summary>The local player's own profile: a turn to take, then the job.</summary>
    public static readonly TimeSpan MyProfile = HookLimits.HookSlotWait + HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);

    /// <summary>Asked after a name change: the rename's own limit plus a little more.</summary>
    public static readonly TimeSpan MyProfileRename = HookLimits.HookRename + TimeSpan.FromSeconds(20);

    /// <summary>The first outcome of a handle request.</summary>
    public static readonly TimeSpan HandleUntaken = HookLimits.PolcoreJob + TimeSpan.FromSeconds(10);

    /// <summary>The later stages of a handle request.</summary>
    public static readonly TimeSpan HandleWorking = HookLimits.PolcoreJob + TimeSpan.FromSeconds(50);

    /// <summary>A character lookup by name.</summary>
    public static readonly TimeSpan CharacterLookup = HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);

    /// <summary>One chat line after the line that typed it.</summary>
    public static readonly TimeSpan ChatLine = HookLimits.HookChatAnswer + TimeSpan.FromSeconds(5);

    public static readonly TimeSpan ChatMaster = HookLimits.HookChatAnswer + TimeSpan.FromSeconds(10);

    public static readonly TimeSpan GroupChatLine = HookLimits.HookGroupChat + TimeSpan.FromSeconds(5);

    /// <summary>Joining a group chat room.</summary>
    public static readonly TimeSpan GroupChatJoin = HookLimits.HookGroupChat + TimeSpan.FromSeconds(5);

    /// <summary>How long one command keeps waiting before giving up.</summary>
    public static readonly TimeSpan MailInFlight = TimeSpan.FromMinutes(3);

    public static readonly TimeSpan GoFull = 3d * HookLimits.PolcoreJob + TimeSpan.FromSeconds(30);
}
