using System.Windows;
using System.Windows.Media;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Views;
using Provenance.Wpf.Views.Chat;
using Provenance.Wpf.Views.Install;
using Provenance.Wpf.Views.Main;
using Provenance.Wpf.Views.Settings;
using Provenance.Wpf.Views.Social;

namespace Provenance.Wpf.Services;

/// <summary>
/// Owns the windows by kind rather than by which one the controller
/// asked for: showing one that is already open brings it forward; asking
/// for a kind to close closes whichever window of it is shown, and
/// reports whether there was one.
/// </summary>
public sealed class WindowManager : IWindowManager
{
    private readonly ISettingsService _settings;
    private readonly IDialogs _dialogs;
    // The Friends window is the host; pop-outs open beside it, and the
    // gap keeps them clear of its resize handles.
    private const double Gap = 8d;
    internal const string PopOutKey = "pop-out";

    public WindowManager(ISettingsService settings, IDialogs dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;
    }

    /// <summary>
    /// The virtual screen's horizontal edges, read when a pop-out has no
    /// last place to reopen at; settable so a test can supply a screen of
    /// its own.
    /// </summary>
    internal static Func<(double left, double right)> ScreenEdges { get; set; } = () =>
        (SystemParameters.VirtualScreenLeft,
         SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth);

    static WindowManager() =>
        BusyCover.Install(Covered);

    /// <summary>The windows a busy cover is drawn over.</summary>
    internal static bool Covered(Window w) =>
        w is MainWindow or SocialWindow or PopOutWindow or GroupsWindow or ChatRoomsWindow or GroupChatWindow
            or SettingsWindow or EditProfileWindow or ProfileWindow;

    public void SetBusy(string? text) => BusyCover.Set(text);

    /// <summary>The window of that type the app already has, if any.</summary>
    private static T? Find<T>() where T : Window =>
        Application.Current?.Windows.OfType<T>().FirstOrDefault();

    /// <summary>Puts a hidden or minimised window back — before focus takes.</summary>
    internal static void BringBack(Window w, bool activate = true)
    {
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        if (activate) w.Activate();
    }

    private static SocialWindow? FriendsWindow() =>
        Application.Current?.Windows.OfType<SocialWindow>().FirstOrDefault();

    private static PopOutWindow? PopOutFor(Provenance.Wpf.ViewModels.Social.PoppedConversation c) =>
        Application.Current?.Windows.OfType<PopOutWindow>().FirstOrDefault(w => w.Conversation == c);

    public bool ProfileEditorOpen => Find<EditProfileWindow>() is not null;

    // Friends is its own window with its own taskbar entry, so a
    // conversation is one Alt+Tab away. Opening it again brings the one
    // that is there forward instead of stacking a second list.

    public void ShowFriends(Provenance.Wpf.ViewModels.Social.SocialViewModel social)
    {
        var open = FriendsWindow();
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        var w = new SocialWindow();
        // A remembered pane width is handed over before the window is shown,
        // and every resize of the pane is saved.
        if (_settings.Current.MessagesPaneWidth > 0) w.SavedPaneWidth = _settings.Current.MessagesPaneWidth;
        w.PaneWidthChanged += width => _settings.SaveChange(s => s.MessagesPaneWidth = width);
        // First time, centre it; after that it opens where it was left.
        if (!WindowPlaces.Restore(_settings, w, "friends"))
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.DataContext = social;
        WindowPlaces.Track(_settings, w, "friends", w.ListBounds);
        w.Show();
    }

