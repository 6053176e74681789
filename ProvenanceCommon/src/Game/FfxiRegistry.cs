/*
 * Reads, fills in and saves the FINAL FANTASY XI client's settings in its registry key, with every
 * step driven by the FfxiValues.All table. LoadFrom builds an FfxiSettings from stored values and
 * falls back to the client defaults for anything missing. FillMissing writes only values that are
 * absent. SaveTo writes only what differs from an earlier snapshot, so callers pass the settings
 * as loaded (for example a Clone) as the original. Width/height pairs are handled once, at the
 * first of each pair, and are always written together.
 */
using Microsoft.Win32;
using Provenance.Common.PolFormat;
using Serilog;

namespace Provenance.Common.Game;

public static class FfxiRegistry
{
    public static RegistryKey? Open(PolRegion region, bool write)
    {
        // RegistryView.Registry32 resolves the key in the 32-bit view, so on 64-bit Windows both
        // reads and writes go under WOW6432Node.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        // When writing, CreateSubKey makes the key if it is absent. When reading, OpenSubKey
        // returns null for an absent key, and NeedsFirstStart treats that null as a first start.
        return write ? hive.CreateSubKey(PolPaths.FfxiKey(region), writable: true) : hive.OpenSubKey(PolPaths.FfxiKey(region));
    }

    private static RegistryKey OpenForWrite(PolRegion region)
        => Open(region, true) ?? throw Shown.Mark(new InvalidOperationException("Provenance couldn't open the FINAL FANTASY XI settings."));

    public static FfxiSettings LoadFrom(RegistryKey k)
    {
        var defaults = FfxiSettings.Defaults();
        var settings = new FfxiSettings();
        foreach (var value in FfxiValues.All)
        {
            if (value is IntValue iv)
            {
                // Only a DWORD comes back as int, so a missing value or a value of another kind
                // falls back to the client default. BrightnessValue is an IntValue too, so its
                // float bits are read here and its Set turns them back into a float.
                var stored = k.GetValue(iv.Name) is int raw ? raw : iv.Get(defaults);
                var display = iv.Set;
                // Only window mode (0034) reads in range, so a stored 2 loads as 0. Other
                // out-of-range numbers load as stored and are corrected by SaveTo.
                display(settings, iv.ReadsInRange ? iv.Range(stored) : stored);
                continue;
            }
            if (value is TextValue tv)
            {
                tv.Set(settings, k.GetValue(tv.Name) as string ?? "");
                continue;
            }
            if (value is PadValue)
            {
                var pads = k.GetValue("padmode000") as string;
                if (pads is not null)
                {
                    var parts = pads.Split(',');
                    for (var i = 0; i < 6; i++)
                    {
                        // Missing or unparsable entries take the default, and entries past the
                        // sixth are ignored. For example, "2,2" gives [2,2,1,1,0,0].
                        settings.PadMode[i] = i < parts.Length && int.TryParse(parts[i].Trim(), out var p) ? p : defaults.PadMode[i];
                    }
                }
                else
                {
                    // This array belongs to the defaults object built just above, so no other
                    // settings object shares it.
                    settings.PadMode = defaults.PadMode;
                }
            }
        }

        return settings;
    }

    public static bool NeedsFirstStart(PolRegion region)
    {
        using var k = Open(region, false);
        if (k is null)
        {
            return true;
        }

        // A first start is needed if any of these is missing or not a DWORD: the window size, the
        // background size, the window mode or the menu resolution.
        string[] core = ["0001", "0002", "0003", "0004", "0034", "0037", "0038"];
        return core.Any(name => k.GetValue(name) is not int);
    }

    public static int WriteFirstStart(PolRegion region)
    {
        var (screenW, screenH) = Display.Primary();
        using var k = OpenForWrite(region);
        return FillMissing(k, FfxiSettings.FirstStart(screenW, screenH));
    }

