using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Wpf.Services;

/// <summary>
/// Profile pictures by id: the ones this copy ships (<see cref="ProfilePictureAssets"/>), else the face
/// cut from the Viewer's picture sheets (or the Japan-only extras fetched beside them), else
/// <see cref="NoProfilePicture"/>. Each picture is made once and kept until new extras land.
/// </summary>
public sealed class AvatarService
{
    private readonly ViewerResources _viewer;
    private readonly string? _extras;
    private readonly Action<string?> _need;
    private readonly Func<int, ProfilePictureAsset?> _shipped;
    private readonly Func<string, byte[]> _read;
    private readonly Dictionary<int, ImageSource> _made = [];
    private readonly Dictionary<int, BitmapSource?> _sheets = [];
    private int _generation = ProfilePictureExtras.Generation;

    /// <param name="viewer">The viewer's text and picture catalog; one of its own when null.</param>
    /// <param name="extras">Where the Japan-only sheets land; <see cref="ProfilePictureExtras.Folder"/> when null.</param>
    /// <param name="need">Asked for the extras when a sheet isn't there, with the viewer folder.</param>
    /// <param name="shipped">The pictures this copy ships; <see cref="ProfilePictureAssets.Find"/> when null.</param>
    /// <param name="read">Reads a sheet file; <see cref="File.ReadAllBytes(string)"/> when null.</param>
    public AvatarService(ISettingsService settings, ViewerResources? viewer, string? extras, Action<string?>? need,
        Func<int, ProfilePictureAsset?>? shipped, Func<string, byte[]>? read)
    {
        _viewer = viewer ?? new ViewerResources(settings);
        _extras = extras ?? ProfilePictureExtras.Folder;
        _need = need ?? (_ => { });
        _shipped = shipped ?? ProfilePictureAssets.Find;
        _read = read ?? File.ReadAllBytes;
        NoProfilePicture = new DrawingImage(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 64, 64))));
        NoProfilePicture.Freeze();
    }

    /// <summary>What stands in where there's no picture: an empty square, so the circle's own ground shows.</summary>
    public ImageSource NoProfilePicture { get; }

    /// <summary>The picture for <paramref name="id"/>, square and frozen.</summary>
    public ImageSource ProfilePicture(int id)
    {
        lock (_made)
        {
            // Extras that landed since may hold pictures that were missing before.
            if (_generation != ProfilePictureExtras.Generation)
            {
                _generation = ProfilePictureExtras.Generation;
                _made.Clear();
                _sheets.Clear();
            }
            if (_made.TryGetValue(id, out var made)) return made;
            ImageSource picture;
            try
            {
                picture = (_shipped(id) is { } asset ? Placed(asset) : Cut(id)) ?? NoProfilePicture;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                Log.Warning(ex, "Profile picture {Id} couldn't be made", id);
                picture = NoProfilePicture;
            }
            if (picture.CanFreeze) picture.Freeze();
            return _made[id] = picture;
        }
    }

    /// <summary>Makes the pictures for these ids in the background, so the lists that show them open at once.</summary>
    public void Prewarm(IEnumerable<int> ids)
    {
        var wanted = ids.Distinct().ToList();
        Task.Run(() =>
        {
            foreach (var id in wanted) ProfilePicture(id);
        });
    }

    /// <summary>
    /// A shipped picture in its square frame, as wide as the picture: drawn at the meta's offset and scale,
    /// and cut to the frame.
    /// </summary>
    private static ImageSource Placed(ProfilePictureAsset asset)
    {
        var (image, meta) = (asset.Image, asset.Meta);
        var frame = new Rect(0, 0, image.PixelWidth, image.PixelWidth);
        var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(frame) };
        group.Children.Add(new ImageDrawing(image,
            new Rect(meta.X0, meta.Y0, image.PixelWidth * meta.Scale, image.PixelHeight * meta.Scale)));
        return new DrawingImage(group);
    }

    /// <summary>The face cut from the picture's cell on its sheet, or null when the sheet isn't there.</summary>
    private ImageSource? Cut(int id)
    {
        if (Sheet(ProfilePictureSheets.SheetOf(id)) is not { } sheet) return null;
        var (x, y, w, h) = ProfilePictureSheets.Cell(id);
        var set = _viewer.Pictures?.ProfilePictures.FirstOrDefault(p => p.Id == id)?.CategoryKey ?? "";
        // The cut is worked out in the cell's own pixels, then moved to where the cell is on the sheet.
        if (ProfilePictureCrop.For(set).Within(0, 0, w, h) is not { } face) return null;
        var square = new Int32Rect(x + (int)Math.Round(face.X), y + (int)Math.Round(face.Y), (int)face.Size, (int)face.Size);
        if (square.X + square.Width > sheet.PixelWidth || square.Y + square.Height > sheet.PixelHeight) return null;
        return new CroppedBitmap(sheet, square);
    }

    /// <summary>A sheet decoded once, or null when neither the install nor the extras have it.</summary>
    private BitmapSource? Sheet(int sheet)
    {
        if (_sheets.TryGetValue(sheet, out var known)) return known;
        var folder = _viewer.Folder;
        var path = folder is null ? null : ProfilePictureSheets.SheetPath(folder, _extras, sheet);
        if (path is null)
        {
            // The Japan-only sheets are fetched in the background; a later generation brings them in.
            _need(folder);
            return _sheets[sheet] = null;
        }
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(ProfilePictureSheets.Decode(_read(path)));
        image.EndInit();
        image.Freeze();
        return _sheets[sheet] = image;
    }
}
