using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.Views.Main;

public partial class SocialFooter : UserControl
{
    public SocialFooter() => InitializeComponent();

    /// <summary>
    /// The menu the handle picture opens: everything you can do as you. Filled at the
    /// moment it opens, so the real signed-in state is what's read. False if there's
    /// presently nothing applicable - no signed-in user, or the game's open.
    /// </summary>
    internal bool FillHandleMenu(ContextMenu menu)
    {
        // This is checked at every opening, since DataContext and GameOpen can change between
        // openings.
        if (DataContext is not MainViewModel vm || vm.GameOpen) return false;
        Menus.Fill(menu, vm.HandleMenu());
        // The items are counted after filling, so an empty HandleMenu also gives false.
        return menu.Items.Count > 0;
    }

    void OnHandleMenu(object sender, ContextMenuEventArgs e)
    {
        // Suppress the context menu when there's nothing to show, rather than
        // letting WPF pop up a menu with no items.
        if (MyPicture.ContextMenu is not { } menu || !FillHandleMenu(menu))
        {
            e.Handled = true;
        }
    }
}
