/*
 * Turns a friend-list section value into its uppercase heading text through an extension method on
 * the section type.
 */
namespace Provenance.Wpf.ViewModels.Social;

public static class FriendSections
{
    /// <summary>
    /// Any value not listed, including an integer cast to the enum that names no member, falls back
    /// to "OTHERS".
    /// </summary>
    public static string Title(this FriendSection section) =>
        section switch
        {
            FriendSection.Unread => "UNREAD",
            FriendSection.FriendRequests => "FRIEND REQUESTS",
            FriendSection.GroupInvitations => "GROUP INVITATIONS",
            FriendSection.Online => "ONLINE",
            FriendSection.Offline => "OFFLINE",
            FriendSection.RequestsSent => "REQUESTS SENT",
            _ => "OTHERS",
        };
}
