using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Provenance.Wpf.Services;
using Provenance.Wpf.Win32;

namespace Provenance.Wpf.Controls;

/// Flashes a window's caption and taskbar button to ask for attention.
internal static class TaskbarFlash
{
    /// <summary>
    /// Called on every start and stop, before the native call, with the window and whether flashing
    /// starts.
    /// </summary>
    internal static Action<Window, bool>? Seen;

    public static void Start(Window w)
    {
        // The set stops handlers being attached twice; the flash itself is re-issued on every
        // call.
        if (Flashing.Add(w))
        {
            w.Activated += OnBroughtUp;
            w.Closed += OnBroughtUp;
        }
        Flash(w, true, Finite);
    }

    /// Only when it is not on top: with it in front the flash would be gone before anyone looked.
    public static void StartIfBehind(Window w)
    {
        // Returns without flashing when the window is hidden, minimized, or WindowOwner.Active()
        // returns anything.
        if (!w.IsVisible || w.WindowState == WindowState.Minimized || WindowOwner.Active() is not null)
        {
            return;
        }
        Start(w);
    }

    public static void StopWhenAppActivated(Window w)
    {
        // The handler is kept in a variable so the same instance can be removed on close;
        // otherwise the application would keep the window reachable.
        EventHandler stop = (_, _) => StopIfFlashing(w);
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        app.Activated += stop;
        w.Closed += (_, _) => app.Activated -= stop;
    }

    public static void StopIfFlashing(Window w)
    {
        // A stop is sent only for windows this class is tracking; flags of 0 end the flash.
        if (Forget(w))
        {
            Flash(w, false, 0);
        }
    }

    /// Caption and tray, flashing until the window comes to the foreground.
    const uint Finite = FlashBits.CAPTION | FlashBits.TRAY | FlashBits.TIMERNOFG;

    /// The windows currently flashing; each leaves the set when it is activated or closed.
    static readonly HashSet<Window> Flashing = new();

    /// <summary>
    /// This only untracks the window. TIMERNOFG already ends the flash when the window comes to the
    /// foreground.
    /// </summary>
    static void OnBroughtUp(object? sender, EventArgs e)
    {
        if (sender is Window w)
        {
            Forget(w);
        }
    }

    static bool Forget(Window w)
    {
        if (!Flashing.Remove(w))
        {
            return false;
        }
        w.Activated -= OnBroughtUp;
        w.Closed -= OnBroughtUp;
        return true;
    }

    static void Flash(Window w, bool start, uint flags)
    {
        Seen?.Invoke(w, start);
        // FlashWindowEx requires cbSize. The count and timeout stay 0, so the flash runs at the
        // default rate until the window is in front.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new WindowInteropHelper(w).Handle,
            dwFlags = flags,
        };
        User32.FlashWindowEx(ref info);
    }
}
