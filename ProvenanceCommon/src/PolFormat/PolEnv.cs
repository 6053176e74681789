using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Provenance.Common.PolFormat;

/// <summary>Reads the sealed <c>env.dat</c> the viewer keys its language and region from: Latin-1 lines of <c>name,value</c>.</summary>
public static class PolEnv
{
    private static readonly byte[] Key = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    // The regions in the order of their POL_UCS_AREA_KBN value
    private static readonly PolRegion[] ByArea =
    [
        PolRegion.Japan,
        PolRegion.UnitedStates,
        PolRegion.Europe
    ];

    /// <summary>The <c>POL_UCS_AREA_KBN</c> value that names a region, or -1 for none.</summary>
    /// <param name="region">The region.</param>
    public static int AreaIndex(PolRegion region) => Array.IndexOf(ByArea, region);

    /// <summary>The install's configured value of one variable, or <c>null</c> when <c>env.dat</c> doesn't set it.</summary>
    /// <param name="path"><c>env.dat</c>'s path.</param>
    /// <param name="name">The variable's name.</param>
    public static string? Value(string path, string name)
    {
        try
        {
            return Value(File.ReadAllBytes(path), name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? Value(ReadOnlySpan<byte> blob, string name)
    {
        if (new PolFileCipher(Key).Decrypt(blob) is not { } plaintext)
            return null;
        // Trailing NUL padding is trimmed before the split so the last value does not carry it.
        foreach (var line in Encoding.Latin1.GetString(plaintext.Data).TrimEnd('\0').Split('\n'))
        {
            var entry = line.TrimEnd('\r');
            // The comma must follow the name at once, so "POL" does not match "POL_UCS_AREA_KBN".
            // The match is ordinal and the first one wins, and the value may be empty.
            if (entry.Length > name.Length && entry[name.Length] == ',' && entry.StartsWith(name, StringComparison.Ordinal))
                return entry[(name.Length + 1)..];
        }
        return null;
    }

    internal static byte[] Encode(string text)
    {
        var plaintext = Encoding.Latin1.GetBytes(text);
        // Latin-1 is one byte per char, so text.Length is the true byte count. 13 chars pad to 16.
        Array.Resize(ref plaintext, (plaintext.Length + 7) / 8 * 8);
        return new PolFileCipher(Key).Encrypt(plaintext, (uint)text.Length);
    }

    /// <summary>
    /// The EU copy is preferred when both exist.
    /// </summary>
    private static string? FileIn(string viewerDir) =>
        new[] { Path.Combine("EU", "env.dat"), Path.Combine("data", "utf", "env.dat") }
            .Select(rel => Path.Combine(viewerDir, rel)).FirstOrDefault(File.Exists);

    /// <summary>The viewer's configured value of one variable, or <c>null</c> when the viewer keeps no <c>env.dat</c>.</summary>
    /// <param name="viewerDir">The viewer's folder, whose EU or data\utf copy is read.</param>
    /// <param name="name">The variable's name.</param>
    public static string? ValueIn(string viewerDir, string name)
    {
        var path = FileIn(viewerDir);
        if (path == null)
            return null;
        return Value(path, name);
    }

    /// <summary>The market the viewer is set to, or <c>null</c> when the viewer keeps no <c>env.dat</c>.</summary>
    /// <param name="viewerDir">The viewer's folder, whose EU or data\utf copy is read.</param>
    public static PolRegion? Region(string viewerDir)
    {
        // NumberStyles.None takes bare digits only, so a sign, a space or a missing value gives
        // null. Here "2" selects ByArea[2].
        if (!int.TryParse(ValueIn(viewerDir, "POL_UCS_AREA_KBN"), NumberStyles.None, CultureInfo.InvariantCulture, out var area)
            || area >= ByArea.Length)
            return null;
        return ByArea[area];
    }
}
