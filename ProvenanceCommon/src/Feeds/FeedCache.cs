using System.IO;
using Provenance.Common.IO;
using System.Text;

namespace Provenance.Common.Feeds;

/// <summary>
/// A 3-hour disk cache for one feed response, with the ETag/Last-Modified stored beside it so a repeat
/// GET costs the server a header comparison rather than the body. The body is kept verbatim — the
/// SingleFeed path re-parses it through the existing normalizer, so nothing about re-parsing changes.
/// </summary>
public static class FeedCache
{
    internal static string? RootOverride { get; set; }

    /// <summary>
    /// A null root turns the cache off. Every caller treats a null path as a miss, or skips the
    /// write.
    /// </summary>
    internal static string? Folder(string name)
    {
        var root = RootOverride ?? AppPaths.UserData;
        return root == null ? null : Path.Combine(root, "cache", name);
    }

    private static string? CachePath(string url)
    {
        var dir = Folder("feeds");
        // Hashing the URL gives each URL one fixed-length, filename-safe name, so every region and
        // feed kind gets its own file.
        return dir == null ? null : Path.Combine(dir, FileHash.Sha256(Encoding.UTF8.GetBytes(url)) + ".cache");
    }

    /// <summary>A cached feed response, or null. SavedAt is when it was written, which is how the Refresh throttle works.</summary>
    public static async Task<Entry?> ReadAsync(string url, CancellationToken ct)
    {
        try
        {
            // The size cap works out to 2,097,152 + 65,536 = 2,162,688 bytes.
            var path = CachePath(url);
            // A cache file is body plus headers, so the whole file is bounded just past the body cap — a little
            // headroom for the header lines. Anything bigger is tampered with or a collision, and is treated as
            // no cache rather than read into memory; SingleFeed calls this for a poll of any size the operator's
            // endpoint sends.
            if (path == null || !System.IO.File.Exists(path) || new FileInfo(path).Length > FeedClient.MaxReplyBytes + 64 * 1024)
                return null;

            var raw = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // The first blank line ends the header block. Everything after it is the body,
            // returned verbatim even when the body has blank lines of its own.
            var split = raw.IndexOf("\n\n", StringComparison.Ordinal);
            if (split < 0) return null;
            var headers = raw[..split].Split('\n');

            return new Entry(raw[(split + 2)..], Last(headers, "ETag:"), Last(headers, "Last-Modified:"),
                System.IO.File.GetLastWriteTimeUtc(path));
        }
        catch { return null; }  // a cache that cannot be read is a cache miss
    }

    /// <summary>
    /// Marks the entry as freshly fetched without rewriting it. A 304 means "your copy is current", so the
    /// server was consulted — which is exactly what the Refresh throttle measures. Without this, a Worker returning
    /// nothing but 304s would defeat the AGENTS.md rule of at most one fetch per ten seconds.
    /// </summary>
    public static void Touch(string url)
    {
        // SavedAt is read from this write time, so bumping it is what makes a 304 count as a fresh
        // fetch.
        try { var path = CachePath(url); if (path != null && File.Exists(path)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch { /* touching a cache timestamp is best-effort */ }
    }

    public static void Write(string url, string body, string? etag, string? lastModified)
    {
        try
        {
            var path = CachePath(url);
            if (path == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A null validator is written as a bare "ETag: " line, which Last reads back as null.
            AtomicFile.Write(path, $"ETag: {etag}\nLast-Modified: {lastModified}\n\n{body}");
        }
        catch { /* a cache that cannot be written is still a working feed read */ }
    }

    /// <summary>The last header line with this name, without its prefix — null when absent or empty. Pure, for the fetch test.</summary>
    internal static string? Last(string[] lines, string name)
    {
        var line = lines.LastOrDefault(l => l.StartsWith(name, StringComparison.Ordinal));
        // Only the first colon is cut, so colons inside the value survive: "ETag: \"a:1\"" gives
        // "\"a:1\"", and a time such as 10:00:00 stays whole.
        var value = line?[(line.IndexOf(':') + 1)..].Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public sealed record Entry(string Body, string? ETag, string? LastModified, DateTime SavedAt);
}
