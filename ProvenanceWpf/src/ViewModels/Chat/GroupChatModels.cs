/*
 * Immutable records that wrap chat zones, group members and chat lines, each deriving the text a
 * view shows for it.
 */
using Provenance.Common.Social;

namespace Provenance.Wpf.ViewModels.Chat;

public sealed record ChatZoneItem(ChatZone Zone)
{
    public string Name => Zone.Name;
    public string Group => Zone.Group;
    public string Counts => $"Rooms: {Zone.Rooms}   Users: {Zone.People}";
}

public sealed record GroupChatMemberItem(string Name, bool Me, string Note);

public sealed record GroupChatLineItem(
    string Id,
    string Name,
    string Text,
    bool Me,
    DateTimeOffset When)
{
    public string Display => Name + ": " + Text;
    /// <summary>
    /// HH gives a 24-hour clock, so 2:05 PM shows as 14:05.
    /// </summary>
    public string TimeText => When.ToString("HH:mm");
}
