/*
 * Hashes a file, a stream or a byte span with SHA-256 and returns lowercase hex. The path
 * overloads open the file with SharedFile's share flags, so a file another program holds open can
 * still be hashed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Provenance.Common.IO;

/// <summary>
/// SHA-256 over files, streams and bytes, rendered as lowercase hex.
/// </summary>
public static class FileHash
{
    public static string Sha256(string path)
    {
        return Sha256(path, out _);
    }

    public static string Sha256(string path, out long length)
    {
        using var s = SharedFile.OpenRead(path, bufferSize: 81920, options: FileOptions.SequentialScan);
        var hash = Sha256(s);
        // After a full read the stream's position is the number of bytes hashed.
        length = s.Position;
        return hash;
    }

    public static string Sha256(Stream s)
    {
        // Rewinding makes the hash cover the whole stream wherever the caller left it. A stream
        // that can't seek is hashed from its current position.
        if (s.CanSeek)
        {
            s.Position = 0;
        }

        return Convert.ToHexStringLower(SHA256.HashData(s));
    }

    public static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