    /// <summary>One conversation, its own window; Alt+Tab between them is just Windows.</summary>
    public void ShowPopOut(Provenance.Wpf.ViewModels.Social.SocialViewModel social,
        Provenance.Wpf.ViewModels.Social.PoppedConversation conversation)
    {
        var open = PopOutFor(conversation);
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        var w = new PopOutWindow(conversation) { DataContext = conversation.Messages };
        // Last time's place before a fresh one beside the hub.
        if (!PlaceAtLastPopOut(w))
        {
            var hub = FriendsWindow();
            if (hub is not null && hub.IsVisible)
            {
                var edges = ScreenEdges();
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = LeftBeside(hub.Left, hub.ActualWidth, w.Width, edges.left, edges.right);
                w.Top = hub.Top;
            }
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Its place is remembered as it moves, so the next conversation
        // opens where this one was last left.
        WindowPlaces.Track(_settings, w, PopOutKey, live: true);
        PopOutOpening?.Invoke(w);
        w.Show();
    }

    /// <summary>Told of each pop-out just before it is shown.</summary>
    internal static Action<Window>? PopOutOpening { get; set; }

    private bool PlaceAtLastPopOut(PopOutWindow w)
    {
        if (!_settings.Current.WindowPlaces.TryGetValue(PopOutKey, out var place)) return false;
        var asked = new Spot(place.Left, place.Top, place.Width, place.Height);
        if (!PopOutPlacement.Usable(asked)) return false;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = asked.Left;
        w.Top = asked.Top;
        var wa = SocialWindow.WorkArea(w);
        var free = PopOutPlacement.Open(asked,
            Application.Current!.Windows.OfType<PopOutWindow>()
                .Where(o => o != w && o.IsVisible)
                // A minimised window's own place is the spot it is in, which is no spot at all.
                .Select(o => o.WindowState == WindowState.Normal ? (o.Left, o.Top) : (o.RestoreBounds.Left, o.RestoreBounds.Top)),
            new Spot(wa.Left, wa.Top, wa.Width, wa.Height),
            w.MinWidth, w.MinHeight);
        w.Left = free.Left; w.Top = free.Top; w.Width = free.Width; w.Height = free.Height;
        return true;
    }

    public void ClosePopOut(Provenance.Wpf.ViewModels.Social.PoppedConversation conversation) =>
        PopOutFor(conversation)?.Close();

    /// <summary>
    /// Left edge for a conversation window beside the hub.
    /// <para>First choice: the right of the hub. Failing that, the left
    /// of it, if the screen has it. Failing that, whichever of the
    /// screen's left edge and a place flush with its right edge covers
    /// less of the hub, the right on a tie: a window half-offscreen has
    /// no corners to grab.</para>
    /// </summary>
    internal static double LeftBeside(double friendsLeft, double friendsWidth, double width,
        double screenLeft, double screenRight)
    {
        double Covered(double at) => Math.Max(0,
            Math.Min(at + width, friendsLeft + friendsWidth) - Math.Max(at, friendsLeft));

        var right = friendsLeft + friendsWidth + Gap;
        if (right + width <= screenRight) return right;
        var left = friendsLeft - width - Gap;
        if (left >= screenLeft) return left;
        var flush = Math.Max(screenLeft, screenRight - width);
        return Covered(screenLeft) < Covered(flush) ? screenLeft : flush;
    }

    public void ShowGroups(Provenance.Wpf.ViewModels.Social.SocialViewModel social)
    {
        var open = Find<GroupsWindow>();
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        var w = new GroupsWindow { DataContext = social };
        WindowPlaces.Restore(_settings, w, "groups");
        WindowPlaces.Track(_settings, w, "groups");
        w.Show();
    }

    public void ShowChatRooms(Provenance.Wpf.ViewModels.Social.SocialViewModel social,
        Func<string, string, bool> savePassword, Action dropPassword,
        Func<int, ImageSource?> emote, Action closed)
    {
        var open = Find<ChatRoomsWindow>();
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        var w = new ChatRoomsWindow(social, _dialogs, savePassword, dropPassword, emote);
        // The caller hears of the window closing however it was closed,
        // so a toggle afterwards sees a closed window and reopens it.
        w.Closed += (_, _) => closed();
        WindowPlaces.Restore(_settings, w, "chat-rooms");
        WindowPlaces.Track(_settings, w, "chat-rooms");
        w.Show();
    }

    // An open one is brought back rather than a second opened beside it.
    public void ShowGroupChat(Provenance.Wpf.ViewModels.Chat.GroupChatViewModel groupChat)
    {
        if (Find<GroupChatWindow>() is not { } open)
        {
            open = new GroupChatWindow(groupChat);
            WindowPlaces.Restore(_settings, open, "group-chat");
            WindowPlaces.Track(_settings, open, "group-chat");
        }
        BringBack(open);
    }

    public void ShowProfile(Provenance.Wpf.ViewModels.Social.SocialViewModel social,
        Provenance.Wpf.ViewModels.Social.FriendItem friend)
    {
        var open = Find<ProfileWindow>();
        if (open is not null)
        {
            // The open card switches to the clicked friend and asks for its profile again.
            open.SetFriend(friend);
            social.Profile.Request(friend);
            BringBack(open);
            return;
        }

        var window = new ProfileWindow(social, _dialogs, friend) { Owner = WindowOwner.Find() };
        WindowPlaces.Restore(_settings, window, "profile");
        WindowPlaces.Track(_settings, window, "profile");
        window.Show();
    }

    public void EditProfile(Provenance.Wpf.ViewModels.Social.SocialViewModel social)
    {
        var open = Find<EditProfileWindow>();
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        var window = new EditProfileWindow(social, _dialogs);
        // Tracked from here, before the place is applied.
        WindowPlaces.Track(_settings, window, "edit-profile");
        var restored = WindowPlaces.Restore(_settings, window, "edit-profile");

        // Centred on where it is opened from rather than on the taskbar's
        // screen, and below the title bar: Friends can be dragged onto a
        // second display, and the card must not open away from the window
        // it was clicked from.
        if (!restored && WindowOwner.Active() is { } origin
            && origin.IsVisible && origin.WindowState == WindowState.Normal)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = origin.Left + (origin.ActualWidth - window.Width) / 2;
            window.Top = Math.Max(SystemParameters.VirtualScreenTop,
                origin.Top + (origin.ActualHeight - window.Height) / 2);
        }
        else if (!restored) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Its own window in the taskbar, like any other.
        window.Show();
    }

