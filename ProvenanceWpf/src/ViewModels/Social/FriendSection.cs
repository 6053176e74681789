/*
 * Names the eight sections that a friend list can be grouped into.
 */
namespace Provenance.Wpf.ViewModels.Social;

public enum FriendSection
{
    Unread,
    FriendRequests,
    GroupInvitations,
    Online,
    Offline,
    RequestsSent,
    Others,
    Favorites,
}
