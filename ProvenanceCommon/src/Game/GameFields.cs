using Provenance.Common.Game.Ashita;

namespace Provenance.Common.Game;

/// <summary>
/// The user-facing game settings, each under its own name, with how to tell whether one
/// settings value of it differs from another's and how to copy it across.
///
/// <see cref="Changed" /> lists the settings that differ and <see cref="With" /> copies chosen
/// ones into another set of settings.
/// </summary>
public static class GameFields
{
    /// <summary>
    /// Each value is the constant's own name, so renaming one changes the string that Changed
    /// returns and With expects.
    /// </summary>
    public const string Resolution = nameof(Resolution),
        WindowMode = nameof(WindowMode),
        UiSize = nameof(UiSize),
        Brightness = nameof(Brightness),
        RenderSize = nameof(RenderSize),
        KeepAspect = nameof(KeepAspect),
        Textures = nameof(Textures),
        Fonts = nameof(Fonts),
        Maps = nameof(Maps),
        Vegetation = nameof(Vegetation),
        DistantTextures = nameof(DistantTextures),
        EnhancedShading = nameof(EnhancedShading),
        Sound = nameof(Sound),
        SoundEffects = nameof(SoundEffects),
        BackgroundSound = nameof(BackgroundSound),
        Pad = nameof(Pad),
        PadForceFeedback = nameof(PadForceFeedback),
        PadSlider = nameof(PadSlider),
        PadHat = nameof(PadHat),
        PadBackground = nameof(PadBackground),
        PadXInput = nameof(PadXInput),
        OpeningMovie = nameof(OpeningMovie),
        FullResScreenshots = nameof(FullResScreenshots),
        ScreenshotFolder = nameof(ScreenshotFolder),
        LegacySettings = nameof(LegacySettings),
        HardwareMouse = nameof(HardwareMouse),
        SimpleCharSelect = nameof(SimpleCharSelect),
        GraphicsFix = nameof(GraphicsFix);

    /// <summary>
    /// Same compares two settings; Copy takes the value from its first argument into its second.
    /// </summary>
    sealed record Field(
        Func<FfxiSettings, FfxiSettings, bool> Same,
        Action<FfxiSettings, FfxiSettings> Copy);

    static Field Int(Func<FfxiSettings, int> get, Action<FfxiSettings, int> set) => new(
        (a, b) => get(a) == get(b),
        (f, t) => set(t, get(f)));

    /// <summary>
    /// One entry of the controller mask, compared and copied on its own so the other entries
    /// are left as they are.
    /// </summary>
    static Field PadBit(int i) => new(
        (a, b) => Bit(a, i) == Bit(b, i),
        (f, t) =>
        {
            // Padded always returns a new array, so the write below never reaches the array t held
            // before. It also grows a mask shorter than six, so any index from 0 to 5 can be set.
            t.PadMode = Padded(t.PadMode);
            t.PadMode[i] = Bit(f, i);
        });

    /// <summary>
    /// A short mask reads as 0 past its end, so a missing entry and an explicit 0 compare as the
    /// same.
    /// </summary>
    static int Bit(FfxiSettings s, int i) => i < s.PadMode.Length ? s.PadMode[i] : 0;

    /// <summary>A copy at least six long, filled out with zeros</summary>
    static int[] Padded(int[] pad)
    {
        if (pad.Length >= 6)
            return (int[])pad.Clone();

        // For example a mask of 4 entries gets 2 zeros added, giving 6.
        return [.. pad, .. new int[6 - pad.Length]];
    }

