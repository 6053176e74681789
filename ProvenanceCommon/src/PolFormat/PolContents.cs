using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace Provenance.Common.PolFormat;

/// <summary>Reads the <c>sqpolcts.bin</c> records index the client decrypts to find a family's wire bucket.</summary>
/// <remarks>
/// The index is sealed under an all-zero key: a LE count at offset 4, then that many 292 byte records,
/// the content id in the first word and the wire slot at byte 288.
/// </remarks>
public static class PolContents
{
    private const int RecordSize = 292;

    /// <summary>
    /// The byte at 288 indexes this array. Any value past its end gives null.
    /// </summary>
    private static readonly string[] Tags = ["W20", "W2U"];

    /// <summary>The wire bucket a family draws from, or <c>null</c> when the index does not name it.</summary>
    /// <param name="viewerDir">The viewer's folder, whose <c>data\doc\sqpolcts.bin</c> is read.</param>
    /// <param name="contentId">The family's id.</param>
    public static string? WireTag(string viewerDir, int contentId)
    {
        try
        {
            var index = Path.Combine(viewerDir, "data", "doc", "sqpolcts.bin");
            return File.Exists(index) ? WireTag(File.ReadAllBytes(index), contentId) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? WireTag(ReadOnlySpan<byte> blob, int contentId)
    {
        // The header needs 8 bytes. Only the count at offset 4 is read from it.
        if (new PolFileCipher(new byte[8]).Decrypt(blob) is not { Data.Length: >= 8 } plaintext)
            return null;
        var data = plaintext.Data.AsSpan();
        var count = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        // The sum is done in long so a huge count cannot overflow. Ten records need 8 + 2920 =
        // 2928 bytes. A bad count gives null instead of a slice that throws.
        if (count < 0 || 8L + count * (long)RecordSize > data.Length)
            return null;
        for (var i = 0; i < count; i++)
        {
            var record = data.Slice(8 + i * RecordSize, RecordSize);
            // The first record with the id wins, and later duplicates are never seen.
            if (BinaryPrimitives.ReadInt32LittleEndian(record) == contentId)
                return record[288] < Tags.Length ? Tags[record[288]] : null;
        }
        return null;
    }

    internal static byte[] Encode(IEnumerable<(int contentId, byte wireTag)> records)
    {
        var all = records.ToList();
        var data = new byte[8 + all.Count * RecordSize];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), all.Count);
        for (var i = 0; i < all.Count; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8 + i * RecordSize), all[i].contentId);
            data[8 + i * RecordSize + 288] = all[i].wireTag;
        }
        var length = data.Length;
        // The data is padded to a multiple of 8 while the true length goes to the cipher. One
        // record is 300 bytes, padded to 304.
        Array.Resize(ref data, (length + 7) / 8 * 8);
        return new PolFileCipher(new byte[8]).Encrypt(data, (uint)length);
    }
}