    public static int FillMissing(RegistryKey k, FfxiSettings s)
    {
        var written = 0;
        // The loop below only fills in absent values and would keep an existing 0034. When the
        // width is missing, a stored window mode that differs from the first-start one is
        // overwritten here. For example, a stored 1 becomes 0.
        if (k.GetValue("0001") is null && k.GetValue("0034") is int mode && mode != s.WindowMode)
        {
            k.SetValue("0034", s.WindowMode, RegistryValueKind.DWord);
            written++;
        }

        bool missing(string name) => k.GetValue(name) is null;
        void set(string name, object v, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            k.SetValue(name, v, kind);
            written++;
        }

        foreach (var value in FfxiValues.All)
        {
            switch (value)
            {
                // The second half of a pair is skipped because the first half writes both.
                case IntValue iv when FfxiValues.IsSecond(iv):
                    break;
                case IntValue iv:
                    var partner = FfxiValues.Partner(iv);
                    if (partner is null)
                    {
                        if (missing(iv.Name))
                        {
                            set(iv.Name, iv.Get(s));
                        }
                    }
                    else if (missing(iv.Name) || missing(partner.Name))
                    {
                        set(iv.Name, iv.Get(s));
                        set(partner.Name, partner.Get(s));
                    }

                    break;
                // Fixed values that already exist are left untouched. OpaqueValue matches no case,
                // so it is never written.
                case FixedValue fv:
                    if (missing(fv.Name))
                    {
                        set(fv.Name, fv.Value);
                    }

                    break;
                case TextValue tv:
                    if (missing(tv.Name))
                    {
                        set(tv.Name, tv.Get(s), RegistryValueKind.String);
                    }

                    break;
                case PadValue pv:
                    if (missing(pv.Name))
                    {
                        set(pv.Name, string.Join(",", s.PadMode), RegistryValueKind.String);
                    }

                    break;
            }
        }

        return written;
    }

    public static int SaveTo(RegistryKey k, FfxiSettings s, FfxiSettings original)
    {
        var written = 0;
        void set(string name, object v, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            k.SetValue(name, v, kind);
            written++;
        }

        foreach (var value in FfxiValues.All)
        {
            switch (value)
            {
                case IntValue iv when FfxiValues.IsSecond(iv):
                    break;
                case BrightnessValue:
                    // Brightness is clamped to [-1, 1] and rounded to one decimal before it is
                    // compared, so 0.34 and 0.3 count as equal. A change is stored as the float's
                    // bits in a DWORD.
                    var display = MathF.Round(Math.Clamp(s.Brightness, -1f, 1f), 1);
                    if (display != MathF.Round(Math.Clamp(original.Brightness, -1f, 1f), 1))
                    {
                        set(value.Name, BitConverter.SingleToInt32Bits(display));
                    }

                    break;
                case IntValue iv:
                    var partner = FfxiValues.Partner(iv);
                    if (partner is null)
                    {
                        // The new number is always brought into range, but the original is ranged
                        // only for KeepsStored. For example, a Vegetation originally stored as 5
                        // saves as 2 even if untouched, while an untouched window mode stored as 2
                        // ranges to 0 on both sides and is not rewritten.
                        var now = iv.Range(iv.Get(s));
                        var before = iv.Get(original);
                        if (now != (iv.KeepsStored ? iv.Range(before) : before))
                        {
                            set(iv.Name, now);
                        }
                    }
                    else if (iv.Get(s) != iv.Get(original) || partner.Get(s) != partner.Get(original))
                    {
                        set(iv.Name, iv.Get(s));
                        set(partner.Name, partner.Get(s));
                    }

                    break;
                case TextValue tv:
                    if (tv.Get(s) != tv.Get(original))
                    {
                        set(value.Name, tv.Get(s), RegistryValueKind.String);
                    }

                    break;
                case PadValue:
                    // The controller modes are compared entry by entry, because the two arrays are
                    // separate objects after Clone.
                    if (!s.PadMode.SequenceEqual(original.PadMode))
                    {
                        set(value.Name, string.Join(",", s.PadMode), RegistryValueKind.String);
                    }

                    break;
            }
        }

        return written;
    }
}

/// <summary>
/// The FFXI client's own settings, as kept in its registry key.
/// </summary>
public sealed class FfxiSettings
{
    public int DrawDistanceMip;
    public int Width;
    public int Height;
    public int BgWidth;
    public int BgHeight;
    public int Sound;
    public int Vegetation;
    public int EnhancedShading;
    public int Textures;
    public int Maps2D;
    public int HardwareMouse;
    public int OpeningMovie;
    public int SimpleCharSelect;
    public float Brightness;
    public int SoundEffects;
    /// <summary>
    /// The window mode is kept to 0, 1 or 3 when read and saved through the 0034 entry.
    /// </summary>
    public int WindowMode;
    public int BackgroundSound;
    public int Fonts;
    public int UiWidth;
    public int UiHeight;
    public int GraphicsFix;
    public string ScreenshotFolder = "";
    public int FullResScreenshots;
    public int KeepAspect;
    public int LegacySettings;
    /// <summary>
    /// Always six entries; LoadFrom and the padmode000 string rely on that length.
    /// </summary>
    public int[] PadMode = new int[6];

