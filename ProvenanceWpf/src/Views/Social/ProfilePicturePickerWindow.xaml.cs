using Provenance.Common.PolFormat;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Social;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Social;

/// <summary>Picks a profile picture: categories, the pictures of one category, Cancel and Use.</summary>
public partial class ProfilePicturePickerWindow : AppWindow
{
    private readonly ProfilePicturePickerViewModel _vm;

    /// <summary>The chosen picture number, or null.</summary>
    public int? Result => _vm.Result;

    /// <summary>The window over its view-model, the decoded pictures in.</summary>
    public ProfilePicturePickerWindow(ProfilePictureCatalog.Catalog catalog, Services.AvatarService avatars, int currentPic)
    {
        InitializeComponent();
        _vm = new ProfilePicturePickerViewModel(catalog, avatars.ProfilePicture, currentPic);
        DataContext = _vm;
        // When the tile list is replaced, the new tiles need scrolling to the chosen picture
        // again.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProfilePicturePickerViewModel.Tiles))
            {
                ShowPick();
            }
        };
        // Covers the tiles built by the view-model's constructor, before any change is raised.
        ShowPick();
    }

    /// <summary>Scrolls to the chosen picture once the list has laid out the current tiles.</summary>
    private void ShowPick() => Dispatcher.BeginInvoke(() =>
    {
        if (_vm.SelectedTile is ProfilePictureTile tile)
        {
            Pics.ScrollIntoView(tile);
        }
    }, System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>Double-clicking a picture uses it.</summary>
    private void OnProfilePictureDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only double-clicks that land on a list item count, not the scrollbar or empty space.
        if (ItemsControl.ContainerFromElement(Pics, e.OriginalSource as DependencyObject) is ListBoxItem && _vm.CanUse)
        {
            OnUse(sender, e);
        }
    }

    /// <summary>Use the chosen picture.</summary>
    private void OnUse(object sender, RoutedEventArgs e) => DialogResult = _vm.Use();

    /// <summary>Cancel keeps the current picture.</summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
