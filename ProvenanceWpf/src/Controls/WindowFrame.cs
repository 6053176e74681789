using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Provenance.Wpf.Services;
using Provenance.Wpf.Win32;

namespace Provenance.Wpf.Controls;

/// The edge of the borderless windows: rounded corners with a DWM border colour on
/// recent Windows 11, a one-pixel WPF border elsewhere or when Rounded is off. A
/// maximised window fills the work area of its monitor.
internal static class WindowFrame
{
    public const double Radius = 8;

    // The resource key of the window's edge colour.
    private const string Edge = "Border.Window";

    private const int WM_GETMINMAXINFO = 36;
    private const uint MonitorDefaultToNearest = 2;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWCP_ROUND = 2;
    private const int DWMWA_COLOR_NONE = -2;
    private const uint ABM_GETAUTOHIDEBAREX = 11;
    private const int AbeLeft = 0;
    private const int AbeTop = 1;
    private const int AbeRight = 2;
    private const int AbeBottom = 3;

    // The last monitor's auto-hide bars and when they were read: WM_GETMINMAXINFO comes in
    // bursts with every resize and move.
    private static (nint Monitor, long At, int Bars) _lastBars;

    /// <summary>
    /// On from build 26100. When it is off, or when DWM refuses, the WPF edge is drawn instead.
    /// </summary>
    internal static bool Rounded { get; set; } = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100);
    public static void Apply(Window w)
    {
        // A transparent window keeps the edge it draws itself.
        if (w.AllowsTransparency)
        {
            return;
        }

        // Apply needs the handle to exist already. Without one, no source is found and no hook is
        // added.
        var hwnd = new WindowInteropHelper(w).Handle;
        HwndSource.FromHwnd(hwnd)?.AddHook(Hook);

        // A DWM call that fails falls back to the WPF edge below.
        if (Rounded && RoundCorners(hwnd))
        {
            // Border.Window must resolve to a SolidColorBrush, or this throws. It is looked up on
            // every call, so a theme change brings in its new colour.
            Action edge = () => DwmEdge(w, hwnd, ((System.Windows.Media.SolidColorBrush)w.FindResource(Edge)).Color);
            edge();

            // Drawn again as the window maximises or restores and as the theme changes.
            w.StateChanged += (_, _) => edge();
            AppTheme.Changed += edge;
            // AppTheme.Changed is static. Without this, the handler would keep a closed window
            // reachable and keep redrawing its edge.
            w.Closed += (_, _) => AppTheme.Changed -= edge;
        }
        else
        {
            w.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, Edge);

            // One device pixel wide at the window's DPI, none while maximised.
            WpfEdge(w, VisualTreeHelper.GetDpi(w));
            w.StateChanged += (_, _) => WpfEdge(w, VisualTreeHelper.GetDpi(w));
            w.DpiChanged += (_, e) => WpfEdge(w, e.NewDpi);
        }
    }

    private static bool RoundCorners(nint hwnd)
    {
        var value = DWMWCP_ROUND;
        // The size is that of an int; 0 is S_OK.
        return Dwmapi.DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref value, 4) == 0;
    }

    // Colorref is 0x00BBGGRR. None while maximised.
    private static void DwmEdge(Window w, nint hwnd, System.Windows.Media.Color edge)
    {
        // Example: R 0x12, G 0x34 and B 0x56 give 0x563412.
        var value = w.WindowState == WindowState.Maximized ? DWMWA_COLOR_NONE : edge.R | edge.G << 8 | edge.B << 16;
        Dwmapi.DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref value, 4);
    }

    private static void WpfEdge(Window w, DpiScale dpi)
    {
        // Whole device pixels, so the edge is never a blurred fraction of one.
        var scale = Math.Max(1, Math.Round(dpi.DpiScaleX, MidpointRounding.AwayFromZero)) / dpi.DpiScaleX;
        w.BorderThickness = new(w.WindowState == WindowState.Maximized ? 0 : scale);
    }

    /// The work area of the monitor a window is on, in device-independent units - the
    /// system's work area when that monitor can't be found.
    internal static Rect WorkAreaOf(Window w)
    {
        try
        {
            // The window's monitor by its handle, else by its position.
            var dpi = VisualTreeHelper.GetDpi(w);
            nint monitor;
            if (new WindowInteropHelper(w).Handle is { } hwnd && hwnd != 0)
            {
                monitor = User32.MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            }
            else if (!double.IsNaN(w.Left) && !double.IsNaN(w.Top))
            {
                // Left and Top are in units; the window's DPI turns them into device pixels.
                monitor = User32.MonitorFromPoint(new POINT { X = (int)(w.Left * dpi.DpiScaleX), Y = (int)(w.Top * dpi.DpiScaleY) }, MonitorDefaultToNearest);
            }
            else
            {
                return SystemParameters.WorkArea;
            }

            var info = new MONITORINFO
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            if (monitor == 0 || !User32.GetMonitorInfo(monitor, ref info))
            {
                return SystemParameters.WorkArea;
            }

            var rc = info.rcWork;
            // Converts device pixels to units. Example: a 2560 x 1400 work area at 125% gives 2048
            // x 1120.
            return new(rc.Left / dpi.DpiScaleX, rc.Top / dpi.DpiScaleY, (rc.Right - rc.Left) / dpi.DpiScaleX, (rc.Bottom - rc.Top) / dpi.DpiScaleY);
        }
        catch (Exception)
        {
            // A failed reading falls back to the system's work area.
            return SystemParameters.WorkArea;
        }
    }
    /// <summary>
    /// handled stays false for every message, so each one still goes on to WPF.
    /// </summary>
    private static nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_GETMINMAXINFO)
        {
            return 0;
        }

        var monitor = User32.MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == 0 || !User32.GetMonitorInfo(monitor, ref info))
        {
            return 0;
        }

        var minMax = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // The maximised position is relative to the monitor, and the size is the work area's.
        // Example: a 1920 x 1080 monitor with a 40-pixel taskbar along its top gives position (0,
        // 40) and size 1920 x 1040.
        minMax.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
        minMax.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
        minMax.ptMaxSize.X = info.rcWork.Right - info.rcWork.Left;
        minMax.ptMaxSize.Y = info.rcWork.Bottom - info.rcWork.Top;

        // A taskbar that hides reserves no work area: the maximised window stays a pixel off
        // that edge, so the pointer can still reach it and bring the taskbar up.
        var bars = SameRect(info.rcWork, info.rcMonitor) ? AutoHideBars(monitor, info.rcMonitor) : 0;
        // bars holds one bit per edge, from left = 1 to bottom = 8. A hidden left or top bar moves
        // the window in by a pixel and shrinks it by one; a right or bottom bar only shrinks it.
        // Example: 1920 x 1080 with one at the bottom gives 1920 x 1079.
        for (var edge = 0; edge <= AbeBottom; edge++)
        {
            if ((bars & (1 << edge)) == 0)
            {
                continue;
            }

            if (edge == AbeLeft)
            {
                minMax.ptMaxPosition.X++;
            }

            if (edge == AbeTop)
            {
                minMax.ptMaxPosition.Y++;
            }

            if (edge is AbeLeft or AbeRight)
            {
                minMax.ptMaxSize.X--;
            }
            else
            {
                minMax.ptMaxSize.Y--;
            }
        }

        // The changes are written back into the caller's structure; without this they are lost.
        Marshal.StructureToPtr(minMax, lParam, true);
        return 0;
    }

    // Read again at most every two seconds per monitor.
    private static int AutoHideBars(nint monitor, RECT rc)
    {
        var now = Environment.TickCount64;
        // Only the last monitor is cached, so alternating between monitors reads the bars anew
        // each time.
        if (_lastBars.Monitor == monitor && now - _lastBars.At < 2000)
        {
            return _lastBars.Bars;
        }

        var bars = 0;
        for (var edge = 0; edge <= AbeBottom; edge++)
        {
            var data = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>(),
                uEdge = edge,
                rc = rc
            };
            // Non-zero when an auto-hide bar sits on this edge of the monitor.
            if (Shell32.SHAppBarMessage(ABM_GETAUTOHIDEBAREX, ref data) != 0)
            {
                bars |= 1 << edge;
            }
        }

        _lastBars = (monitor, now, bars);
        return bars;
    }

    private static bool SameRect(RECT a, RECT b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    /// The payload of WM_GETMINMAXINFO.
    private struct MINMAXINFO
    {
        /// <summary>
        /// The field order follows the native layout, since the structure is marshalled from lParam
        /// and back.
        /// </summary>
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
}
