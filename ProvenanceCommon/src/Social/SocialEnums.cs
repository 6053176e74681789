namespace Provenance.Common.Social;

/// <summary>
/// An online status on PlayOnline. The hook writes it as a word (<see cref="PolStatusText.Parse"/>),
/// and a request carries it as PlayOnline's number (<see cref="PolStatusText.Code"/>).
/// </summary>
public enum PolStatus
{
    Online,
    Away,
    Busy,
    AppearOffline,
}

/// <summary>
/// A group member's status, as the hook writes its number. Offline is 0, so a member with no
/// status reads as offline.
/// </summary>
public enum MemberStatus
{
    Offline,
    Online,
    Away,
    Busy,
}

/// <summary>
/// A member's place in a friend group, as the hook writes its number and a "class" request sends
/// it. Ordered: Invited &lt; Member &lt; SubMaster &lt; GroupMaster; Removed takes a member out.
/// </summary>
public enum GroupRole
{
    Removed,
    Invited,
    Member,
    SubMaster,
    GroupMaster,
}

/// <summary>
/// Who may see a profile, as PlayOnline numbers it. Ordered Private &lt; Friends &lt; Public; None
/// is no level, which a save sends to leave the level as it is.
/// </summary>
public enum PrivacyLevel
{
    None,
    Private,
    Friends,
    Public,
}

/// <summary>
/// Whether one profile field can be read, as the hook writes its number. A state the file leaves
/// out reads as Shown where the reader says so.
/// </summary>
public enum ProfileFieldState
{
    NotSet,
    Shown,
    Private,
    UnderTen,
}

/// <summary>What a friend search looks for; <see cref="FriendSearch.Wire"/> names it in a request.</summary>
public enum FriendSearchKind
{
    Handle,
    Hid,
    Character,
}

/// <summary>An answer to a friend request.</summary>
public enum RequestAnswer
{
    Accept,
    Decline,
    Ignore,
}

/// <summary>A change to one friend row.</summary>
public enum FriendEdit
{
    Rename,
    Delete,
    Ignore,
    Unignore,
}

/// <summary>What one piece of <see cref="ChatNews"/> tells of.</summary>
public enum ChatNewsKind
{
    Message,
    Notice,
    FriendRequest,
    GroupInvite,
}

/// <summary>What a content id is for, as the hook writes its number; 0 is a record that says nothing.</summary>
public enum ContentIdType
{
    None,
    Ffxi,
}

/// <summary>A change to the account's handles.</summary>
public enum HandleChange
{
    Switch,
    Create,
    Delete,
    Reorder,
    Link,
}

/// <summary>Whether a friend's character is in a party, and whether they lead it.</summary>
public enum PartyState
{
    None,
    Member,
    Leader,
}

/// <summary>What <see cref="PreLaunchLink"/> decided: start the game, stop, or show the handle list.</summary>
public enum PreLaunchResult
{
    Play,
    Stop,
    ShowList,
}
