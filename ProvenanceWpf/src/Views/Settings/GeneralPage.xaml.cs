/*
 * Moves the checked theme tile with the arrow keys and wraps at either end.
 */
namespace Provenance.Wpf.Views.Settings
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using Wpf.ViewModels.Settings;

    public partial class GeneralPage : UserControl
    {
        public GeneralPage() {
            InitializeComponent();
            // The tunnelling preview event reaches the page before the focused radio button sees
            // the arrow key.
            ThemeTiles.PreviewKeyDown += OnThemeKey;
        }

        private void OnThemeKey(object sender, KeyEventArgs e) {
            // Right or Down steps forward and Left or Up steps back; any other key gives zero and
            // is left alone.
            int step = e.Key is Key.Right or Key.Down ? 1
                     : e.Key is Key.Left or Key.Up ? -1
                     : 0;

            if (step == 0 || e.OriginalSource is not RadioButton current)
                return;

            // The DataTemplate radio buttons within the tiles
            var buttons = Enumerable
                .Range(0, ThemeTiles.Items.Count)
                .Select(i => ThemeTiles.ItemContainerGenerator.ContainerFromIndex(i))
                .Select(c => (c is not null && VisualTreeHelper.GetChildrenCount(c) > 0)
                    ? VisualTreeHelper.GetChild(c, 0) as RadioButton
                    : null)
                .OfType<RadioButton>()
                .ToList();

            int index = buttons.IndexOf(current);

            // Stop when the focused button is not a tile, or when there is no other tile to move
            // to.
            if (index < 0 || buttons.Count < 2)
                return;

            // Adding Count keeps the sum non-negative: with four tiles at index 0, stepping back
            // gives (0 - 1 + 4) % 4 = 3, the last tile.
            var next = buttons[(index + step + buttons.Count) % buttons.Count];

            next.IsChecked = true;
            next.Focus();
            // Marks the key as handled so later handlers of the event skip it.
            e.Handled = true;
        }
    }
}
