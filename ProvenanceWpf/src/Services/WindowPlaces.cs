using System.Windows;
using System.Windows.Threading;
using Provenance.Common.Settings;

namespace Provenance.Wpf.Services;

/// <summary>
/// Remembered window places: a place is used again only while a grip of
/// its title bar is still on a screen, and a window is never made bigger
/// than the screen (a display unplugged, a profile carried to a laptop).
/// </summary>
internal static class WindowPlaces
{
    internal static bool OnScreen(WindowPlace p, Rect screen)
    {
        if (double.IsNaN(p.Left + p.Top + p.Width + p.Height)
            || double.IsInfinity(p.Left + p.Top + p.Width + p.Height)
            || p.Width <= 0 || p.Height <= 0) return false;
        var grip = Rect.Intersect(new Rect(p.Left, p.Top, p.Width, Math.Min(p.Height, 40)), screen);
        return !grip.IsEmpty && grip.Width >= 100 && grip.Height >= 30;
    }

    /// <summary>Places the window where it was last left; reports whether it did. Must run before Show.</summary>
    internal static bool Restore(ISettingsService settings, Window w, string key)
    {
        var screen = ScreenArea();
        if (!settings.Current.WindowPlaces.TryGetValue(key, out var p) || !OnScreen(p, screen)) return false;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // No smaller than the window's own MinWidth/MinHeight, no bigger
        // than the screen.
        w.Width = Math.Min(Math.Max(p.Width, w.MinWidth), screen.Width);
        w.Height = Math.Min(Math.Max(p.Height, w.MinHeight), screen.Height);
        w.Left = p.Left;
        w.Top = p.Top;
        return true;
    }

    /// <summary>
    /// Remembers the place as the window is closed or hidden — bounds as
    /// they were normal, not maximised and not off a minimised one. A
    /// <paramref name="shape"/> keeps only what belongs to a window's own place.
    /// <para><paramref name="live"/> also writes it as it moves and resizes,
    /// debounced (a drag fires every pixel). Nothing is written before the
    /// window has loaded, so a placeholder never overwrites a place.</para>
    /// </summary>
    internal static void Track(ISettingsService settings, Window w, string key,
        Func<Rect, Rect>? shape = null, bool live = false)
    {
        void Remember()
        {
            var p = w.RestoreBounds;
            if (!p.IsEmpty && shape is not null) p = shape(p);
            if (!w.IsLoaded || p.IsEmpty || p.Width <= 0 || p.Height <= 0) return;
            var place = new WindowPlace { Left = Math.Round(p.Left), Top = Math.Round(p.Top),
                Width = Math.Round(p.Width), Height = Math.Round(p.Height) };
            settings.SaveChange(s => s.WindowPlaces[key] = place);
        }
        w.Closing += (_, e) => { if (!e.Cancel) Remember(); };
        w.IsVisibleChanged += (_, e) => { if (e.NewValue is bool visible && !visible) Remember(); };
        if (!live) return;
        var wait = new DispatcherTimer(DispatcherPriority.Background, w.Dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
        wait.Tick += (_, _) => { wait.Stop(); Remember(); };
        w.LocationChanged += Schedule;
        w.SizeChanged += Schedule;
        void Schedule(object? sender, EventArgs e)
        {
            if (!w.IsLoaded || !w.IsVisible) return;
            wait.Stop(); wait.Start();
        }
        // Would otherwise outlive the window and call Remember on a closed one.
        w.Closed += (_, _) => wait.Stop();
    }

    /// <summary>
    /// The virtual screen, read per call: a display can be plugged in or
    /// unplugged while the app runs. Settable so a test can supply its own.
    /// </summary>
    internal static Func<Rect> ScreenArea { get; set; } = () => new Rect(
        SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
}
