using System.Runtime.InteropServices;

namespace Provenance.Common.Game;

/// <summary>The sizes the primary display offers, in pixels.</summary>
public static class Display
{
    private const int CurrentSettings = -1;
    private const int ScreenWidth = 0, ScreenHeight = 1;

    /// <summary>The primary display's size as it's set now.</summary>
    public static (int Width, int Height) Primary()
    {
        var mode = NewMode();
        // Without a current mode, the screen's size as Windows reports it to this process.
        return EnumDisplaySettingsW(null, CurrentSettings, ref mode) && mode.PelsWidth > 0
            ? ((int)mode.PelsWidth, (int)mode.PelsHeight)
            : (GetSystemMetrics(ScreenWidth), GetSystemMetrics(ScreenHeight));
    }

    /// <summary>
    /// The primary display's size as Windower reads it. Windower doesn't declare itself aware of
    /// display scaling, so Windows gives it the size at 96 DPI: 2560 × 1440 at 150% reads as 1706 × 960.
    /// </summary>
    public static (int Width, int Height) PrimaryAsWindowerSeesIt()
    {
        var (width, height) = Primary();
        var dpi = GetDpiForSystem();
        return dpi > 96 ? (width * 96 / (int)dpi, height * 96 / (int)dpi) : (width, height);
    }

    /// <summary>Every size the primary display can be set to, in the order the driver lists them; a size may repeat.</summary>
    public static IEnumerable<(int w, int h)> Modes()
    {
        var mode = NewMode();
        for (var i = 0; EnumDisplaySettingsW(null, i, ref mode); i++)
            yield return ((int)mode.PelsWidth, (int)mode.PelsHeight);
    }

    private static DevMode NewMode() => new() { Size = (ushort)Marshal.SizeOf<DevMode>() };

    /// <summary>DEVMODEW, as far as a display's mode needs it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DevMode devMode);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}
