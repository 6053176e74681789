using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Provenance.Common.Mirror;

/// <summary>
/// How the mirror's manifests travel: JSON with Brotli.
/// </summary>
internal static class MirrorJson
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively. Pack and Unpack share these options,
    /// so field names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static byte[] Pack<T>(T value)
    {
        using var ms = new MemoryStream();
        // The Brotli stream must be disposed before ToArray so its last block is flushed;
        // leaveOpen keeps ms usable.
        using (var br = new BrotliStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            JsonSerializer.Serialize(br, value, Options);
        return ms.ToArray();
    }

    /// <summary>
    /// A manifest JSON field that is missing or empty.
    /// </summary>
    public static bool Blank(string? s) => string.IsNullOrEmpty(s);

    /// <summary>
    /// A SHA-256 value, printed as 64 lower-case hexadecimal digits.
    /// </summary>
    public static bool IsSha256(string? s) => s is { Length: 64 } && s.All(c => char.IsAsciiDigit(c) || (c is >= 'a' and <= 'f'));

    /// <summary>
    /// Read a manifest back. A malformed manifest is reported as invalid data.
    /// </summary>
    public static T Unpack<T>(ReadOnlySpan<byte> data) where T : class
    {
        // Callers see decoder and serializer failures only as InvalidDataException.
        try
        {
            using var input = new MemoryStream(data.ToArray());
            using var br = new BrotliStream(input, CompressionMode.Decompress);
            // A body of JSON null deserializes to null, hence the throw.
            return JsonSerializer.Deserialize<T>(br, Options)
                ?? throw new InvalidDataException("mirror JSON is null");
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or ArgumentException or InvalidOperationException)
            { throw new InvalidDataException("mirror data is malformed: " + ex.Message, ex); }
    }
}
