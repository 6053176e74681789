namespace Provenance.Common.Game;

/// <summary>
/// One value in the client's registry settings, and whether Ashita and Windower keep it.
/// </summary>
public abstract class FfxiValue
{
    /// <summary>
    /// The name in the registry key. It must be unique in FfxiValues.All, since Find takes the
    /// first match.
    /// </summary>
    public required string Name { get; init; }
    public bool Ashita { get; init; }
    public bool Windower { get; init; }
}

/// <summary>
/// An integer value, read and written through the settings it belongs to.
/// </summary>
public class IntValue : FfxiValue
{
    /// <summary>Brings a value into the range the client accepts.</summary>
    public Func<int, int> Range { get; init; } = v => v;
    /// <summary>
    /// For brightness the int is the bit pattern of the float.
    /// </summary>
    public required Func<FfxiSettings, int> Get { get; init; }
    public required Action<FfxiSettings, int> Set { get; init; }
    /// <summary>
    /// The range Ashita accepts, when it differs from <see cref="Range"/>.
    /// </summary>
    public Func<int, int>? AshitaRange { get; init; }
    /// <summary>When set, the number is what <see cref="Range"/> makes of the stored one, not the stored one.</summary>
    public bool ReadsInRange { get; init; }
    /// <summary>When set, the original number is brought into range before it is compared on saving.</summary>
    public bool KeepsStored { get; init; }
    /// <summary>The value that is always written together with this one.</summary>
    public string? Partner { get; init; }

    /// <summary>
    /// Falls back to Range when there is no Ashita range. For 0000, Range leaves the number as it
    /// is, while this clamps it to 0 to 6.
    /// </summary>
    public int AshitaClamp(int v) => (AshitaRange ?? Range)(v);
}

/// <summary>The brightness, kept as the float the client reads rather than an integer.</summary>
public sealed class BrightnessValue : IntValue;

/// <summary>An integer the client needs with one fixed value: written only when missing.</summary>
public sealed class FixedValue : FfxiValue
{
    /// <summary>
    /// Written as a DWORD and only when missing, so a stored value that differs is kept.
    /// </summary>
    public required int Value { get; init; }
}

/// <summary>
/// A string value, stored as REG_SZ. A missing one reads as an empty string.
/// </summary>
public sealed class TextValue : FfxiValue
{
    public required Func<FfxiSettings, string> Get { get; init; }
    public required Action<FfxiSettings, string> Set { get; init; }
}

/// <summary>The controller modes as a comma-separated list.</summary>
public sealed class PadValue : FfxiValue;

/// <summary>
/// A value the client keeps to itself: left where it is, and never read or changed
/// by this program.
/// </summary>
public sealed class OpaqueValue : FfxiValue;

