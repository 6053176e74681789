using System.Buffers.Binary;
using Provenance.Common.Hook;

namespace Provenance.Common.PolFormat;

/// <summary>
/// The cipher PlayOnline seals its small data files under (<c>patch.ver</c>, <c>env.dat</c>, <c>sqpolcts.bin</c>,
/// <c>option.bin</c>): Blowfish under an eight byte key, in 8-byte blocks read as two little-endian words. A
/// sealed file is one block holding the true length (and a zero word), then the data padded to whole blocks.
/// </summary>
public sealed class PolFileCipher
{
    /// <summary>What a sealed file holds: its data, at its true length.</summary>
    public readonly record struct Plaintext(byte[] Data);

    /// <summary>
    /// Blowfish's start values, pi's hex digits, as the Search cipher has them; a range copies them, so the key
    /// schedule never changes the shared table.
    /// </summary>
    private readonly uint[] _p = SearchCipherTable.Words[..18];
    private readonly uint[] _s = SearchCipherTable.Words[18..];

    /// <param name="key">The key, eight bytes for every file PlayOnline seals.</param>
    public PolFileCipher(byte[] key)
    {
        // Blowfish's key schedule: the key bytes, cycled and read big-endian, into P; then P and the boxes
        // are replaced by a chain of encryptions from a zero block.
        for (int i = 0, k = 0; i < 18; i++)
        {
            uint word = 0;
            for (var j = 0; j < 4; j++, k = (k + 1) % key.Length)
                word = (word << 8) | key[k];
            _p[i] ^= word;
        }
        uint left = 0, right = 0;
        for (var i = 0; i < 18; i += 2)
        {
            Encrypt(ref left, ref right);
            (_p[i], _p[i + 1]) = (left, right);
        }
        for (var i = 0; i < 1024; i += 2)
        {
            Encrypt(ref left, ref right);
            (_s[i], _s[i + 1]) = (left, right);
        }
    }

    /// <summary>Seals <paramref name="data"/>, whose first <paramref name="length"/> bytes are the file.</summary>
    /// <param name="data">The data, padded by the caller to a multiple of 8 bytes.</param>
    /// <param name="length">The file's true length.</param>
    public byte[] Encrypt(byte[] data, uint length)
    {
        if (data.Length % 8 != 0 || length > data.Length)
            throw new ArgumentException("The data is not padded to whole blocks around its length.", nameof(data));
        var blob = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, length);
        data.CopyTo(blob, 8);
        Run(blob, decrypt: false);
        return blob;
    }

    /// <summary>The data a sealed file holds, or null when it isn't sealed under this key: its blocks don't
    /// add up, or the length block doesn't read.</summary>
    public Plaintext? Decrypt(ReadOnlySpan<byte> blob)
    {
        if (blob.Length < 8 || blob.Length % 8 != 0)
            return null;
        var plain = blob.ToArray();
        Run(plain, decrypt: true);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(plain);
        // Under another key the length block decrypts to noise: a length past the data, or a word that
        // isn't zero.
        if (length > plain.Length - 8 || BinaryPrimitives.ReadUInt32LittleEndian(plain.AsSpan(4)) != 0)
            return null;
        return new Plaintext(plain.AsSpan(8, (int)length).ToArray());
    }

    private void Run(Span<byte> bytes, bool decrypt)
    {
        for (var i = 0; i + 8 <= bytes.Length; i += 8)
        {
            var left = BinaryPrimitives.ReadUInt32LittleEndian(bytes[i..]);
            var right = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(i + 4)..]);
            if (decrypt) Decrypt(ref left, ref right);
            else Encrypt(ref left, ref right);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[i..], left);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[(i + 4)..], right);
        }
    }

    private uint F(uint x) =>
        ((_s[x >> 24] + _s[256 + ((x >> 16) & 0xFF)]) ^ _s[512 + ((x >> 8) & 0xFF)]) + _s[768 + (x & 0xFF)];

    private void Encrypt(ref uint left, ref uint right)
    {
        var (l, r) = (left, right);
        for (var i = 0; i < 16; i++)
        {
            l ^= _p[i];
            r ^= F(l);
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
            r ^= F(l);
            (l, r) = (r, l);
        }
        left = r ^ _p[0];
        right = l ^ _p[1];
    }
}
