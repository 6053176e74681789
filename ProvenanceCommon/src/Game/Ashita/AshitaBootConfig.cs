using System.Globalization;

namespace Provenance.Common.Game.Ashita;

/// The boot ini Ashita reads at every launch: the launcher name, the boot script, the PlayOnline
/// plugins and the game settings it hands to the client.
public sealed class AshitaBootConfig
{
    private const string Launcher = "ashita.launcher";
    private const string Boot = "ashita.boot";
    private const string PolPluginSection = "ashita.polplugins";
    private const string Registry = "ffxi.registry";

    public AshitaBootConfig(AshitaIniFile ini) => Ini = ini;
    public AshitaIniFile Ini { get; }

    public static AshitaBootConfig Load(string path) => new(AshitaIniFile.Load(path));
    public void Save(string path) => Ini.Save(path);

    /// The launcher name; null removes the entry.
    public string? Name { get => Ini.Get(Launcher, "name"); set => SetText(Launcher, "name", value); }

    public string? Script { get => Ini.Get(Boot, "script"); set => SetText(Boot, "script", value); }
    public string? ScriptArgs { get => Ini.Get(Boot, "args"); set => SetText(Boot, "args", value); }

    /// The PlayOnline plugins listed in the section, commented lines skipped and each name once.
    /// A plugin is on when its value is 1.
    public IReadOnlyList<AshitaPolPlugin> PolPlugins => Ini.Entries(PolPluginSection)
        .Where(e => !e.Name.StartsWith('#'))
        .DistinctBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
        .Select(e => new AshitaPolPlugin(e.Name, Ini.Get(PolPluginSection, e.Name) == "1"))
        .ToList();

