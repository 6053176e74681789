namespace Provenance.Common.PolFormat;

/// <summary>
/// The face sheets the game makes its profile pictures from: 64x96 cells, four across and two down,
/// one picture per cell. They are stored obfuscated – the first 4 bytes offset against the PNG
/// signature, the rest XORed with a 32-bit generator seeded by those offsets – so they are decoded
/// here, in memory, and never written back over the files.
/// </summary>
public static class ProfilePictureSheets
{
    /// <summary>One cell of a sheet, in pixels.</summary>
    public const int CellWidth = 64;
    public const int CellHeight = 96;

    /// <summary>Cells across a sheet.</summary>
    public const int Columns = 4;

    /// <summary>Cells down a sheet.</summary>
    public const int Rows = 2;

    /// <summary>Pictures a sheet holds.</summary>
    public const int PerSheet = Columns * Rows;

    /// <summary>
    /// The generator steps by multiplication alone, with nothing added, and its bytes come from the
    /// top half of the seed.
    /// </summary>
    const uint Mult = 1664525;

    /// <summary>
    /// Undoes the obfuscation of a sheet. The seed is the offset of each of the first 4 bytes from the
    /// PNG signature, which is put back in their place. Files that already carry the signature come
    /// back unchanged.
    /// </summary>
    public static byte[] Decode(byte[] data)
    {
        // Data of 4 bytes or fewer, or that already starts with the signature, goes back as the
        // same array and not a copy.
        if (data.Length <= 4 || data.AsSpan(0, 4).SequenceEqual(PngSig)) return data;
        var plain = (byte[])data.Clone();
        uint seed = 0;
        for (var j = 0; j < 4; j++)
        {
            // Each offset is taken mod 256, and byte j fills bits 8j to 8j+7 of the seed.
            var k = (byte)(plain[j] - PngSig[j]);
            seed |= (uint)k << (8 * j);
            plain[j] = PngSig[j];
        }
        var i = 4;
        // Bytes after the first 4 are handled in pairs, one generator step per pair.
        for (var n = (plain.Length - 4) >> 1; n > 0; n--)
        {
            plain[i] ^= (byte)(seed >> 16);
            plain[i + 1] ^= (byte)(seed >> 24);
            seed *= Mult;
            i += 2;
        }
        // An odd byte left at the end uses only bits 16 to 23 of the seed, and the seed is not
        // advanced.
        if (((plain.Length - 4) & 1) != 0) plain[i] ^= (byte)(seed >> 16);
        return plain;
    }

    /// <summary>Which sheet a picture is in.</summary>
    public static int SheetOf(int picId) => picId / PerSheet;

    /// <summary>The picture's number of a cell in a sheet.</summary>
    public static int IdOf(int sheet, int cell) => sheet * PerSheet + cell;

    /// <summary>That sheet's own image, or null when there is none.</summary>
    public static string? SheetPath(string viewerDir, int sheet)
    {
        if (sheet < 0) return null;
        var file = Path.Combine(viewerDir, "data", "icon", "download", $"hnf{sheet:D3}.png");
        return File.Exists(file) ? file : null;
    }

    /// <summary>Fallback: the same sheet in extrasDir when the install lacks it.</summary>
    public static string? SheetPath(string viewerDir, string? extrasDir, int sheet) =>
        SheetPath(viewerDir, sheet) ?? (extrasDir is null ? null : SheetPath(extrasDir, sheet));

    /// <summary>Where a picture's cell sits on its own sheet.</summary>
    public static (int X, int Y, int W, int H) Cell(int picId)
    {
        var cell = picId % PerSheet;
        // With cell at most 7, cell 5 sits at column 1, row 1, which is (64, 96).
        return ((cell % Columns) * CellWidth, (cell / Columns % Rows) * CellHeight,
            CellWidth, CellHeight);
    }

    static readonly byte[] PngSig = [0x89, (byte)'P', (byte)'N', (byte)'G'];
}
