using System.Windows;
using System.Windows.Media.Imaging;

namespace Provenance.Wpf.Services;

/// <summary>The emblems that mark a character's nation, decoded once and shared by every window.</summary>
public static class NationEmblems
{
    /// <summary>
    /// Failed loads are stored as null too, so a missing emblem isn't tried again.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Loaded = [];

    /// <summary>The emblem keyed <paramref name="key"/>, or null where there is none, where the key is null,
    /// or where there is no application to load it from. Each image is frozen and cached, failures included.</summary>
    public static BitmapImage? Image(string? key)
    {
        // Without an application the result is not cached, so a later call with one still loads.
        if (key is null || Application.Current is null)
            return null;
        // The cache is shared by every window, hence the lock.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(key, out BitmapImage? cached))
                return cached;
            BitmapImage? image = null;
            try
            {
                image = new(new("pack://application:,,,/Provenance;component/Assets/nation-emblems/" + key + ".png"));
                // Frozen so that any thread can use it.
                image.Freeze();
            }
            catch
            {
                image = null;
            }
            return Loaded[key] = image;
        }
    }
}