    /// Turns a plugin on or off. A name that isn't a plain file name is refused rather than letting
    /// an escaping path into the section.
    public void SetPolPlugin(string name, bool on)
    {
        // The length test comes first so name[0] never reads past an empty name; "a/b" or "../x"
        // is refused.
        if (name.Length == 0 || name[0] == '.' || name.Contains("..") || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
            throw Shown.Mark(new ArgumentException($"Ashita can't load a PlayOnline plugin called \"{name}\"."));

        Ini.Set(PolPluginSection, name, on ? "1" : "0");
    }

    /// <summary>
    /// NaN and infinities become 0 rather than being clamped; 1.5 becomes 1 and -3 becomes -1.
    /// </summary>
    private static float InRange(float brightness) => float.IsFinite(brightness) ? Math.Clamp(brightness, -1f, 1f) : 0f;

    // An unset entry: absent or -1.
    private static bool Unset(string? v) => v is null || ToInt(v) == -1;

    /// The live entries over the account's last windows settings.
    public FfxiSettings ReadGame(FfxiSettings windows)
    {
        // A clone, so the caller's settings stay untouched and unset entries keep its values.
        var s = windows.Clone();
        foreach (var v in FfxiValues.All.Where(v => v.Ashita))
        {
            var live = Ini.Get(Registry, v.Name);
            switch (v)
            {
                // Stored as the raw float bits, pulled back into range.
                case BrightnessValue b when !Unset(live):
                    // A raw entry of 1069547520 is 1.5f, which is clamped and stored as
                    // 1065353216, the bits of 1.0f.
                    b.Set(s, BitConverter.SingleToInt32Bits(InRange(BitConverter.Int32BitsToSingle(ToInt(live!)))));
                    break;
                case IntValue i when !Unset(live):
                    // An empty entry isn't unset: it reads as 0 and is clamped.
                    i.Set(s, i.AshitaClamp(ToInt(live!)));
                    break;
                // An empty or unset ("-1") line leaves the remembered value alone; a comma list starting
                // with -1 is still a real pad.
                case TextValue or PadValue when !string.IsNullOrEmpty(live) && (!live.StartsWith("-1", StringComparison.Ordinal) || live.StartsWith("-1,", StringComparison.Ordinal)):
                    // Any other value beginning with -1, such as -15, also counts as unset.
                    if (v is TextValue tv)
                        tv.Set(s, live!);
                    else
                        s.PadMode = Pad(live!, windows.PadMode);
                    break;
            }
        }
        return s;
    }

    // Six comma-separated slots; a missing or non-numeric slot takes the remembered pad's value, then 0.
    private static int[] Pad(string v, int[] fallback)
    {
        var parts = v.Split(',');
        var pad = new int[6];
        // Slots past the sixth are ignored; "1,x" with a remembered pad of [5,6] gives
        // [1,6,0,0,0,0].
        for (var i = 0; i < pad.Length; i++)
            pad[i] = i < parts.Length && int.TryParse(parts[i].Trim(), out var n) ? n : i < fallback.Length ? fallback[i] : 0;

        return pad;
    }

    /// Writes the settings into the registry section; brightness goes in as the raw bits of its
    /// clamped float.
    public void WriteGame(FfxiSettings s)
    {
        // An empty screenshot folder is written as unset; a value the ini would reject stops here.
        var unset = string.IsNullOrEmpty(s.ScreenshotFolder) ? "-1" : s.ScreenshotFolder;
        // Checked before the loop, so a rejected folder leaves every entry unwritten.
        if (Ini.ValueProblem(Registry, "0042", unset) is { } bad)
            throw Shown.Mark(new ArgumentException(bad));

        foreach (var v in FfxiValues.All.Where(v => v.Ashita))
        {
            switch (v)
            {
                case BrightnessValue b:
                    SetInt(Registry, b.Name, BitConverter.SingleToInt32Bits(InRange(s.Brightness)));
                    break;
                case IntValue i:
                    // A stored value that maps to the same clamped value is kept as it is.
                    var stored = i.AshitaClamp(i.Get(s));
                    // An entry reading -1 is never kept; it gets the clamped number.
                    if (i.KeepsStored && Ini.Get(Registry, i.Name) is { } kept && ToInt(kept) != -1 && i.Range(ToInt(kept)) == stored)
                        break;

                    SetInt(Registry, i.Name, stored);
                    break;
                case TextValue:
                    // Every text entry takes the screenshot folder, or -1 when that is empty.
                    SetText(Registry, v.Name, unset);
                    break;
                case PadValue:
                    // A null or empty pad is written as -1.
                    SetText(Registry, v.Name, s.PadMode is { Length: > 0 } pad ? string.Join(",", pad) : "-1");
                    break;
                // An existing opaque entry is never rewritten; only an absent or empty one is
                // seeded with -1.
                case OpaqueValue when string.IsNullOrEmpty(Ini.Get(Registry, v.Name)):
                    SetText(Registry, v.Name, "-1");
                    break;
            }
        }
    }

    private void SetText(string section, string key, string? value)
    {
        if (value is null)
        {
            Ini.Remove(section, key);
            return;
        }
        Ini.Set(section, key, value);
    }

    // An entry that already reads as the same number keeps its spelling.
    private void SetInt(string section, string key, int value)
    {
        var current = Ini.Get(section, key);
        // A stored "0x20" stays as written when the new value is 32.
        SetText(section, key, current is not null && ToInt(current) == value ? current : value.ToString(CultureInfo.InvariantCulture));
    }

    internal static int ToInt(string v) => (int)Number(v);

    // How the game reads a number: leading whitespace, a sign, then base prefixes. "+100" is 100 and "0200" is 128;
    // "0x20" is 32. Overflow saturates to the bounds.
    private static long Number(string v)
    {
        var i = 0;
        while (i < v.Length && v[i] is ' ' or '\t' or '\n' or '\v' or '\f' or '\r')
            i++;

        // The index moves past the sign only when there is one.
        var negative = i < v.Length && v[i] is '+' or '-' && v[i++] == '-';
        var radix = 10;
        // A "0x" prefix counts only when a hex digit follows; "0xg" reads as octal 0, stopping at
        // the x.
        if (i + 2 < v.Length && v[i] == '0' && v[i + 1] is 'x' or 'X' && Uri.IsHexDigit(v[i + 2]))
        {
            radix = 16; i += 2;
        }
        else if (i < v.Length && v[i] == '0')
            radix = 8;

        ulong magnitude = 0;
        var overflow = false;
        while (i < v.Length)
        {
            // Any other character maps to the radix and ends the number: "12ab" is 12 and octal
            // "09" is 0.
            var d = char.IsAsciiDigit(v[i]) ? v[i] - '0' : char.IsAsciiLetter(v[i]) ? (char.ToLowerInvariant(v[i]) - 'a') + 10 : radix;
            if (d >= radix) break;
            // Once overflowed, remaining digits are still consumed but the magnitude stays frozen.
            if (magnitude > (ulong.MaxValue - (uint)d) / (uint)radix)
                overflow = true;
            else
                magnitude = magnitude * (uint)radix + (uint)d;
            i++;
        }
        if (negative)
            return !overflow && magnitude <= (ulong)long.MaxValue + 1 ? -(long)magnitude : long.MinValue;

        return !overflow && magnitude <= long.MaxValue ? (long)magnitude : long.MaxValue;
    }

    /// The registry entries the game settings occupy, opaque values left out.
    internal static readonly IReadOnlyList<string> GameValues =
    [
        .. FfxiValues.All.Where(v => v.Ashita && v is not OpaqueValue).Select(v => v.Name)
    ];
}
