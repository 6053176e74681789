using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Social;
using Provenance.Wpf.Views.Social;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The play button with its choices menu, and the friends list.
/// </summary>
public partial class PlayCard : UserControl
{
    public PlayCard()
    {
        InitializeComponent();
    }

    MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>Pressing anywhere in the window outside the friends list
    /// clears the list's selection.</summary>
    internal void DeselectUnlessIn(DependencyObject? pressed)
    {
        var list = FriendList.List;
        // With nothing selected there is no tree walk.
        if (list.SelectedItem is null) return;
        // Content elements such as text runs have no visual parent, so the walk falls back to the
        // logical tree for them. Otherwise a press inside the list could clear its own selection.
        for (var at = pressed; at is not null; at = at is Visual or Visual3D
                ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at == list) return;
        list.SelectedItem = null;
    }

    void OnFriendActivated(FriendItem friend) => Vm?.OpenChatWith(friend);

    /// <summary>Pops the play platform's choices menu below the button; the icon
    /// shows itself open while the menu is.</summary>
    void OnPlayChoices(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not FrameworkElement cog) return;
        Menus.Toggle(cog, () =>
        {
            var menu = new ContextMenu();
            // The menu is built fresh each time, so it shows the platform's current choices.
            Menus.Fill(menu, vm.PlayPlatform.ChoicesMenu());
            PlayChoicesIcon.IsOpen = true;
            // The icon stays open if another menu from the same button is already showing.
            menu.Closed += (_, _) => PlayChoicesIcon.IsOpen = Menus.OpenFrom(cog);
            return menu;
        }, PlacementMode.Bottom);
    }
}