    /// <summary>The window modes the client understands are 0, 1 and 3; anything else becomes 0.</summary>
    public static int KnownWindowMode(int v) => v is 0 or 1 or 3 ? v : 0;

    public FfxiSettings Clone()
    {
        // MemberwiseClone would share PadMode, so the array is copied too. Otherwise an edit to
        // the copy would also change the snapshot that SaveTo compares against.
        var copy = (FfxiSettings)MemberwiseClone();
        copy.PadMode = (int[])PadMode.Clone();
        return copy;
    }

    // The client's defaults.
    public static FfxiSettings Defaults() => new()
    {
        DrawDistanceMip = 0,
        Width = 800,
        Height = 600,
        BgWidth = 800,
        BgHeight = 600,
        Sound = 1,
        Vegetation = 2,
        EnhancedShading = 1,
        Textures = 2,
        Maps2D = 1,
        HardwareMouse = 1,
        OpeningMovie = 1,
        SimpleCharSelect = 0,
        Brightness = 0f,
        SoundEffects = 12,
        WindowMode = 1,
        BackgroundSound = 0,
        Fonts = 2,
        UiWidth = 0,
        UiHeight = 0,
        GraphicsFix = 0,
        ScreenshotFolder = "",
        FullResScreenshots = 1,
        KeepAspect = 1,
        LegacySettings = 0,
        PadMode = [0, 1, 1, 1, 0, 0],
    };

    /// <summary>
    /// Applied once, to the account's registry key, at its first launch: the full screen size, a
    /// background resolution chosen from the screen width, the largest menu scale up to 1.5 that
    /// fits, sound on at full effects volume, and a screenshot folder under Documents.
    /// </summary>
    public static FfxiSettings FirstStart(int screenWidth, int screenHeight)
    {
        var settings = Defaults();
        settings.WindowMode = 0;
        settings.Width = screenWidth;
        settings.Height = screenHeight;
        // The background width and height are both set from one value derived from the screen
        // width.
        settings.BgWidth = settings.BgHeight = RenderSizes.ClosestTo(screenWidth);
        // Menu scale example: for a 1920x1080 screen, MaxMenuScale is 1080*20/512 = 42 in integer
        // division, divided by 20 = 2.1. It is capped at 1.5, giving a 1280x720 menu resolution.
        // For a 1280x720 screen it is 1.4, giving 914x514.
        settings.KeepAspect = 0;
        (settings.UiWidth, settings.UiHeight) = MenuResolution(screenWidth, screenHeight, Math.Min(1.5, MaxMenuScale(screenWidth, screenHeight)));
        settings.Sound = 1;
        settings.SoundEffects = 20;
        settings.ScreenshotFolder = Path.Combine(AppPaths.Documents, "My Games", "FINAL FANTASY XI");
        return settings;
    }

    public static void WriteFirstStartSettings(PolRegion region)
    {
        try
        {
            // Existing installs with all core values present are left alone, so the first-start
            // settings never overwrite a user's choices.
            if (!FfxiRegistry.NeedsFirstStart(region))
            {
                return;
            }

            var written = FfxiRegistry.WriteFirstStart(region);
            var (w, h) = Display.Primary();
            Log.Information("FINAL FANTASY XI first-start settings: {Count} values written for a {W}x{H} display", written, w, h);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not write the FINAL FANTASY XI first-start settings");
        }
    }

    /// <summary>Rounds a scale to 5% steps.</summary>
    public static double SnapMenuScale(double scale) => Math.Round(scale * 20) / 20;

    /// <summary>
    /// A scale of 1 or less yields (0, 0), which MenuScale reads back as no menu resolution and a
    /// scale of 1.
    /// </summary>
    public static (int Width, int Height) MenuResolution(int width, int height, double scale) => scale > 1
        ? ((int)Math.Round(width / scale), (int)Math.Round(height / scale))
        : (0, 0);

    /// <summary>The scale the client will apply: 1 when no menu resolution is set.</summary>
    public static double MenuScale(int height, int uiWidth, int uiHeight) => uiWidth > 0 && uiHeight > 0
        ? SnapMenuScale((double)height / uiHeight)
        : 1;

    /// <summary>The largest menu scale, in 5% steps and at least 1, at which 512 pixels fit the smaller screen side.</summary>
    public static double MaxMenuScale(int width, int height)
        => Math.Max(1, Math.Min(width, height) * 20 / 512 / 20d);
}