    public bool CloseIfShown(SecondWindow which)
    {
        var window = which switch
        {
            SecondWindow.Friends => (Window?)FriendsWindow(),
            SecondWindow.Groups => Find<GroupsWindow>(),
            SecondWindow.ChatRooms => Find<ChatRoomsWindow>(),
            _ => Find<EditProfileWindow>(),
        };
        if (window is null || !window.IsVisible || window.WindowState == WindowState.Minimized) return false;
        // A card with unsaved work is brought back before it closes.
        if (window is EditProfileWindow { Editor.HasUnsavedWork: true }) BringBack(window);
        window.Close();
        return true;
    }

    public void AddFriend(Provenance.Wpf.ViewModels.Social.SocialViewModel social,
        string? handleName = null, string? handleKey = null) =>
        new AddFriendDialog(social, handleName, handleKey).ShowDialogOver(WindowOwner.Find());

    public bool ConfirmDropProfileEditor(string action, bool leaveSaving = false)
    {
        var window = Find<EditProfileWindow>();
        if (window is null) return true;

        // A save still under way is left to finish when the caller asks for that.
        if (leaveSaving && window.Editor.Saving) return true;

        // The window owns dropping: every entrance asks here, so none of
        // them has to be remembered to.
        if (window.Editor.HasUnsavedWork)
        {
            BringBack(window);
            if (!window.Editor.ConfirmDrop(action)) return false;
        }
        window.CloseQuietly();
        return true;
    }

    /// <summary>
    /// Put away without asking — for an action that has itself just
    /// confirmed dropping the edit, where a second prompt for the same
    /// decision would be noise.
    /// </summary>
    public void CloseProfileEditor() => Find<EditProfileWindow>()?.CloseQuietly();

    /// <summary>
    /// Signing out or changing account: leave nothing onscreen that
    /// would mix one name with another's rooms and feed. Whether the
    /// friends and conversation windows close too is the caller's choice.
    /// </summary>
    public void CloseSessionWindows(bool keepFriends = false)
    {
        CloseProfileEditor();
        Find<ChatRoomsWindow>()?.CloseQuietly();
        Find<GroupChatWindow>()?.CloseQuietly();
        Find<GroupsWindow>()?.Close();
        Find<ProfileWindow>()?.Close();
        if (!keepFriends) CloseFriendsWindows();
    }

    /// <summary>
    /// Friends and every conversation in their own window — what an
    /// account switch must empty of the old name: a private conversation
    /// carries a title and a feed no other account should read.
    /// </summary>
    public void CloseFriendsWindows()
    {
        FriendsWindow()?.Close();
        foreach (var w in Application.Current!.Windows.OfType<PopOutWindow>().ToList()) w.Close();
    }

    /// <summary>The install window as a progress page; the caller drives it through Dispatcher marshalling.</summary>
    internal static UpdateWindow ShowUpdate()
    {
        var w = new UpdateWindow();
        if (WindowOwner.Find() is { } owner) w.Owner = owner;
        w.Show();
        return w;
    }

    public void ShowInstall(Provenance.Wpf.ViewModels.Install.InstallViewModel vm) =>
        new InstallWindow { DataContext = vm }.ShowDialogOver(WindowOwner.Find());

    public void ShowSettings(Provenance.Wpf.ViewModels.Settings.SettingsViewModel vm,
        Provenance.Wpf.ViewModels.Settings.SettingsTab tab)
    {
        var w = new SettingsWindow { DataContext = vm };
        w.SelectTab(tab);
        // Remembered too, so it reopens where it was left.
        WindowPlaces.Track(_settings, w, "settings");
        if (!WindowPlaces.Restore(_settings, w, "settings"))
        {
            w.ShowDialogOver(WindowOwner.Find());
            return;
        }

        // At a remembered place it is owned only by a visible window.
        var owner = WindowOwner.Find();
        if (owner is not null && owner.IsVisible) w.Owner = owner;
        w.ShowDialog();
    }

    public void ShowRepair(Provenance.Wpf.ViewModels.Install.RepairViewModel vm) =>
        new RepairWindow(vm).ShowDialogOver(WindowOwner.Find());

    public void ShowAccounts(Provenance.Wpf.ViewModels.Main.AccountsViewModel accounts) =>
        new AccountsWindow { DataContext = accounts }.ShowDialogOver(WindowOwner.Find());

    // Its own window, not a modal dialog: it stands in for the main
    // window, which is hidden while it is open.
    public void ShowLeanStart(Provenance.Wpf.ViewModels.Main.MainViewModel main)
    {
        var open = Find<LeanStartWindow>();
        if (open is not null)
        {
            BringBack(open);
            return;
        }

        Application.Current.MainWindow?.Hide();
        new LeanStartWindow { DataContext = main }.Show();
    }

    public void CloseLeanStart() => Find<LeanStartWindow>()?.CloseNow();

    public int? PickProfilePicture(Provenance.Common.PolFormat.ProfilePictureCatalog.Catalog catalog,
        AvatarService avatars, int current)
    {
        var window = new ProfilePicturePickerWindow(catalog, avatars, current);
        return window.ShowDialogOver(WindowOwner.Find()) == true ? window.Result : null;
    }
}
