using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using Provenance.Common.PolFormat;

namespace Provenance.Wpf.Services;

/// <param name="Image">The picture.</param>
/// <param name="Meta">What the game tags it with.</param>
public sealed record ProfilePictureAsset(BitmapSource Image, ProfilePictureAssetMeta Meta);

/// <summary>
/// The profile pictures this copy ships, one per id a character's picture names, with the metadata
/// read from the bundled pictures.json.
/// </summary>
public static class ProfilePictureAssets
{
    private const string Root = "pack://application:,,,/Provenance;component/Assets/profile-pictures/";

    private static Dictionary<int, ProfilePictureAssetMeta>? _meta;

    /// <summary>Read once and kept, so looking records up one at a time does not parse the file again.</summary>
    private static Dictionary<int, ProfilePictureAssetMeta> Meta()
    {
        if (_meta is not null)
            return _meta;
        // The empty result isn't stored here, so a later call with an application still reads the
        // file.
        if (Application.Current is null)
            return new(); // not the WPF host: the representation without the picture still works
        try
        {
            StreamResourceInfo? info = Application.GetResourceStream(new(Root + "pictures.json"));
            // A missing or unreadable file stores an empty set for good, so every Find returns
            // null from then on.
            if (info is null)
                return _meta = [];
            using StreamReader reader = new(info.Stream);
            return _meta = ProfilePictureAssetMeta.Parse(reader.ReadToEnd());
        }
        catch
        {
            return _meta = [];
        }
    }

    /// <summary>Every id this copy has metadata for.</summary>
    internal static IEnumerable<int> Ids => Meta().Keys;

    /// <summary>The image and metadata for <paramref name="picId"/>, or null where this copy ships
    /// neither, or when there is no host to load them.</summary>
    public static ProfilePictureAsset? Find(int picId)
    {
        // An id with no metadata gives null even where an image exists.
        if (!Meta().TryGetValue(picId, out ProfilePictureAssetMeta? meta))
            return null;
        // The PNG is tried before the JPG. Nothing is cached, so each Find decodes the image
        // again.
        BitmapImage? image = Open(picId, static name =>
        {
            // Frozen, so it can be used from any thread.
            try { BitmapImage b = new(new(Root + name)); b.Freeze(); return b; } catch { return null; }
        });
        // Metadata without a loadable image also gives null.
        return image is null ? null : new(image, meta);
    }

    /// <summary>The PNG, or the JPG where there is none.</summary>
    internal static BitmapImage? Open(int picId, Func<string, BitmapImage?> load)
        => load($"{picId}.png") ?? load($"{picId}.jpg");
}
