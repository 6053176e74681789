using Microsoft.Win32;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Writes the game's own registry values from the profile.
///
/// The values go under the PlayOnline vendor node: into FinalFantasyXI and,
/// where that exists, into FinalFantasyXITestClient as well.
/// </summary>
public static class WindowerGameRegistry
{
    /// <summary>
    /// Six comma-separated fields. PadMode writes the gamepad flag into the fifth.
    /// </summary>
    private const string DefaultPadMode = "0,0,0,0,0,0";

    /// <summary>Every value Windower reads from the game's registry, from the one place that lists them.</summary>
    public static IReadOnlyList<WindowerRegistryValue> Values(WindowerProfile profile, int width, int height, object? padMode = null)
    {
        var s = WindowerSizes.For(profile.UIScale, width, height);
        var values = new List<WindowerRegistryValue>();

        // Each flagged value needs a case in FromProfile unless it is a PadValue. Otherwise
        // FromProfile throws.
        foreach (var v in FfxiValues.All.Where(v => v.Windower))
        {
            // The pad mode is the only String value. Every other value is written as a DWord.
            values.Add(v is PadValue
                ? new(v.Name, RegistryValueKind.String, PadMode(padMode as string, profile.AlwaysEnableGamepad))
                : new(v.Name, RegistryValueKind.DWord, FromProfile(v.Name, profile, s)));
        }
        return values;
    }

    /// <summary>
    /// Gamma is stored as the float's raw bits in a DWord, so 1.0 becomes 0x3F800000. At a UI scale
    /// of exactly 1, both UI sizes are written as 0.
    /// </summary>
    private static int FromProfile(string name, WindowerProfile profile, WindowerSizes s) => name switch
    {
        "0000" => profile.MipMapLevel,
        "0001" => s.Width,
        "0002" => s.Height,
        "0003" => Scaled(s.Width, profile.SuperSampling),
        "0004" => Scaled(s.Height, profile.SuperSampling),
        "0007" => profile.Sound ? 1 : 0,
        "0017" => profile.BumpMapping ? 1 : 0,
        "0021" => profile.HardwareMouse ? 1 : 0,
        "0028" => BitConverter.SingleToInt32Bits(profile.Gamma),
        "0034" => profile.WindowMode switch
        {
            WindowerWindowMode.Window => 1,
            WindowerWindowMode.Fullscreen => 0,
            _ => 3,
        },
        "0035" => profile.AlwaysPlaySound ? 1 : 0,
        "0037" => s.UIScale == 1.0f ? 0 : s.UIWidth,
        "0038" => s.UIScale == 1.0f ? 0 : s.UIHeight,

        _ => throw new InvalidOperationException($"Windower has no profile value for {name}."),
    };

    public static string PadMode(string? current, bool alwaysEnableGamepad)
    {
        // A missing value, or one that isn't a string, falls back to the default. Fields past the
        // sixth are kept. A short list is padded with "0", so "1,2" becomes "1,2,0,0,X,0", where X
        // is the flag.
        var parts = (current ?? DefaultPadMode).Split(',').ToList();
        while (parts.Count < 6) parts.Add("0");
        parts[4] = alwaysEnableGamepad ? "1" : "0";
        return string.Join(',', parts);
    }

    /// <summary>
    /// The size the game makes its back buffer: the window size times the
    /// supersampling factor, rounded to even and never below 1. A NaN factor
    /// counts as 1, and a size past int.MaxValue stops there.
    /// </summary>
    internal static int Scaled(int size, float superSampling)
    {
        // Math.Max passes a NaN through, hence the check below. For example, 1280 × 1.5 = 1920,
        // and 5 × 0.5 = 2.5 rounds to 2.
        var scaled = Math.Max(1f, size * superSampling);
        if (float.IsNaN(scaled)) scaled = Math.Max(1f, (float)size);
        var rounded = Math.Round(scaled, MidpointRounding.ToEven);
        // An infinite product also ends up here as int.MaxValue.
        return rounded >= int.MaxValue ? int.MaxValue : (int)rounded;
    }

    /// <summary>
    /// Applies the profile and reports which registry keys received it.
    ///
    /// The root falls back to a 32-bit view of HKLM: the node is SOFTWARE on a
    /// 32-bit install and SOFTWARE\WOW6432Node on a 64-bit one, and the view
    /// keeps that difference out of this class. On a 64-bit process the
    /// default view is the 64-bit hive, where the node does not exist at all.
    /// </summary>
    public static IReadOnlyList<string> Apply(WindowerProfile profile, PolRegion region, int width, int height, RegistryKey? root = null)
    {
        var vendor = PolPaths.VendorKey(region);
        var keys = new List<string>();
        // Only a base key opened here is disposed. A root passed in by the caller stays open.
        using var opened = root is null ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) : null;
        using var vendorKey = (root ?? opened)!.OpenSubKey(vendor);
        if (vendorKey is null) return keys;

        using (var ffxi = vendorKey.OpenSubKey("FinalFantasyXI", writable: true))
        {
            // Without FinalFantasyXI, the test client is not written either, and the list comes
            // back empty.
            if (ffxi is null) return keys;
            Write(ffxi, profile, width, height); keys.Add($@"{vendor}\FinalFantasyXI");
        }
        using var test = vendorKey.OpenSubKey("FinalFantasyXITestClient", writable: true);
        if (test is not null) { Write(test, profile, width, height); keys.Add($@"{vendor}\FinalFantasyXITestClient"); }
        return keys;
    }

    /// <summary>
    /// Turns the game's logo movie off: value "0022" under FinalFantasyXI is
    /// set to 0.
    ///
    /// Returns the undo: the value as it was -- deleted again, where it was
    /// absent -- and a null result when the key is missing or "0022" already
    /// said 0, since then there is nothing to change and nothing to restore.
    /// </summary>
    public static Action? MovieOff(PolRegion region, RegistryKey? root = null)
    {
        using var key = Ffxi(root);
        // Only an int 0 counts as already off. Any other stored form is overwritten.
        if (key is null || key.GetValue("0022") is int was1 && was1 == 0) return null;

        var was = key.GetValue("0022");
        key.SetValue("0022", 0, RegistryValueKind.DWord);
        // The undo reopens the key, so it still works after this key is disposed. If the key is
        // gone by then, the undo does nothing.
        return () =>
        {
            using var back = Ffxi(root);
            if (was is null) { back?.DeleteValue("0022", throwOnMissingValue: false); return; }
            // With no kind given, SetValue picks one from the stored object's type.
            back?.SetValue("0022", was);
        };

        RegistryKey? Ffxi(RegistryKey? r)
        {
            using var opened = r is null ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) : null;
            return (r ?? opened)!.OpenSubKey(PolPaths.VendorKey(region) + @"\FinalFantasyXI", writable: true);
        }
    }

    private static void Write(RegistryKey key, WindowerProfile profile, int width, int height)
    {
        // Each key's own padmode000 is read, so that key's other pad fields survive.
        foreach (var v in Values(profile, width, height, key.GetValue("padmode000")))
            key.SetValue(v.Name, v.Value, v.Kind);
    }
}