    /// <summary>
    /// Int fields compare exactly and ScreenshotFolder compares as a case-sensitive ordinal string.
    /// Brightness rounds before comparing, so 1.04 and 1.0 count as the same, yet the copy still
    /// takes the unrounded value.
    /// </summary>
    static readonly Dictionary<string, Field> Table = new()
    {
        [Resolution] = new(
            (a, b) => (a.Width, a.Height) == (b.Width, b.Height),
            (f, t) => (t.Width, t.Height) = (f.Width, f.Height)),

        [WindowMode] = Int(s => s.WindowMode, (s, v) => s.WindowMode = v),

        [UiSize] = new(
            (a, b) => (a.UiWidth, a.UiHeight) == (b.UiWidth, b.UiHeight),
            (f, t) => (t.UiWidth, t.UiHeight) = (f.UiWidth, f.UiHeight)),

        // Compared to one decimal place because that's all the setting stores
        [Brightness] = new(
            (a, b) => MathF.Round(a.Brightness, 1) == MathF.Round(b.Brightness, 1),
            (f, t) => t.Brightness = f.Brightness),

        [RenderSize] = new(
            (a, b) => (a.BgWidth, a.BgHeight) == (b.BgWidth, b.BgHeight),
            (f, t) => (t.BgWidth, t.BgHeight) = (f.BgWidth, f.BgHeight)),

        [KeepAspect] = Int(s => s.KeepAspect, (s, v) => s.KeepAspect = v),

        [Textures] = Int(s => s.Textures, (s, v) => s.Textures = v),
        [Fonts] = Int(s => s.Fonts, (s, v) => s.Fonts = v),
        [Maps] = Int(s => s.Maps2D, (s, v) => s.Maps2D = v),
        [Vegetation] = Int(s => s.Vegetation, (s, v) => s.Vegetation = v),
        [DistantTextures] = Int(s => s.DrawDistanceMip, (s, v) => s.DrawDistanceMip = v),
        [EnhancedShading] = Int(s => s.EnhancedShading, (s, v) => s.EnhancedShading = v),

        [Sound] = Int(s => s.Sound, (s, v) => s.Sound = v),
        [SoundEffects] = Int(s => s.SoundEffects, (s, v) => s.SoundEffects = v),
        [BackgroundSound] = Int(s => s.BackgroundSound, (s, v) => s.BackgroundSound = v),

        // The controller mask, one entry each
        [Pad] = PadBit(0),
        [PadForceFeedback] = PadBit(1),
        [PadSlider] = PadBit(2),
        [PadHat] = PadBit(3),
        [PadBackground] = PadBit(4),
        [PadXInput] = PadBit(5),

        [OpeningMovie] = Int(s => s.OpeningMovie, (s, v) => s.OpeningMovie = v),

        [FullResScreenshots] = Int(s => s.FullResScreenshots, (s, v) => s.FullResScreenshots = v),

        [ScreenshotFolder] = new(
            (a, b) => a.ScreenshotFolder == b.ScreenshotFolder,
            (f, t) => t.ScreenshotFolder = f.ScreenshotFolder),

        [LegacySettings] = Int(s => s.LegacySettings, (s, v) => s.LegacySettings = v),
        [HardwareMouse] = Int(s => s.HardwareMouse, (s, v) => s.HardwareMouse = v),
        [SimpleCharSelect] = Int(s => s.SimpleCharSelect, (s, v) => s.SimpleCharSelect = v),
        [GraphicsFix] = Int(s => s.GraphicsFix, (s, v) => s.GraphicsFix = v),
    };

    /// <summary>The settings that apply under Windower</summary>
    public static readonly IReadOnlySet<string> Windower = new HashSet<string>
    {
        Resolution,
        WindowMode,
        UiSize,
        Brightness,
        RenderSize,
        DistantTextures,
        EnhancedShading,
        Sound,
        BackgroundSound,
        HardwareMouse,
        PadBackground,
    };

    /// <summary>
    /// The settings that apply under Ashita: everything except the aspect correction and the
    /// legacy settings
    /// </summary>
    public static readonly IReadOnlySet<string> Ashita = Table.Keys
        .Except([KeepAspect, LegacySettings])
        .ToHashSet();

    /// <summary>The settings, in <paramref name="edited" />'s values, that differ from <paramref name="original" />'s</summary>
    public static List<string> Changed(
        FfxiSettings edited, FfxiSettings original) => Table
        .Where(kv => !kv.Value.Same(edited, original))
        .Select(kv => kv.Key)
        .ToList();

    /// <summary>A copy of <paramref name="into" /> with <paramref name="fields" /> taken from <paramref name="from" /></summary>
    public static FfxiSettings With(
        FfxiSettings into,
        FfxiSettings from,
        IEnumerable<string> fields)
    {
        // The copying works on a clone, so into itself is never changed.
        var s = into.Clone();
        // Fields are copied in the order given. A name not in the table throws
        // KeyNotFoundException, and a repeated name just copies again.
        foreach (var name in fields)
            Table[name].Copy(from, s);

        return s;
    }
}
