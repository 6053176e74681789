using System.Buffers.Binary;
using System.Security.Cryptography;
using Provenance.Common.Hook;

namespace Provenance.Common.Social;

// A search reply, read apart: whether it is the last one, how many entries the
// server holds in all, and the entries this packet carried.
internal sealed record SearchPacket(bool Final, int Total, IReadOnlyList<SearchEntry> Entries);

/// <summary>
/// Builds search requests and reads their replies. A request is plain up to byte 8, enciphered
/// after that, and ends with a key half that stays unenciphered.
/// </summary>
internal static class SearchPackets
{
    public const int Port = 54002;
    public const int MaxPackets = 16;

    /// <summary>
    /// BuildIdList refuses more ids than this. At 20 ids the body is 98 bytes and the packet is
    /// 140.
    /// </summary>
    public const int MaxIds = 20;

    // A reply can be no smaller than its own header and trailer, nor larger than
    // this, which is why a longer one is thrown away rather than read.
    private const int MinReply = 44;
    private const int MaxReply = 8192;

    /// <summary>
    /// Entries begin after the reply header. The offset of their end must not fall before this.
    /// </summary>
    private const int Header = 24; // the body starts here
    private const int Trailer = 20; // the checksum, then the key half
    private static readonly byte[] StaticKey = "REPLACE_WITH_KEY"u8.ToArray();

