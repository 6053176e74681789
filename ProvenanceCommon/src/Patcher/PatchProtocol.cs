/*
 * Builds and checks the binary messages exchanged with a PlayOnline update server. Each request
 * starts with Frame, which lays out a 16-byte header, then has its fields written, and is finished
 * by Seal, which stores a checksum. Each reply goes through Check before ParseVersion,
 * ParseManifest or ParseRange read its body. Bytes 4 to 7 stay zero until Seal fills them.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Provenance.Common.Patcher;

/// <summary>The wire format a PlayOnline update server speaks: framing, requests, and what a reply is checked against.</summary>
public static class PatchProtocol
{
    /// <summary>
    /// Each reply command is its request command plus one.
    /// </summary>
    public const int Manifest = 1;
    public const int ManifestData = 2;
    public const int Range = 3;
    public const int RangeData = 4;
    public const int Version = 7;
    public const int VersionData = 8;
    /// <summary>
    /// The largest file part ParseRange accepts in one reply.
    /// </summary>
    public const int MaxRange = 65536;

    /// <summary>An empty message of the given kind and length, with its length, magic and command in place.</summary>
    static byte[] Frame(int cmd, int length)
    {
        byte[] message = new byte[length];
        // Offset 0 holds the whole message length, which Check later compares with the received
        // length.
        BinaryPrimitives.WriteInt32LittleEndian(message, length);
        "POLP"u8.CopyTo(message.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), cmd);
        return message;
    }

    /// <summary>Proves the rest of a message with its first four bytes.</summary>
    static byte[] Seal(byte[] f)
    {
        // The first four bytes of the MD5 of everything from offset 8 onward, covering the magic,
        // the command and the body, are stored at offset 4. Check recomputes the same hash.
        MD5.HashData(f.AsSpan(8)).AsSpan(0, 4).CopyTo(f.AsSpan(4));
        return f;
    }

    static void Ids(Span<byte> at, string tag, string product)
    {
        // The tag keeps at most three characters. The product always takes four bytes, so a
        // product shorter than four characters makes AsSpan throw.
        Encoding.ASCII.GetBytes(tag.AsSpan(0, Math.Min(3, tag.Length)), at);
        Encoding.ASCII.GetBytes(product.AsSpan(0, 4), at.Slice(4));
    }

    public static byte[] ManifestRequest(string tag, string product)
    {
        byte[] f = Frame(1, 24);
        Ids(f.AsSpan(16), tag, product);
        return Seal(f);
    }

    public static byte[] RangeRequest(long offset, int length, string tag, string product, string path)
    {
        byte[] name = Encoding.Latin1.GetBytes(path);
        // The 37 bytes are 36 of fixed fields plus one trailing zero after the name. For example,
        // a 10-byte path gives a 47-byte frame with 11 at offset 32.
        byte[] f = Frame(3, name.Length + 37);
        // The checked cast throws OverflowException for a negative offset or one past the uint
        // range, so an offset never wraps silently.
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(16), checked((uint)offset));
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(20), length);
        Ids(f.AsSpan(24), tag, product);
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(32), name.Length + 1);
        name.CopyTo(f.AsSpan(36));
        return Seal(f);
    }

    public static byte[] VersionRequest(string tag, string product, string localVersion)
    {
        byte[] f = Frame(7, 88);
        Ids(f.AsSpan(16), tag, product);
        byte[] text = Encoding.Latin1.GetBytes(localVersion);
        // Copying at most 63 bytes into the 64-byte field at 24 leaves the last byte zero, so the
        // text always ends with a terminator.
        text.AsSpan(0, Math.Min(text.Length, 63)).CopyTo(f.AsSpan(24));
        return Seal(f);
    }

    /// <summary>Checks a reply's proof, length fields and command.</summary>
    public static void Check(ReadOnlySpan<byte> f, int cmd)
    {
        if (f.Length < 16 || BinaryPrimitives.ReadInt32LittleEndian(f) != f.Length || !f.Slice(8, 4).SequenceEqual("POLP"u8))
            throw new InvalidDataException("PlayOnline's update server sent a damaged reply.");
        if (!MD5.HashData(f.Slice(8)).AsSpan(0, 4).SequenceEqual(f.Slice(4, 4)))
            throw new InvalidDataException("PlayOnline's update server sent a reply that failed its check.");
        if (BinaryPrimitives.ReadInt32LittleEndian(f.Slice(12)) != cmd)
            throw new InvalidDataException($"PlayOnline's update server sent reply {BinaryPrimitives.ReadInt32LittleEndian(f.Slice(12))}, not {cmd}.");
    }

    /// <summary>A version reply's four strings: the server string and the three fields before it.</summary>
    public sealed record VersionReply(string Server, string S0, string S1, string S2);

    public static VersionReply ParseVersion(byte[] f)
    {
        Check(f, VersionData);
        if (f.Length < 92) throw new InvalidDataException("PlayOnline's update server sent a short version reply.");
        int length = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(88));
        // The server string's length at 88 must stay below 256 and fit inside the reply.
        if (length < 0 || length >= 256 || 92 + length > f.Length)
            throw new InvalidDataException("PlayOnline's update server sent a bad version.");
        string server = Encoding.Latin1.GetString(f, 92, length).TrimEnd('\0');
        // The 64-byte area at 24 is split on zeros, and any of its first three fields that is
        // absent becomes an empty string.
        string[] strings = Encoding.Latin1.GetString(f, 24, 64).Split('\0');
        string S(int i) => i < strings.Length ? strings [i] : "";
        return new VersionReply(server, S(0), S(1), S(2));
    }

    public static ReadOnlyMemory<byte> ParseManifest(byte[] f)
    {
        Check(f, ManifestData);
        // Byte 16 must be 2; the manifest body starts right after it.
        if (f.Length < 21 || f [16] != 2)
            throw new InvalidDataException("PlayOnline's update server sent a manifest of an unknown kind.");
        return f.AsMemory(17);
    }

    public static ReadOnlyMemory<byte> ParseRange(byte[] f, int requested)
    {
        Check(f, RangeData);
        if (f.Length < 28) throw new InvalidDataException("PlayOnline's update server sent a short file part.");
        int length = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(20));
        int padding = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(24));
        // The 28L keeps the bounds sum in long, so large padding values can't overflow and slip
        // past the check.
        if (length is < 0 or > MaxRange || length != requested || padding < 0 || 28L + padding + length > f.Length)
            throw new InvalidDataException("PlayOnline's update server sent a damaged file part.");
        return f.AsMemory(28 + padding, length);
    }
}
