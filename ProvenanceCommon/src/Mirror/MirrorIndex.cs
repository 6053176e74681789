using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Provenance.Common.Mirror;

/// <summary>
/// One pack: its digest, and how long it is.
/// </summary>
/// <param name="Sha256">The hex SHA-256 of the pack's bytes — its key in <c>packs/</c>.</param>
/// <param name="Size">The pack's length, so a client can bound a read.</param>
public sealed record MirrorPack(string Sha256, long Size);

/// <summary>
/// A release's identity — region, product, version, and when it was built — along with the files it
/// contains, each named by path, length, and SHA-256.
/// </summary>
/// <param name="Format">The format revision; one means per-file <c>objects/</c>, two means <c>packs/</c>.</param>
/// <param name="Region">The region: <c>us</c>, <c>eu</c>, or <c>jp</c>.</param>
/// <param name="Product">The product the release belongs to.</param>
/// <param name="Version">The ClientVer, like <c>86515690</c>.</param>
/// <param name="Published">When the release was published.</param>
/// <param name="Codec">The codec the objects are compressed with.</param>
/// <param name="Files">The files the release contains.</param>
/// <param name="Packs">The packs the objects are in, or null for format one.</param>
public sealed record MirrorIndex(
    int Format,
    string Region,
    string Product,
    string Version,
    DateTimeOffset Published,
    string Codec,
    IReadOnlyList<MirrorEntry> Files,
    IReadOnlyList<MirrorPack>? Packs = null)
{
    /// <summary>The format number for packed objects, and the most this viewer reads.</summary>
    public const int PackedFormat = 2;

    /// <summary>
    /// Pack this index as it travels: JSON, in Brotli.
    /// </summary>
    public byte[] ToBytes() => MirrorJson.Pack(this);

    /// <summary>
    /// Read an index back. A format-two index names its packs, and every object has a home in one of them.
    /// </summary>
    /// <exception cref="InvalidDataException">Format, codec, region, product, version, files, entries,
    /// packs, or pack references are missing or invalid.</exception>
    public static MirrorIndex FromBytes(ReadOnlySpan<byte> data)
    {
        var v = MirrorJson.Unpack<MirrorIndex>(data);
        // Only formats one and two and the "br" codec are read. Files is checked for null because
        // a missing JSON array deserializes as null.
        if (v.Format is not (1 or PackedFormat) || v.Codec != "br" ||
            MirrorJson.Blank(v.Region) || MirrorJson.Blank(v.Product) || MirrorJson.Blank(v.Version) ||
            v.Files == null)
            throw new InvalidDataException("mirror index has a bad header");
        // An array element can be JSON null, so each entry is checked before its fields are read.
        foreach (var f in v.Files)
            if (f == null || MirrorJson.Blank(f.Path) || f.Size < 0 || f.CompressedSize < 0 || !MirrorJson.IsSha256(f.Sha256))
                throw new InvalidDataException("mirror index has a bad entry");
        // A format-one index leaves Pack and Offset unchecked.
        if (v.Format == PackedFormat) CheckPacked(v);
        return v;
    }

    // A packed index must add up. Every pack is listed once and has a real length, and every entry names one
    // of them and lies inside it. Two entries may share a window, because byte-identical files are stored
    // once at two paths: the very same bytes at the very same offset are one object, not two. Anything else
    // that overlaps is corrupt — one of the two files would be served the wrong bytes. So refuse the
    // whole index rather than trust it piecemeal.
    private static void CheckPacked(MirrorIndex v)
    {
        if (v.Packs == null) throw new InvalidDataException("packed mirror index has no packs");
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var p in v.Packs)
            if (p == null || !MirrorJson.IsSha256(p.Sha256) || p.Size < 0 || !sizes.TryAdd(p.Sha256, p.Size))
                throw new InvalidDataException("packed mirror index has a bad pack");
        // Every entry in a format-two index must name a pack. The throw fires while the grouping
        // is enumerated.
        foreach (var pack in v.Files.GroupBy(f => f.Pack ?? throw new InvalidDataException("packed mirror index has an entry without a pack")))
        {
            // A listed pack that no entry names is allowed.
            if (!sizes.TryGetValue(pack.Key, out var packSize)) throw new InvalidDataException("packed mirror index names an unlisted pack");
            long replayEnd = 0, replayOffset = 0, replaySize = 0;
            string? replaySha = null;
            // With entries sorted by offset, each one only needs comparing with the furthest end
            // seen so far.
            foreach (var f in pack.OrderBy(f => f.Offset).ThenBy(f => f.CompressedSize))
            {
                // Subtracting instead of adding cannot overflow, since both sides are
                // non-negative. In a pack of 100, offset 80 with size 20 ends exactly at 100 and
                // passes; offset 90 fails, since 90 > 80.
                if (f.Offset < 0 || f.Offset > packSize - f.CompressedSize)
                    throw new InvalidDataException("packed mirror index has an entry outside its pack");
                // A replay of the object we just had is one object read twice: byte-identical files are
                // served from the same bytes.
                if (replaySha == f.Sha256 && replayOffset == f.Offset && replaySize == f.CompressedSize)
                    continue;
                // A zero-size entry sitting exactly at the end of the last window passes.
                if (f.Offset < replayEnd)
                    throw new InvalidDataException("packed mirror index has overlapping entries");
                // The sum cannot overflow, because the bounds check above caps it at the pack
                // size.
                replayEnd = Math.Max(replayEnd, f.Offset + f.CompressedSize);
                replaySha = f.Sha256; replayOffset = f.Offset; replaySize = f.CompressedSize;
            }
        }
    }
}
