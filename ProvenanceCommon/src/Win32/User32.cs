namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>user32 calls: top-level windows and system settings.</summary>
internal static class User32
{
    /// <summary>ShowWindow's commands.</summary>
    public enum ShowWindowCommand
    {
        Restore = 9,
    }

    /// <summary>Returning false stops the enumeration.</summary>
    public delegate bool EnumWindowsProc(IntPtr window, IntPtr param);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EnumWindows(EnumWindowsProc visit, IntPtr param);

    /// <summary>The thread that made the window; its process comes out in <paramref name="processId"/>.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>The characters copied, or 0 on failure.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW", SetLastError = true)]
    public static extern int GetClassName(IntPtr window, StringBuilder name, int size);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr window);

    /// <summary>Whether the window was visible before.</summary>
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr window, ShowWindowCommand command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(uint processId);

    /// <summary>Queues the message and returns without waiting for it.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessageW(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    /// <summary>Reads a setting into <paramref name="value"/>.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfoW(uint action, uint param, out int value, uint winIni);

    /// <summary>Sets a setting that takes its value in <paramref name="param"/>.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfoW(uint action, uint param, IntPtr value, uint winIni);
}
