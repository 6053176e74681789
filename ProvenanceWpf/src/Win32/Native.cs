/*
 * Declares the Win32 functions the app calls through P/Invoke from dwmapi, user32 and shell32,
 * along with the flag constants and structures passed to them. The structs use the default
 * sequential layout and match the native layouts field for field. Each struct with a cbSize field
 * needs it set to the struct's marshalled size before the call.
 */
using System.Runtime.InteropServices;

namespace Provenance.Wpf.Win32;

/// <summary>
/// P/Invoke declarations, kept in-project rather than pulling in a package.
/// </summary>
internal static class Dwmapi
{
    /// <summary>
    /// Returns an HRESULT as an int. The value is passed by reference, together with its size in
    /// bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}

internal static class User32
{
    /// <summary>
    /// The high bit of the returned short is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    internal static extern uint MapVirtualKeyW(uint code, uint mapType);

    /// <summary>
    /// With the Unicode char set, the name is marshalled as UTF-16. The same name always gives the
    /// same message number.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint RegisterWindowMessageW(string name);

    /// <summary>
    /// Returns nonzero if the window answered within the timeout. The window's reply comes back
    /// through result.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint SendMessageTimeoutW(nint hwnd, uint message, UIntPtr wParam, nint lParam, uint flags,
        uint timeoutMs, out nint result);

    /// <summary>
    /// action tells the call to allow or disallow the message for this window, which lets messages
    /// from other processes through the filter.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint message, uint action, nint changeInfo);

    [DllImport("user32.dll")]
    internal static extern nint MonitorFromWindow(nint hwnd, uint flags);

    /// <summary>
    /// POINT is passed by value, matching the native signature.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint MonitorFromPoint(POINT point, uint flags);

    /// <summary>
    /// info.cbSize has to be set before the call, or the call fails.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    internal static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Frees an icon handle, and each handle must be freed only once.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool DestroyIcon(nint icon);
}

/// <summary>
/// FLASHWINFO's dwFlags.
/// </summary>
internal static class FlashBits
{
    internal const uint CAPTION = 1;
    internal const uint TRAY = 2;
    /// <summary>
    /// TIMERNOFG includes the timer bit 4, so the window keeps flashing until it comes to the
    /// foreground.
    /// </summary>
    internal const uint TIMERNOFG = 12;
}

/// <summary>
/// NOTIFYICONDATAW's uFlags.
/// </summary>
internal static class NIF
{
    /// <summary>
    /// Set in uFlags so that the balloon fields szInfo, szInfoTitle and dwInfoFlags are used.
    /// </summary>
    internal const uint INFO = 0x10;
}

/// <summary>
/// NOTIFYICONDATAW's dwInfoFlags.
/// </summary>
internal static class NIIF
{
    /// <summary>
    /// USER takes the balloon icon from hBalloonIcon, and LARGE_ICON asks for that icon at large
    /// size.
    /// </summary>
    internal const uint USER = 4;
    internal const uint LARGE_ICON = 0x20;
}

/// <summary>
/// Shell_NotifyIconW's messages.
/// </summary>
internal static class NIM
{
    internal const uint MODIFY = 1;
}

internal static class Shell32
{
    [DllImport("shell32.dll")]
    internal static extern nint SHAppBarMessage(uint message, ref APPBARDATA data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);
}

internal struct APPBARDATA
{
    public int cbSize;
    public nint hWnd;
    public uint uCallbackMessage;
    public int uEdge;
    public RECT rc;
    public nint lParam;
}

internal struct FLASHWINFO
{
    public uint cbSize;
    public nint hwnd;
    public uint dwFlags;
    public uint uCount;
    public uint dwTimeout;
}

/// <summary>
/// The Unicode char set makes each ByValTStr field an inline UTF-16 buffer of fixed length.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NOTIFYICONDATAW
{
    public int cbSize;
    public nint hWnd;
    public uint uID;
    public uint uFlags;
    public uint uCallbackMessage;
    public nint hIcon;
    /// <summary>
    /// SizeConst counts characters, including the terminating null, so longer strings are
    /// truncated.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string szTip;
    public uint dwState;
    public uint dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szInfo;
    public uint uTimeout;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string szInfoTitle;
    public uint dwInfoFlags;
    public Guid guidItem;
    public nint hBalloonIcon;
}

internal struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal struct POINT
{
    public int X;
    public int Y;
}

/// <summary>
/// rcMonitor is the whole monitor, and rcWork excludes the taskbar and docked app bars.
/// </summary>
internal struct MONITORINFO
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
}
