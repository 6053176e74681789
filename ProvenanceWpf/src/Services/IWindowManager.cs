/*
 * Declares the window operations that view models call. These open the friends, groups, chat room,
 * group chat, profile, install, settings, repair and accounts windows, pop conversations out and
 * back, close windows singly or in groups, pick a profile picture and show a busy text.
 * SecondWindow lists the windows that CloseIfShown can name, and TrayState lists four tray icon
 * states.
 */
using System.Windows.Media;
using Provenance.Common.Game;
using Provenance.Common.Game.Windower;
using Provenance.Common.PolFormat;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Install;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Settings;
using Provenance.Wpf.ViewModels.Social;

namespace Provenance.Wpf.Services;

/// <summary>
/// A secondary window, for <see cref="IWindowManager.CloseIfShown"/>.
/// </summary>
public enum SecondWindow
{
    Friends,
    Groups,
    ChatRooms,
    ProfileEditor,
}

/// <summary>
/// Which icon the tray should be showing.
/// </summary>
internal enum TrayState
{
    LoggedOut,
    LoggedIn,
    GameOpen,
    GameOpenWithFriends,
}

/// <summary>
/// Opens and closes the app's windows, behind an interface.
/// </summary>
public interface IWindowManager
{
    /// <summary>Whether a profile editor window is on screen.</summary>
    bool ProfileEditorOpen { get; }

    void ShowFriends(SocialViewModel social);

    void ShowGroups(SocialViewModel social);

    void ShowPopOut(SocialViewModel social, PoppedConversation conversation);

    void ClosePopOut(PoppedConversation conversation);

    /// <summary>
    /// Callbacks passed to the window: saving a password from two strings, dropping it, looking up
    /// an emote image by int, which may be null, and noticing the window has closed.
    /// </summary>
    void ShowChatRooms(SocialViewModel social, Func<string, string, bool> savePassword, Action dropPassword,
        Func<int, ImageSource?> emote, Action closed);

    void ShowGroupChat(GroupChatViewModel groupChat);

    void ShowProfile(SocialViewModel social, FriendItem friend);

    void EditProfile(SocialViewModel social);

    /// <summary>
    /// Returns a bool for the SecondWindow it is given.
    /// </summary>
    bool CloseIfShown(SecondWindow which);

    void AddFriend(SocialViewModel social, string? handleName = null, string? handleKey = null);

    /// <summary>
    /// Returns a bool for an action name, and leaveSaving defaults to false.
    /// </summary>
    bool ConfirmDropProfileEditor(string action, bool leaveSaving = false);

    void CloseProfileEditor();

    /// <summary>
    /// keepFriends defaults to false.
    /// </summary>
    void CloseSessionWindows(bool keepFriends = false);

    void CloseFriendsWindows();

    void ShowInstall(InstallViewModel vm);

    void ShowSettings(SettingsViewModel vm, SettingsTab tab);

    void ShowRepair(RepairViewModel vm);

    void ShowAccounts(AccountsViewModel accounts);

    /// <summary>
    /// Takes the current picture as an int and returns an int?.
    /// </summary>
    int? PickProfilePicture(ProfilePictureCatalog.Catalog catalog, AvatarService avatars, int current);

    void ShowLeanStart(MainViewModel main);

    void CloseLeanStart();

    /// <summary>
    /// Takes a nullable text.
    /// </summary>
    void SetBusy(string? text);
}