/// <summary>
/// Loading, filling and saving are all driven by this table, so a value left out of it is never
/// read or written.
/// </summary>
public static class FfxiValues
{
    /// <summary>Every value in the client's settings key, in registry order.</summary>
    public static readonly IReadOnlyList<FfxiValue> All =
    [
        Int("0000", s => s.DrawDistanceMip, (s, v) => s.DrawDistanceMip = v, ashitaRange: Clamp(0, 6), ashita: true, windower: true),
        Int("0001", s => s.Width, (s, v) => s.Width = v, partner: "0002", ashita: true, windower: true),
        Int("0002", s => s.Height, (s, v) => s.Height = v, ashita: true, windower: true),
        Int("0003", s => s.BgWidth, (s, v) => s.BgWidth = v, partner: "0004", ashita: true, windower: true),
        Int("0004", s => s.BgHeight, (s, v) => s.BgHeight = v, ashita: true, windower: true),
        Int("0007", s => s.Sound, (s, v) => s.Sound = v, ashita: true, windower: true),
        Int("0011", s => s.Vegetation, (s, v) => s.Vegetation = v, range: Clamp(0, 2), ashita: true),
        Int("0017", s => s.EnhancedShading, (s, v) => s.EnhancedShading = v, ashita: true, windower: true),
        Int("0018", s => s.Textures, (s, v) => s.Textures = v, range: Clamp(0, 2), ashita: true),
        Int("0019", s => s.Maps2D, (s, v) => s.Maps2D = v, range: Clamp(0, 1), ashita: true),
        Fixed("0020", 1),
        Int("0021", s => s.HardwareMouse, (s, v) => s.HardwareMouse = v, ashita: true, windower: true),
        Int("0022", s => s.OpeningMovie, (s, v) => s.OpeningMovie = v, ashita: true),
        Int("0023", s => s.SimpleCharSelect, (s, v) => s.SimpleCharSelect = v, ashita: true),
        Fixed("0024", 0),
        new BrightnessValue
        {
            Name = "0028",
            Get = s => BitConverter.SingleToInt32Bits(s.Brightness),
            Set = (s, v) => s.Brightness = BitConverter.Int32BitsToSingle(v),
            Ashita = true,
            Windower = true,
        },
        Int("0029", s => s.SoundEffects, (s, v) => s.SoundEffects = v, range: Clamp(12, 20), ashita: true),
        Fixed("0030", 0),
        Fixed("0031", 1002740646),
        Fixed("0032", 0),
        Fixed("0033", 0),
        Int("0034", s => s.WindowMode, (s, v) => s.WindowMode = v,
            range: FfxiSettings.KnownWindowMode, ashita: true, windower: true,
            keepsStored: true, readsInRange: true),
        Int("0035", s => s.BackgroundSound, (s, v) => s.BackgroundSound = v, ashita: true, windower: true),
        Int("0036", s => s.Fonts, (s, v) => s.Fonts = v, range: Clamp(0, 2), ashita: true),
        Int("0037", s => s.UiWidth, (s, v) => s.UiWidth = v, partner: "0038", ashita: true, windower: true),
        Int("0038", s => s.UiHeight, (s, v) => s.UiHeight = v, ashita: true, windower: true),
        Fixed("0039", 1),
        Int("0040", s => s.GraphicsFix, (s, v) => s.GraphicsFix = v, ashita: true),
        Fixed("0041", 0),
        new TextValue { Name = "0042", Get = s => s.ScreenshotFolder, Set = (s, v) => s.ScreenshotFolder = v, Ashita = true },
        Int("0043", s => s.FullResScreenshots, (s, v) => s.FullResScreenshots = v, ashita: true),
        Int("0044", s => s.KeepAspect, (s, v) => s.KeepAspect = v, ashita: false),
        Int("0045", s => s.LegacySettings, (s, v) => s.LegacySettings = v, ashita: false),
        new OpaqueValue { Name = "padexsin000", Ashita = true },
        new OpaqueValue { Name = "padguid000", Ashita = true },
        new PadValue { Name = "padmode000", Ashita = true, Windower = true },
        new OpaqueValue { Name = "padsin000", Ashita = true },
    ];

    /// <summary>
    /// Both ends are inclusive, so Clamp(12, 20) turns 25 into 20 and 5 into 12.
    /// </summary>
    private static Func<int, int> Clamp(int min, int max) => v => Math.Clamp(v, min, max);

    /// <summary>
    /// By default Ashita keeps the value, Windower doesn't, and there is no range. Only 0044 and
    /// 0045 pass ashita as false.
    /// </summary>
    private static IntValue Int(string name, Func<FfxiSettings, int> get, Action<FfxiSettings, int> set,
        Func<int, int>? range = null, bool windower = false, bool ashita = true, string? partner = null,
        Func<int, int>? ashitaRange = null, bool readsInRange = false, bool keepsStored = false) => new()
        {
            Name = name,
            Get = get,
            Set = set,
            Range = range ?? (v => v),
            AshitaRange = ashitaRange,
            Ashita = ashita,
            Windower = windower,
            Partner = partner,
            ReadsInRange = readsInRange,
            KeepsStored = keepsStored,
        };

    private static FixedValue Fixed(string name, int value) => new() { Name = name, Value = value };

    /// <summary>
    /// Throws InvalidOperationException when no value has the name.
    /// </summary>
    public static FfxiValue Find(string name) => All.First(v => v.Name == name);

    /// <summary>True for an integer that only travels with another (0002, 0004, 0038).</summary>
    public static bool IsSecond(IntValue v) => All.OfType<IntValue>().Any(i => i.Partner == v.Name);

    /// <summary>
    /// A partner name must name an IntValue in All, or Find or the cast throws. The pairs are 0001
    /// with 0002, 0003 with 0004, and 0037 with 0038.
    /// </summary>
    public static IntValue? Partner(IntValue v) => v.Partner is { } name ? (IntValue)Find(name) : null;
}
