/*
 * Holds one named launch profile's settings and moves them to and from a "profile" XML element.
 * FromXml reads each known child through the Parse helpers, which fall back to a default on
 * missing or unreadable text. Children outside Known or in a namespace, and attributes other than
 * name and namespace declarations, are copied into the unknown lists. ToXml writes them back after
 * the known settings, so XML this class does not understand survives a round trip. ToXml leaves
 * out many settings that sit at their default, and FormatFloat rounds floats before writing.
 */
using System.Globalization;
using System.Xml.Linq;

using Provenance.Common.PolFormat;

namespace Provenance.Common.Game.Windower;

public sealed class WindowerProfile
{
    public const string DefaultExecutable = "pol.exe";

    public PolRegion? Region { get; set; } = null;

    public string Name { get; internal set; } = "";

    private WindowerKey consoleKey = WindowerKeys.Insert;

    public WindowerKey ConsoleKey
    {
        get => consoleKey;
        // A null key becomes Insert, and every key is stored as whatever WindowerKeys.Canonical
        // returns for it.
        set => consoleKey = WindowerKeys.Canonical(value ?? WindowerKeys.Insert);
    }

    public string? InitCommand { get; set; } = null;

    public WindowerWindowMode WindowMode { get; set; }

    /// <summary>
    /// ToXml writes these only as a pair, when both are positive.
    /// </summary>
    public int Width { get; set; } = 0;
    public int Height { get; set; } = 0;

    public int MipMapLevel { get; set; } = 0;

    public float Gamma { get; set; } = 0f;

    public float UIScale { get; set; } = 1f;

    public bool HardwareMouse { get; set; } = true;

    private float superSampling = 1f;

    /// <summary>Values of 0 or less read as 1.0</summary>
    public float SuperSampling
    {
        get => superSampling <= 0f ? 1f : superSampling;
        // The raw value is stored unchanged and only the getter maps it, so ToXml, which reads the
        // getter, writes nothing for 0 or less.
        set => superSampling = value;
    }

    public bool BumpMapping { get; set; } = false;

    public bool Sound { get; set; } = true;

    public bool AlwaysPlaySound { get; set; } = true;

    public bool AlwaysEnableGamepad { get; set; } = true;

    public bool AllowWinKey { get; set; } = false;

    public bool IncreaseAccountLimit { get; set; } = false;

    public bool EnableFastLogin { get; set; } = false;

    public bool PreventBackgroundThrottling { get; set; } = false;

    private string args = "";
    public string Args
    {
        get => args;
        // Null becomes empty, so ToXml can read Args.Length directly.
        set => args = value ?? "";
    }

    private string executable = DefaultExecutable;

    public string Executable
    {
        get => executable;
        set => executable = value ?? DefaultExecutable;
    }

    /// <summary>Elements and attributes not read into a property, kept rather than dropped</summary>
    public List<XElement> UnknownElements { get; private set; } = [];
    public List<XAttribute> UnknownAttributes { get; private set; } = [];

    public WindowerProfile Clone()
    {
        // MemberwiseClone would share the two lists, so they are replaced with lists of fresh
        // XElement and XAttribute copies, letting the copy's unknown XML change without touching
        // this profile.
        var copy = (WindowerProfile)MemberwiseClone();
        copy.UnknownElements = [.. UnknownElements.Select(e => new XElement(e))];
        copy.UnknownAttributes = [.. UnknownAttributes.Select(a => new XAttribute(a))];
        return copy;
    }

    private static readonly (PolRegion Region, string Name)[] RegionNames =
        [(PolRegion.Japan, "JP"), (PolRegion.UnitedStates, "US"), (PolRegion.Europe, "EU")];

    /// <summary>
    /// First throws for a region missing from RegionNames.
    /// </summary>
    public static string RegionName(PolRegion region) => RegionNames.First(r => r.Region == region).Name;

    /// <summary>
    /// With no match, FirstOrDefault gives the default tuple whose Name is null, so a missing or
    /// unlisted name such as "AU" yields null, while "eu" yields Europe.
    /// </summary>
    private static PolRegion? RegionFrom(string? name) => RegionNames.FirstOrDefault(
        r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Name: not null } r ? r.Region : null;

