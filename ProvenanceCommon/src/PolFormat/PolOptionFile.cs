using System.Buffers.Binary;
using System.Text;

namespace Provenance.Common.PolFormat;

/// <summary>
/// A home slot's <c>option.bin</c>: sealed under the all-zero key like the viewer's other small files. Each
/// setting is its eight letter name (<c>GOPN1_HF</c>, <c>GOPN1_AO</c>) followed by its value, a little-endian
/// 32-bit number, so a value is changed in place.
/// </summary>
public static class PolOptionFile
{
    private static readonly byte[] Key = new byte[8];

    /// <summary>The file's plaintext, or null when it isn't sealed as <c>option.bin</c> is.</summary>
    public static byte[]? Decrypt(byte[] sealedFile) => new PolFileCipher(Key).Decrypt(sealedFile)?.Data;

    /// <summary>The plaintext sealed, padded to whole blocks around its true length.</summary>
    public static byte[] Encrypt(byte[] plain)
    {
        var padded = new byte[(plain.Length + 7) / 8 * 8];
        plain.CopyTo(padded, 0);
        return new PolFileCipher(Key).Encrypt(padded, (uint)plain.Length);
    }

    /// <summary>A setting's value, or null when the file holds no such setting.</summary>
    public static int? Read(byte[] plain, string name) =>
        At(plain, name) is { } at ? BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(at)) : null;

    /// <summary>Sets a setting's value in place; false, with nothing changed, when the file holds no such setting.</summary>
    public static bool Write(byte[] plain, string name, int value)
    {
        if (At(plain, name) is not { } at) return false;
        BinaryPrimitives.WriteInt32LittleEndian(plain.AsSpan(at), value);
        return true;
    }

    /// <summary>Where the value after the setting's first name starts, when all four of its bytes are there.</summary>
    private static int? At(byte[] plain, string name)
    {
        var key = Encoding.ASCII.GetBytes(name);
        var found = plain.AsSpan().IndexOf(key);
        return found >= 0 && found + key.Length + 4 <= plain.Length ? found + key.Length : null;
    }
}
