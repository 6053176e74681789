using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using static Provenance.Common.PolFormat.ProfilePictureCatalog;


namespace Provenance.Wpf.ViewModels.Social;

/* One catalog picture as the picker shows it - the picture, its image and
   whether it is picked. */
public sealed partial class ProfilePictureTile : ObservableObject {
    public ProfilePictureTile( ProfilePicture pic, ImageSource? image ) {
        ProfilePicture = pic;
        Image    = image;
    }

    /// <summary>
    /// Each category switch builds new tiles, so tiles are matched by this Id, not by instance.
    /// </summary>
    public ProfilePicture ProfilePicture { get; }
    public ImageSource? Image  { get; }

    /* Name, then artist, one to a line; null when there is neither. */
    public string? Tip => string.Join( "\n", new[] { ProfilePicture.Name, ProfilePicture.Artist }.Where( s => !string.IsNullOrEmpty( s ) ) ) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Changed only by the picker, never by the tile itself.
    /// </summary>
    [ObservableProperty] bool isSelected;
}
