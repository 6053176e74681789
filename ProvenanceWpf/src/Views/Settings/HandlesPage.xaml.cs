/*
 * Toggles a menu under a character row's link button, built from the handles view model's link
 * targets.
 */
namespace Provenance.Wpf.Views.Settings
{
    using Provenance.Wpf.Controls.Behaviours;
    using Provenance.Wpf.ViewModels.Shared;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public partial class HandlesPage : UserControl
    {
        public HandlesPage() {
            InitializeComponent();
        }

        private void OnLinkCharacter(object sender, RoutedEventArgs e) {
            // Needs both the row and the page bound to the expected view models.
            if (sender is not Button button || button.DataContext is not HandleCharacterRow view || DataContext is not HandlesViewModel model)
                return;

            Menus.Toggle(button, () =>
            {
                ContextMenu menu = new();
                Menus.Fill(menu, model.LinkMenu(view));
                
                // With no targets, NoTarget is called on the view model and null is returned
                // instead of an empty menu.
                if (menu.Items.Count > 0)
                    return menu;

                model.NoTarget();
                
                return null;
            }, PlacementMode.Bottom);
        }
    }
}