    // The request for a list of character ids, checksummed and enciphered.
    public static byte[] BuildIdList(IReadOnlyList<uint> ids, ReadOnlySpan<byte> keyHalf, ReadOnlySpan<byte> x)
    {
        // An empty list is refused as well as one over the limit.
        if (ids.Count is 0 or > MaxIds)
            throw new ArgumentOutOfRangeException(nameof(ids));

        var body = 18 + (4 * ids.Count); // the header, then the ids
        // The 12 extra bytes reserve room before the checksum. With 1 id the body is 22 bytes, (22
        // + 12 + 63) / 64 * 64 gives 64, and the packet is 76 bytes.
        var end = ((body + 12 + 63) / 64) * 64; // rounded up to 64
        // Byte layout: body and padding up to end - 8, then a 16-byte checksum up to end + 8, then
        // the 4-byte key half.
        var packet = new byte[end + 12];

        // The length counts the whole packet, trailer included. ReplyLength reads replies the same
        // way.
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        "IXFF"u8.CopyTo(packet.AsSpan(4));
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8), (ushort)body);
        // A reply must carry 0x81 in byte 11, and TryRead drops any other. A 0x80 in byte 10 marks
        // the final reply.
        packet[10] = 0x80;
        packet[11] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(16), (ushort)ids.Count);
        for (var i = 0; i < ids.Count; ++i)
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(18 + (4 * i)), ids[i]);

        // `x` goes at end - 12, inside the hashed range that stops at end - 8.
        x.CopyTo(packet.AsSpan(end - 12));
        MD5.HashData(packet.AsSpan(8, end - 16), packet.AsSpan(end - 8, 16));
        // Hashing comes first, so the checksum is taken over the plain bytes. Enciphering starts
        // at byte 8, which leaves the length and tag readable.
        new SearchCipher(Key(keyHalf)).Run(packet, 8, end, decrypt: false);
        // The key half is written after enciphering so it stays readable. The reader rebuilds the
        // key from it, as TryRead does with the last four bytes.
        keyHalf.CopyTo(packet.AsSpan(end + 8));
        return packet;
    }

    // The static key, then the half, then `x`, hashed. `x` is left out when a
    // request is built.
    private static byte[] Key(ReadOnlySpan<byte> half, ReadOnlySpan<byte> x = default)
    {
        var key = new byte[StaticKey.Length + half.Length + x.Length];
        StaticKey.CopyTo(key, 0);
        half.CopyTo(key.AsSpan(StaticKey.Length));
        x.CopyTo(key.AsSpan(StaticKey.Length + half.Length));
        return MD5.HashData(key);
    }

    // The size a packet claims for itself, or 0 when it cannot be one.
    public static int ReplyLength(ReadOnlySpan<byte> first4)
    {
        if (first4.Length < 4) return 0;

        var length = BinaryPrimitives.ReadUInt32LittleEndian(first4);
        // A claimed length of 43 or 8193 gives 0, and so does anything under the header and
        // trailer.
        return length is < MinReply or > MaxReply ? 0 : (int)length;
    }

    public static bool TryRead(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> x, out SearchPacket? read)
    {
        read = null;

        var length = ReplyLength(packet);
        // A packet must be exactly its claimed size. A short or joined read is refused.
        if (length == 0 || packet.Length != length)
            return false;

        // A copy is deciphered, so the caller's buffer stays as it was.
        var data = packet.ToArray();
        // The reply's key adds `x` to the key half taken from its last four bytes.
        new SearchCipher(Key(data.AsSpan(length - 4, 4), x)).Run(data, 8, length - 12, decrypt: true);

        // For a 44-byte reply, bytes 8 to 24 are hashed and compared with the checksum at 24 to
        // 40. Bytes 40 to 44 hold the key half.
        if (!MD5.HashData(data.AsSpan(8, length - 20 - 8)).AsSpan().SequenceEqual(data.AsSpan(length - 20, 16)))
            return false;

        if (data[11] != 0x81)
            return false;

        // 0 for none.
        var first = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        // `first` is where entries stop, so it must lie inside the body. When it is 0 the loop
        // never runs.
        if (first is not 0 && (first < Header || first > length - 20))
            return false;

        var entries = new List<SearchEntry>();
        var at = Header;
        while (at < first)
        {
            var story = data[at];
            // Each entry is a length byte followed by that many bytes. A zero length, or one that
            // runs past `first`, ends the walk and keeps what was read so far.
            if (story == 0 || at + 1 + story > first) break;

            // An entry that lacks an id or an area is dropped, but the walk goes on to the next
            // one.
            if (ReadEntry(data.AsSpan(at + 1, story)) is { } entry)
                entries.Add(entry);
            at += 1 + story;
        }

        read = new SearchPacket(
            Final: data[10] == 0x80,
            Total: BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14)),
            entries);
        return true;
    }

    // The tagged fields of one entry. An entry without both an id and an area is
    // none.
    private static SearchEntry? ReadEntry(ReadOnlySpan<byte> body)
    {
        var bits = new Bits(body);
        uint? id = null;
        int? area = null;
        var name = "";
        uint flags1 = 0, flags2 = 0, language = 0;
        // A field cut short returns what was read before the cut.
        SearchEntry? Entry() => id is { } k && area is { } l ? new SearchEntry(k, l, name, flags1, flags2, language) : null;

        // Fewer than 8 bits left counts as padding, and no tag is read from it.
        while (bits.Left >= 8)
        {
            if (!bits.Take(5, out var tag)) break;
            switch (tag)
            {
                case 0:
                    // The 4-bit count caps a name at 15 letters of 7 bits each.
                    if (!bits.Take(4, out var count)) return Entry();
                    var letters = new char[count];
                    for (var i = 0; i < count; ++i)
                    {
                        if (!bits.Take(7, out var letter)) return Entry();
                        letters[i] = (char)letter;
                    }
                    name = new string(letters);
                    break;

                case 1:
                    if (!bits.Take(10, out var z)) return Entry();
                    area = (int)z;
                    break;

                case 6:
                    if (!bits.Take(16, out flags1)) return Entry();
                    break;

                case 8:
                    // A 20-bit id, the same width SearchServers.Id produces.
                    if (!bits.Take(20, out var i2)) return Entry();
                    id = i2;
                    break;

                case 22:
                    if (!bits.Take(32, out flags2)) return Entry();
                    break;

                case 23:
                    if (!bits.Take(16, out language)) return Entry();
                    break;

                default:
                    // The widths that are known and not kept, so the fields after
                    // them still read right. A tag with no known width ends the
                    // entry rather than guessing where it ends.
                    var skip = SkippedBits(tag);
                    if (skip == 0 || !bits.Skip(skip)) return Entry();
                    break;
            }
        }
        return Entry();
    }

    private static int SkippedBits(uint tag) => tag switch
    {
        2 => 2, 3 => 10, 4 => 16, 5 => 4, 7 => 8,
        13 => 120, 14 => 32, 16 => 8, 17 => 32,
        _ => 0,
    };

    // One entry's bits, most significant first.
    private ref struct Bits
    {
        private readonly ReadOnlySpan<byte> _bytes;
        private int _at;

        public Bits(ReadOnlySpan<byte> bytes) => _bytes = bytes;

        public readonly int Left => (_bytes.Length * 8) - _at;

        public bool Take(int count, out uint value)
        {
            value = 0;
            // A read that falls short takes nothing and leaves the position where it was.
            if (count > Left) return false;
            for (var i = 0; i < count; ++i, ++_at)
                value = (value << 1) | (uint)((_bytes[_at >> 3] >> (7 - (_at & 7))) & 1);
            return true;
        }

        public bool Skip(int count)
        {
            if (count > Left) return false;
            _at += count;
            return true;
        }
    }
}
