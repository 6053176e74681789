using System.Buffers.Binary;

namespace Provenance.Common.Game;

/// <summary>
/// A PE image read from disk, with its section table and export table decoded. Addresses
/// are virtual, as the loader maps them: an RVA plus the image base. A file whose layout
/// does not decode yields no PeFile.
/// </summary>
internal sealed class PeFile
{
    public readonly record struct Section(uint Rva, uint Size, int Offset, uint Flags);

    public const ushort MachineI386 = 0x014C;

    // The cap bounds an accidental huge file.
    public const long DefaultMaxSize = 16L << 20;

    public const uint CodeFlag = 0x00000020, DataFlag = 0x00000040, ExecuteFlag = 0x20000000;

    // bounds the section table scan
    private const int MaxSections = 96;

    // Bounds a resource directory whose entry counts are forged.
    private const int MaxResourceEntries = 4096;

    // bounds the export name scan
    private const uint MaxExports = 0x4000;

    public byte[] Bytes { get; }
    public ushort Machine { get; }
    public bool Is32Bit { get; }
    public ulong ImageBase { get; }
    public IReadOnlyList<Section> Sections => sections;

    private readonly Section[] sections;
    private readonly uint exportRva;
    private readonly uint resourceRva;
    private IReadOnlyDictionary<string, uint>? exports;
    private Version? fileVersion;
    private bool versionRead;

    private PeFile(byte[] bytes, ushort machine, bool is32Bit, ulong imageBase,
                   Section[] sections, uint exportRva, uint resourceRva)
    {
        Bytes = bytes; Machine = machine; Is32Bit = is32Bit; ImageBase = imageBase;
        this.sections = sections; this.exportRva = exportRva; this.resourceRva = resourceRva;
    }

    /// <summary>Named exports mapped to their virtual addresses, parsed on first use.</summary>
    public IReadOnlyDictionary<string, uint> Exports => exports ??= ReadExports();

    /// <summary>
    /// The PE version resource, or null outright when there is none. Parsed on first use.
    /// </summary>
    public Version? FileVersion
    {
        get
        {
            if (!versionRead)
            {
                fileVersion = resourceRva != 0 ? ReadVersion(resourceRva) : null;
                versionRead = true;
            }
            return fileVersion;
        }
    }

    /// <summary>
    /// The version resource of the PE at <paramref name="path"/>, or null when the file has
    /// none or is not a PE the bound decodes.
    /// </summary>
    public static Version? ReadFileVersion(string path) =>
        Load(path, keepSections: MaxSections)?.FileVersion;

    /// <summary>
    /// Reads and decodes the PE at <paramref name="path"/>, or null on any open, size, or
    /// layout failure.
    /// </summary>
    public static PeFile? Load(string path, long maxSize = DefaultMaxSize,
                               int keepSections = MaxSections)
    {
        try
        {
            using var fs = Provenance.Common.IO.SharedFile.OpenRead(path);
            // The size is checked before allocating, so an oversized file never gets a buffer.
            if (fs.Length > maxSize) return null;
            var bytes = new byte[fs.Length];
            fs.ReadExactly(bytes);
            return Parse(bytes, keepSections);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Byte offset of a PE's Characteristics field, or null when not a valid PE.</summary>
    public static long? CharacteristicsAt(byte[] d) => PeAt(d) is { } pe ? pe + 22 : null;

    private static long? PeAt(byte[] d)
    {
        if (d.Length < 0x40 || d[0] != (byte)'M' || d[1] != (byte)'Z') return null;
        long pe = U32(d, 0x3C);
        // 0x00004550 is the "PE\0\0" signature. Requiring pe+24 bytes ensures the whole COFF
        // header is present.
        if (pe < 0x40 || pe + 24 > d.Length || U32(d, pe) != 0x00004550) return null;
        return pe;
    }

    /// <summary>
    /// Decodes a PE image, or null when the headers are not a PE whose section count and
    /// sizes fit the bytes actually present. Only the leading <paramref name="keepSections"/>
    /// sections are retained.
    /// </summary>
    public static PeFile? Parse(byte[] d, int keepSections = MaxSections)
    {
        if (PeAt(d) is not { } pe) return null;
        int count = U16(d, pe + 6), optSize = U16(d, pe + 20);
        // An oversized count rejects the file outright rather than being trimmed. keepSections
        // only trims a count that is already valid.
        if (count > MaxSections) return null;
        count = Math.Min(count, keepSections);

        long opt = pe + 24;
        // 0x10B marks PE32 and 0x20B marks PE32+. Any other magic is rejected.
        bool is32 = U16(d, opt) == 0x10B;
        if (!is32 && U16(d, opt) != 0x20B) return null;

        // Data directories start at 96 on PE32 and 112 on PE32+; the Export entry is the
        // first of them.
        int dirsAt = is32 ? 96 : 112;
        if (optSize < dirsAt || opt + optSize > d.Length) return null;

        ulong imageBase = is32
            ? U32(d, opt + 28)
            : BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)opt + 24, 8));
        // NumberOfRvaAndSizes sits just before the directories. Export is entry 0 and Resource is
        // entry 2, 16 bytes further on. An entry the header does not declare reads as 0.
        uint dirs = U32(d, opt + dirsAt - 4);
        uint exportRva = dirs > 0 && optSize >= dirsAt + 8 ? U32(d, opt + dirsAt) : 0;
        uint resourceRva = dirs > 2 && optSize >= dirsAt + 24 ? U32(d, opt + dirsAt + 16) : 0;

