using System.Windows;

namespace Provenance.Wpf.Services;

/// <summary>
/// The window an app surface should attach to: the active one, or else
/// the main window while it is visible.
/// <para>A hidden main window is not used: a dialog parented to a window
/// that is off screen would be off screen with it. Active-first catches
/// the usual case for free, since the window whose button was just
/// pressed is active.</para>
/// </summary>
internal static class WindowOwner
{
    /// <summary>Test seam for the active window.</summary>
    internal static Func<Window?>? ActiveSeam { get; set; }

    public static Window? Active() =>
        ActiveSeam?.Invoke()
        ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

    /// <summary>
    /// <paramref name="active"/>, or the main window while it is visible; null when
    /// neither exists. The caller picks <paramref name="active"/>: a refresh still
    /// running after the main window is gone takes null, centring on the screen like
    /// any window nothing owns.
    /// </summary>
    public static Window? Find(Window? active)
    {
        // Null active with a hidden main window stays unowned, so a hidden
        // main window can't become an unrelated dialog's parent.
        var main = Application.Current?.MainWindow;
        return active ?? (main is { IsVisible: true } ? main : null);
    }

    /// <summary>Convenience over <see cref="Find(Window?)"/> with <see cref="Active"/>'s answer.</summary>
    public static Window? Find() => Find(Active());

    /// <summary>
    /// True once there is no main window left, or no application at all.
    /// </summary>
    public static bool AppClosing => Application.Current?.MainWindow is null;
}
