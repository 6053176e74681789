/*
 * Shows a friend's profile, with the shared profile view-model as data context, and asks it to
 * load that friend on opening. Text that the view-model pops up appears as an info dialog, but
 * only while this window is visible. The send button asks for a chat with the last friend set,
 * then closes the window.
 */
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Social;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Social;

/// <summary>A friend's profile, with a button to message them.</summary>
public partial class ProfileWindow : AppWindow
{
    private readonly SocialViewModel _vm;
    private FriendItem _friend;

    public ProfileWindow(SocialViewModel vm, Services.IDialogs dialogs, FriendItem friend)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm.Profile;
        _friend = friend;
        SetFriend(friend);
        vm.Profile.Request(friend);
        vm.Profile.Popup += OfferText;

        // Unhooking on close stops the shared view-model from calling into a window that is gone.
        Closed += (_, _) => vm.Profile.Popup -= OfferText;

        void OfferText(string text) => Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible)
            {
                dialogs.Info("PlayOnline profile", text);
            }
        });
    }

    /// <summary>Picture style and whether the friend can be messaged.</summary>
    internal void SetFriend(FriendItem friend)
    {
        // Kept so that a later send goes to the updated friend.
        _friend = friend;
        Picture.InGame = friend.InGame;
        SendButton.Visibility = friend.CanMessage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSendMessage(object sender, RoutedEventArgs e)
    {
        _vm.RequestChat(_friend);
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