    /// <summary>The elements read into properties, every other being kept, unread, in <see cref="UnknownElements"/></summary>
    private static readonly HashSet<string> Known =
    [
        "region",
        "consolekey",
        "initcommand",
        "windowmode",
        "width",
        "height",
        "mipmaplevel",
        "gamma",
        "uiscale",
        "hardwaremouse",
        "supersampling",
        "bumpmapping",
        "sound",
        "alwaysplaysound",
        "alwaysenablegamepad",
        "allowwinkey",
        "increaseaccountlimit",
        "enablefastlogin",
        "preventbackgroundthrottling",
        "args",
        "executable",
    ];

    internal static WindowerProfile FromXml(XElement e)
    {
        // Text of the first child with that name in no namespace, or null when there is none.
        string? el(string n) => (string?)e.Element(n);

        var p = new WindowerProfile
        {
            Name = ((string?)e.Attribute("name") ?? "").Trim(),

            Region = RegionFrom(el("region")),
            ConsoleKey = WindowerKeys.Find(el("consolekey")) ?? WindowerKeys.Insert,
            InitCommand = el("initcommand"),
            WindowMode = Parse.Enum(el("windowmode"), WindowerWindowMode.BorderlessWindow),
            Width = Parse.Int(el("width"), 0),
            Height = Parse.Int(el("height"), 0),
            MipMapLevel = Parse.Int(el("mipmaplevel"), 0),
            Gamma = Parse.Float(el("gamma"), 0f),
            UIScale = Parse.Float(el("uiscale"), 1f),
            HardwareMouse = Parse.Bool(el("hardwaremouse"), true),
            SuperSampling = Parse.Float(el("supersampling"), 1f),
            BumpMapping = Parse.Bool(el("bumpmapping"), false),
            Sound = Parse.Bool(el("sound"), true),
            AlwaysPlaySound = Parse.Bool(el("alwaysplaysound"), true),
            AlwaysEnableGamepad = Parse.Bool(el("alwaysenablegamepad"), true),
            AllowWinKey = Parse.Bool(el("allowwinkey"), false),
            IncreaseAccountLimit = Parse.Bool(el("increaseaccountlimit"), false),
            EnableFastLogin = Parse.Bool(el("enablefastlogin"), false),
            PreventBackgroundThrottling = Parse.Bool(el("preventbackgroundthrottling"), false),
            Executable = el("executable") ?? DefaultExecutable,
            Args = el("args") ?? "",
        };

        // A second child with a known name is neither read nor kept.
        foreach (var c in e.Elements())
            if (!Known.Contains(c.Name.LocalName) || c.Name.Namespace != XNamespace.None)
                p.UnknownElements.Add(new XElement(c));

        foreach (var a in e.Attributes())
            if (a.Name != "name" && !a.IsNamespaceDeclaration)
                p.UnknownAttributes.Add(new XAttribute(a));

        return p;
    }

    internal XElement ToXml()
    {
        var p = new XElement("profile", new XAttribute("name", Name));

        if (Region is { } region)
            p.Add(new XElement("region", RegionName(region)));

        // Adds a child element only when the condition holds.
        void when(bool when, string name, string value)
        {
            if (when)
                p.Add(new XElement(name, value));
        }

        // The console key is written even at its default.
        when(true, "consolekey", ConsoleKey.Name);
        when(InitCommand != null, "initcommand", InitCommand!);
        // Only the enum value numbered 0 is left out.
        when(WindowMode != 0, "windowmode", WindowMode.ToString());

        // A width of 1920 with a height of 0 writes neither, and both read back as 0.
        var resized = Width > 0 && Height > 0;
        when(resized, "width", Width.ToString(CultureInfo.InvariantCulture));
        when(resized, "height", Height.ToString(CultureInfo.InvariantCulture));
        when(MipMapLevel > 0, "mipmaplevel", MipMapLevel.ToString(CultureInfo.InvariantCulture));
        when(Gamma != 0f, "gamma", FormatFloat(Gamma));
        // NaN passes this test and is written; 0 or below is left out and reads back as 1, while
        // the default of 1 is written.
        when(!(UIScale <= 0f), "uiscale", FormatFloat(UIScale));
        when(!HardwareMouse, "hardwaremouse", "false");
        when(SuperSampling != 1f, "supersampling", FormatFloat(SuperSampling));
        when(BumpMapping, "bumpmapping", "true");
        when(!Sound, "sound", "false");
        when(!AlwaysPlaySound, "alwaysplaysound", "false");
        when(!AlwaysEnableGamepad, "alwaysenablegamepad", "false");
        when(AllowWinKey, "allowwinkey", "true");
        when(IncreaseAccountLimit, "increaseaccountlimit", "true");
        when(EnableFastLogin, "enablefastlogin", "true");
        when(PreventBackgroundThrottling, "preventbackgroundthrottling", "true");
        when(Args.Length > 0, "args", Args);
        // The comparison is ordinal, so "POL.EXE" is written.
        when(Executable != DefaultExecutable, "executable", Executable);

        // Copies are added so the stored items stay unparented and ToXml can run again.
        foreach (var a in UnknownAttributes)
            p.Add(new XAttribute(a));
        foreach (var c in UnknownElements)
            p.Add(new XElement(c));

        return p;
    }

