/*
 * Holds the fixed messages that explain why a feature is unavailable while FINAL FANTASY XI is
 * running. There is one for each feature: chat rooms, group chats, profiles, profile editing,
 * messages, online status and the friend list.
 */
namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>Why a feature is unavailable while the game is running.</summary>
public static class GameOffText
{
    /// <summary>
    /// Because these are const, their text is copied into each caller when it is compiled.
    /// </summary>
    public const string ChatRooms = "You cannot access chat rooms whilst FINAL FANTASY XI is running.";
    public const string GroupChats = "You cannot access group chats whilst FINAL FANTASY XI is running.";
    public const string Profiles = "You cannot view others' profiles whilst FINAL FANTASY XI is running.";
    public const string EditProfile = "You cannot edit your profile whilst FINAL FANTASY XI is running.";
    public const string Messages = "You cannot send messages from Provenance whilst FINAL FANTASY XI is running.";
    public const string Status = "You cannot change your online status from Provenance whilst FINAL FANTASY XI is running.";
    public const string FriendList = "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.";
}
