using System.Buffers.Binary;
using System.IO;
using System.Text;
using Provenance.Common.IO;
using Provenance.Common.Patcher;
using Serilog;
using Microsoft.Win32;

namespace Provenance.Common.PolFormat;

/// <summary>Reads and writes a product's <c>patch.ver</c>, the install's claim about the version it holds.</summary>
public static class PatchVer
{
    // The last 256 bytes hold the version text, in from offset 24
    private const int TextOffset = 24;
    /// <summary>
    /// TextSize counts the text field up to its NUL, so a stored version holds at most 255 bytes.
    /// PlainSize is 280, a multiple of 8, which is why Encode needs no padding.
    /// </summary>
    private const int TextSize = 256;
    private const int PlainSize = TextOffset + TextSize;

    /// <summary>The eight byte key one product's <c>patch.ver</c> is locked under.</summary>
    /// <param name="productId">The product's PlayOnline id, which is entered into the key.</param>
    /// <param name="interfaceValue">The registry's Interface value, or <c>null</c> for none.</param>
    public static byte[] Key(int productId, string? interfaceValue)
    {
        var key = new byte[8];
        // A null Interface value is read as "" here, so the key comes from the product id alone.
        var value = Encoding.Latin1.GetBytes(interfaceValue ?? "");
        for (var i = 0; i < value.Length; i++)
            key[i % 8] += value[i];
        // The id is added to the whole key read as one little-endian number, so a carry crosses
        // bytes. Key bytes FF 00 … plus 1 become 00 01 …
        BinaryPrimitives.WriteUInt64LittleEndian(key, BinaryPrimitives.ReadUInt64LittleEndian(key) + (ulong)productId);
        return key;
    }

    /// <summary>The registry's <c>Interface</c> value, or <c>null</c> with none set.</summary>
    /// <param name="hive">The product's POL key under the registry's SOFTWARE\POL.</param>
    /// <param name="productId">The product's id, whose four digit name is read.</param>
    public static string? InterfaceValue(string hive, int productId)
    {
        // The 32-bit view is opened so a 64-bit process reads the same keys a 32-bit one would.
        using var pol = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        // The subkey path is taken from the root of HKLM, so hive has to carry its full path from
        // there.
        using var key = pol.OpenSubKey(hive + @"\Interface");
        // The value name is the id padded to four digits, so 7 reads "0007". A value that is not a
        // string gives null.
        return key?.GetValue(productId.ToString("0000")) as string;
    }

    /// <summary>The version a <c>patch.ver</c> blob holds, or <c>null</c> when the key is not the one it was locked under.</summary>
    /// <param name="blob">The whole file.</param>
    /// <param name="key8">The eight byte key the blob is locked under.</param>
    public static string? Decode(ReadOnlySpan<byte> blob, byte[] key8)
    {
        var plaintext = new PolFileCipher(key8).Decrypt(blob);
        // Both a null from the cipher and a result shorter than 280 bytes read as no version,
        // which lets Read try its next key.
        if (plaintext is not { Data.Length: >= PlainSize })
            return null;
        var text = plaintext.Value.Data.AsSpan(TextOffset, TextSize);
        // The text ends at the first NUL. With none, all 256 bytes are taken.
        var end = text.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? text : text[..end]);
    }

    /// <summary>The blob a version is stored as.</summary>
    /// <param name="version">The version the install claims.</param>
    /// <param name="key8">The eight byte key the blob is locked under.</param>
    public static byte[] Encode(string version, byte[] key8)
    {
        // The buffer starts zeroed, so bytes 0 to 23 and everything after the text stay zero.
        var plaintext = new byte[PlainSize];
        var text = Encoding.Latin1.GetBytes(version);
        // Using >= keeps at least one NUL in the field, which Decode relies on to find the end.
        if (text.Length >= TextSize)
            throw new ArgumentException("The version text is too long.", nameof(version));
        text.CopyTo(plaintext, TextOffset);
        return new PolFileCipher(key8).Encrypt(plaintext, PlainSize);
    }

    /// <summary>The version the install's <c>patch.ver</c> claims.</summary>
    /// <param name="product">The product whose <c>patch.ver</c> is read.</param>
    public static string Read(PatchProduct product)
    {
        var path = FileIn(product.Folder);
        // A missing file means no version, not an error.
        if (!File.Exists(path))
            return "";
        var blob = File.ReadAllBytes(path);
        // The seeded key comes first; falling back to the bare key keeps a file sealed without the
        // Interface value readable too.
        return Decode(blob, SeededKey(product))
            ?? Decode(blob, Key(product.Id, null))
            ?? throw new InvalidDataException($"The {product.Name} version file (patch.ver) could not be read.");
    }

    /// <summary>The version the install's <c>patch.ver</c> claims, or "" when it cannot be read.</summary>
    /// <param name="product">The product whose <c>patch.ver</c> is read.</param>
    /// <remarks>
    /// The update check writes the version afresh, so a <c>patch.ver</c> it cannot read back costs
    /// nothing, while the throw in <see cref="Read"/> takes the whole check down with it.
    /// </remarks>
    public static string ReadOrEmpty(PatchProduct product)
    {
        try
        {
            return Read(product);
        }
        catch (InvalidDataException e)
        {
            // Only unreadable contents are forgiven. I/O errors still propagate.
            Log.Warning(e, "Treating the {Product} patch.ver as no version, the update check rewrites it", product.Name);
            return "";
        }
    }

    /// <summary>The version a <c>patch.ver</c> holds when it is sealed under the seeded key, <c>null</c> otherwise.</summary>
    /// <param name="product">The product whose <c>patch.ver</c> is read.</param>
    public static string? ReadSeeded(PatchProduct product)
    {
        var path = FileIn(product.Folder);
        // There is no fallback to the bare key, so null also covers a file sealed without the
        // Interface value, as well as a missing file.
        return File.Exists(path) ? Decode(File.ReadAllBytes(path), SeededKey(product)) : null;
    }

    /// <summary>Seals a version in the install's <c>patch.ver</c>.</summary>
    /// <param name="product">The product whose <c>patch.ver</c> is written.</param>
    /// <param name="version">The version to claim.</param>
    public static void Write(PatchProduct product, string version)
    {
        var path = FileIn(product.Folder);
        // The blob is encoded before the file is touched, so a version that is too long throws and
        // leaves the old file as it was.
        var blob = Encode(version, SeededKey(product));
        AtomicFile.ClearReadOnly(path);
        AtomicFile.Write(path, blob);
    }

    /// <summary>Removes an install's <c>patch.ver</c>.</summary>
    /// <param name="folder">The install's folder.</param>
    public static void Drop(string folder)
    {
        var path = FileIn(folder);
        AtomicFile.DeleteReadOnly(path);
    }

    private static string FileIn(string folder) => Path.Combine(folder, "patch.ver");

    /// <summary>
    /// A configured PatchVerInterface wins. The registry is read only when it is null.
    /// </summary>
    private static byte[] SeededKey(PatchProduct product) =>
        Key(product.Id, product.PatchVerInterface ?? InterfaceValue(product.RegistryHive, product.Id));
}