    /// <summary>Writes a float rounded to 7 significant digits</summary>
    public static string FormatFloat(float v)
    {
        // Negative zero also equals 0f and is written as "0".
        if (v == 0f)
                return "0";
        // Infinity and NaN are written as the invariant symbols Parse.Float checks for.
        if (!float.IsFinite(v))
                return v.ToString(CultureInfo.InvariantCulture);

        // Rounding may carry into a new leading digit, in which case the exponent goes up by one.
        var exact = ((double)v).ToString("E30", CultureInfo.InvariantCulture);

        var negative = exact[0] == '-';
        // The 32 characters after any sign are a digit, a point and 30 digits; dropping the point
        // leaves 31 significant digits.
        var digits = exact.Substring(negative ? 1 : 0, 32).Remove(1, 1);
        // The exponent text such as "-001" parses to -1.
        var power = int.Parse(exact.AsSpan(exact.IndexOf('E') + 1), CultureInfo.InvariantCulture);

        // 0.1f is exactly 1.00000001490116...E-001: the first seven digits give 1000000, the
        // eighth is 0, so nothing rounds up.
        var r = long.Parse(digits[..7], CultureInfo.InvariantCulture) + (digits[7] >= '5' ? 1 : 0);
        // For example 9999999 with a following 5 becomes 10000000, which is shortened to 1000000
        // with the exponent raised by one.
        if (r == 10_000_000)
        {
            r = 1_000_000;
            power++;
        }

        var s = r.ToString(CultureInfo.InvariantCulture);
        // Rebuilds a decimal such as "1.000000E-1", and G7 prints it without trailing zeros as
        // "0.1".
        var tidy = double.Parse($"{(negative ? "-" : "")}{s[0]}.{s[1..]}E{power}", CultureInfo.InvariantCulture);
        return tidy.ToString("G7", CultureInfo.InvariantCulture);
    }

    /// <summary>Unknown values keep the default</summary>
    internal static class Parse
    {
        /// <summary>
        /// Only a name matching case-insensitively is used, so null or a numeric string such as "2"
        /// gives def.
        /// </summary>
        public static T Enum<T>(string? s, T def) where T : struct, System.Enum =>
            System.Enum.GetNames<T>().FirstOrDefault(
                n => n.Equals(s, StringComparison.OrdinalIgnoreCase)) is { } name
                ? System.Enum.Parse<T>(name)
                : def;

        /// <summary>
        /// Null, non-numeric or out-of-range text gives def.
        /// </summary>
        public static int Int(string? s, int def) => int.TryParse(s, out var v) ? v : def;

        /// <summary>
        /// Only "true" or "false" in any case are read, and anything else gives def.
        /// </summary>
        public static bool Bool(string? s, bool def) => bool.TryParse(s, out var v) ? v : def;

        public static float Float(string? s, float def)
        {
            if (s == null)
                return def;

            var t = s.Trim();
            var n = NumberFormatInfo.InvariantInfo;
            // The non-finite symbols are matched first because the TryParse below rejects a
            // non-finite result.
            if (t == n.PositiveInfinitySymbol)
                return float.PositiveInfinity;
            if (t == n.NegativeInfinitySymbol)
                return float.NegativeInfinity;
            if (t == n.NaNSymbol)
                return float.NaN;

            // A finite double beyond float range casts to infinity and is rejected, so "1e39"
            // gives def.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
                && double.IsFinite(d)
                && (float)d is { } f && !float.IsInfinity(f)
                    ? f
                    : def;
        }
    }
}