        var list = new List<Section>();
        // The scan also stops at the end of the bytes, so a truncated table yields fewer sections.
        for (long i = 0, off = opt + optSize; i < count && off + 40 <= d.Length; i++, off += 40)
        {
            uint vsize = U32(d, off + 8), rva = U32(d, off + 12), raw = U32(d, off + 16),
                 ptr = U32(d, off + 20);
            if (ptr >= d.Length)
                continue;
            // The length is clipped to the bytes present and to the virtual size. For example, raw
            // 0x400 with vsize 0x2A0 keeps 0x2A0 bytes.
            long len = Math.Min((long)raw, d.Length - ptr);
            if (vsize > 0) len = Math.Min(len, vsize);
            // Empty sections are dropped, so AtRva and Offset never map an address into them.
            if (len > 0) list.Add(new Section(rva, (uint)len, (int)ptr, U32(d, off + 36)));
        }
        return new PeFile(d, U16(d, pe + 4), is32, imageBase, [.. list], exportRva, resourceRva);
    }

    /// <summary>
    /// The file bytes backing this address, up to <paramref name="max"/>, or empty when the
    /// range is not file backed.
    /// </summary>
    public ReadOnlySpan<byte> AtRva(ulong rva, int max)
    {
        foreach (var sec in sections)
        {
            // Comparing before subtracting keeps rva - sec.Rva from wrapping.
            if (rva < sec.Rva || rva - sec.Rva >= sec.Size) continue;
            long delta = (long)(rva - sec.Rva);
            return Bytes.AsSpan(sec.Offset + (int)delta, (int)Math.Min(max, sec.Size - delta));
        }
        return [];
    }

    /// <summary>
    /// The file bytes backing this virtual address, up to <paramref name="max"/>. Empty for an
    /// address below <see cref="ImageBase"/>. Rejects the wraparound a raw subtraction allows.
    /// </summary>
    public ReadOnlySpan<byte> AtVa(ulong va, int max) =>
        va >= ImageBase ? AtRva(va - ImageBase, max) : [];

    /// <summary>UTF-8 text at a virtual address, or null when absent or not text.</summary>
    public string? TextAtVa(ulong va, int max) => Text(AtVa(va, max + 1));

    /// <summary>
    /// A NUL-terminated span as text, or null when it has no terminator, is not valid UTF-8,
    /// or holds control characters other than tab and line breaks.
    /// </summary>
    private static string? Text(ReadOnlySpan<byte> span)
    {
        int n = span.IndexOf((byte)0);
        if (n < 0 || !System.Text.Unicode.Utf8.IsValid(span[..n])) return null;
        var t = System.Text.Encoding.UTF8.GetString(span[..n]);
        foreach (char c in t)
            if (c < ' ' && c != '\t' && c != '\n' && c != '\r' || c == 0x7F) return null;
        return t;
    }

    private Dictionary<string, uint> ReadExports()
    {
        var result = new Dictionary<string, uint>(StringComparer.Ordinal);
        var dir = AtRva(exportRva, 40);
        // RVA 0 can lie inside a mapped section, so a zero directory RVA must be refused
        // explicitly.
        if (exportRva == 0 || dir.Length < 40) return result;

        uint nameCount = Read32(dir, 20);
        uint fnAt = Read32(dir, 28), namesAt = Read32(dir, 32), ordinalsAt = Read32(dir, 36);
        // a table with more names than functions is not valid
        if (Read32(dir, 24) > nameCount) return result;

        // The cap bounds the loop even when the declared count is huge.
        for (uint i = 0; i < Math.Min(Read32(dir, 24), MaxExports); i++)
        {
            // The ulong arithmetic keeps a large index from wrapping back into a valid RVA.
            var nameRef = AtRva(namesAt + 4ul * i, 4);
            var ordText = AtRva(ordinalsAt + 2ul * i, 2);
            if (nameRef.Length < 4 || ordText.Length < 2) break;

            // an ordinal outside the function table is skipped
            uint ordinal = BinaryPrimitives.ReadUInt16LittleEndian(ordText);
            if (ordinal >= nameCount) continue;
            var addr = AtRva(fnAt + 4ul * ordinal, 4);
            if (addr.Length != 4) continue;

            // Reading 257 bytes allows names of up to 256 bytes plus their NUL.
            var name = Text(AtRva(Read32(nameRef, 0), 257));
            // When names repeat, the first one wins.
            if (name != null) result.TryAdd(name, Read32(addr, 0));
        }
        return result;
    }

    /// <summary>
    /// The file version from the fixed file info of the version resource, or null at every
    /// step that fails its own validation. Directory entries are bounded by the bytes actually
    /// present and by a cap on their count.
    /// </summary>
    private Version? ReadVersion(uint rva)
    {
        int root = Offset(rva);
        if (root < 0) return null;

        uint? Entry(int dir, uint? id)
        {
            if (dir < 0 || dir + 16 > Bytes.Length) return null;
            // A directory holds its named entries followed by its id entries. The two counts are
            // summed, then capped.
            int count = Math.Min(U16(Bytes, dir + 12) + U16(Bytes, dir + 14), MaxResourceEntries);
            for (int i = 0; i < count; i++)
            {
                if (dir + 24 + i * 8 > Bytes.Length) return null;
                // With a null id, the first entry is taken.
                if (id is { } want && U32(Bytes, dir + 16 + i * 8) != want) continue;
                return U32(Bytes, dir + 20 + i * 8);
            }
            return null;
        }

        // The high bit marks a subdirectory. Its offset is relative to the resource root, not an
        // RVA.
        int? Sub(uint? entry) => entry is { } e && (e & 0x80000000u) != 0
            ? root + (int)(e & 0x7FFFFFFF) : null;

        // RT_VERSION, first id, first language
        if (Sub(Entry(root, 0x10)) is not { } dir2 || Sub(Entry(dir2, null)) is not { } dir3)
            return null;
        // The leaf must be a data entry, so its high bit must be clear.
        if (Entry(dir3, null) is not { } data3 || (data3 & 0x80000000u) != 0)
            return null;

        int node = root + (int)data3;
        if (node < 0 || node + 8 > Bytes.Length) return null;
        // A data entry begins with a real RVA, which is mapped to a file offset independently of
        // the root.
        int at = Offset(U32(Bytes, node));
        if (at < 0) return null;
        // The declared size is clipped to the file, so the scan never reads past the bytes.
        long end = Math.Min(at + U32(Bytes, node + 4), Bytes.Length);

        // scan the resource data for the fixed file info signature; the file version
        // follows it at offsets 8 and 12
        for (int p = at; p + 52 <= end; p += 4)
        {
            if (U32(Bytes, p) != 0xFEEF04BD) continue;
            uint hi = U32(Bytes, p + 8), lo = U32(Bytes, p + 12);
            // >>> keeps the high component non-negative, since Version rejects negatives. For
            // example, hi 0x00020005 and lo 0x00010000 give 2.5.1.0.
            return new Version((int)hi >>> 16, (int)hi & 0xFFFF, (int)lo >>> 16, (int)lo & 0xFFFF);
        }
        return null;
    }

    private int Offset(uint rva)
    {
        foreach (var sec in sections)
            if (rva >= sec.Rva && rva - sec.Rva < sec.Size) return sec.Offset + (int)(rva - sec.Rva);
        return -1;
    }

    private const uint SubdirectoryBit = 0x80000000u;

    /// <summary>
    /// Out-of-range reads return 0 instead of throwing. Callers rely on this, so a 0 fails
    /// signature checks and drops entries.
    /// </summary>
    internal static uint U32(byte[] d, long at) =>
        at < 0 || at + 4 > d.Length ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)at));

    private static ushort U16(byte[] d, long at) =>
        at < 0 || at + 2 > d.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((int)at));

    internal static uint Read32(ReadOnlySpan<byte> b, int at) =>
        BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
}
