using System.Buffers.Binary;

namespace Provenance.Common.Hook;

/// <summary>The cipher over PlayOnline's Search request - the only Search action Provenance
/// performs (plan §2.3.2 "Encrypted Search request"). Blowfish with its own twist in the round:
/// key bytes sign-extended with a rotating key position, and 64-bit blocks as two little-endian
/// 32-bit words.</summary>
internal sealed class SearchCipher
{
    /// <summary>
    /// A range over an array copies it, so key setup never changes the shared table.
    /// </summary>
    private readonly uint[] _p = SearchCipherTable.Words[..18];
    private readonly uint[] _s = SearchCipherTable.Words[18..];

    public SearchCipher(ReadOnlySpan<byte> key)
    {
        var keyPosition = 0;
        for (var i = 0; i < 18; i++)
        {
            uint kv = 0;
            for (var j = 0; j < 4; j++)
            {
                // The sbyte cast sign-extends: a key byte of 0x80 or above sets all upper 24 bits,
                // covering the bytes shifted in before it. The key wraps around, and an empty key
                // throws on the first read.
                kv = (kv << 8) | (uint)(sbyte)key[keyPosition];
                keyPosition = (keyPosition + 1) % key.Length;
            }
            _p[i] ^= kv;
        }
        uint left = 0, right = 0;
        // Chained from left and right both 0, each output feeding the next. P is fully replaced
        // before S, so S is built with the new P.
        for (var i = 0; i < 18; i += 2)
        {
            Encrypt(ref left, ref right);
            _p[i] = left;
            _p[i + 1] = right;
        }
        // 1024 words: four boxes of 256, as Round indexes them.
        for (var i = 0; i < 1024; i += 2)
        {
            Encrypt(ref left, ref right);
            _s[i] = left;
            _s[i + 1] = right;
        }
    }

    private uint Round(uint x) =>
        ((_s[256 + ((int)(x >> 8) & 0xFF)] & 1u ^ 0x20u) + (_s[768 + (int)(x >> 24)] & 1u ^ 0x20u)
        + _s[512 + ((int)(x >> 16) & 0xFF)]) + _s[(int)x & 0xFF];

    private void Encrypt(ref uint left, ref uint right)
    {
        var (l, r) = (left, right);
        for (var i = 0; i < 16; i++)
        {
            l ^= _p[i];
            r ^= Round(l);
            (l, r) = (r, l);
        }
        left = r ^ _p[17];
        right = l ^ _p[16];
    }

    private void Decrypt(ref uint left, ref uint right)
    {
        var (l, r) = (left, right);
        for (var i = 17; i > 1; i--)
        {
            l ^= _p[i];
            r ^= Round(l);
            (l, r) = (r, l);
        }
        left = r ^ _p[0];
        right = l ^ _p[1];
    }

    /// <summary>Runs over bytes[start.. start+length) in whole 8-byte blocks only; a tail shorter
    /// than a block is left as it is.</summary>
    public void Run(Span<byte> bytes, int start, int length, bool decrypt)
    {
        // In place. Example: length 20 gives two blocks, and the last 4 bytes stay as they were.
        for (var i = start; i + 8 <= start + length; i += 8)
        {
            var left = BinaryPrimitives.ReadUInt32LittleEndian(bytes[i..]);
            var right = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(i + 4)..]);
            if (decrypt) Decrypt(ref left, ref right);
            else Encrypt(ref left, ref right);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[i..], left);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[(i + 4)..], right);
        }
    }
}
