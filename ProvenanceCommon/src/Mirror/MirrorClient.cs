using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Provenance.Common.IO;

namespace Provenance.Common.Mirror;

/// <summary>
/// Reads a mirror over HTTP (ADR-0161): its pointers, indexes and list of builds, each opened under the
/// keys this copy trusts, and ranges of its packs. What doesn't verify reads as not there; a network
/// fault surfaces as an <see cref="HttpRequestException"/>.
/// </summary>
public sealed class MirrorClient
{
    /// <summary>The mirror every job reads unless it is handed another: the CDN, the built-in keys and the
    /// user's publish memory. Set to another client to read a mirror elsewhere.</summary>
    public static MirrorClient Shared { get; internal set; } = new(MirrorLayout.BaseUrl, MirrorKeys.Trusted, MirrorSeen.Shared);

    private readonly Uri _base;
    private readonly IReadOnlyDictionary<string, ECDsa> _trusted;
    private readonly MirrorSeen _seen;
    private readonly HttpClient _http;

    /// <param name="baseUrl">Where the store's keys are found, ending in a slash.</param>
    /// <param name="trusted">The keys a signed object has to verify under.</param>
    /// <param name="seen">The publish memory a pointer has to pass.</param>
    /// <param name="http">The client the requests go through; one of its own when null.</param>
    public MirrorClient(string baseUrl, IReadOnlyDictionary<string, ECDsa> trusted, MirrorSeen seen, HttpClient? http = null)
    {
        _base = new Uri(baseUrl);
        _trusted = trusted;
        _seen = seen;
        // Decompression stays off, so a pack's byte ranges are the stored bytes.
        _http = http ?? new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.None });
    }

    /// <summary>What a region is served at now, or null when there is no pointer, it doesn't verify, it is for
    /// another region, or it is older than a publish this client already took.</summary>
    public async Task<MirrorPointer?> GetPointerAsync(string region, CancellationToken ct)
    {
        var pointer = Open(await GetSignedAsync(MirrorLayout.PointerKey(region), ct), b => MirrorPointer.FromBytes(b));
        // Accept is asked last, so only a pointer for this region moves its high-water mark.
        return pointer is not null && pointer.Region == region && _seen.Accept(region, pointer.Published) ? pointer : null;
    }

    /// <summary>The packed index of one release, or null when there is none, it doesn't verify, it names
    /// another release, or it was published before the floor.</summary>
    public async Task<MirrorIndex?> GetIndexAsync(string region, string product, string version, CancellationToken ct)
    {
        var index = Open(await GetSignedAsync(MirrorLayout.PackedIndexKey(region, product, version), ct), b => MirrorIndex.FromBytes(b));
        // The downloads read packs only, so a per-file index can't be acted on.
        return index is { Format: MirrorIndex.PackedFormat } && index.Region == region && index.Product == product
            && index.Version == version && index.Published >= _seen.Floor ? index : null;
    }

    /// <summary>The signed list of viewer builds and the blob it came in, or null when there is none or it
    /// doesn't verify.</summary>
    public async Task<(MirrorBuilds, byte[])?> GetBuildsAsync(CancellationToken ct)
    {
        var blob = await GetSignedAsync(MirrorLayout.BuildsKey, ct);
        return blob is not null && MirrorBuilds.FromSigned(blob, _trusted) is { } list ? (list, blob) : null;
    }

    /// <summary>
    /// <paramref name="length"/> bytes of a pack from <paramref name="start"/> on, as a stream that ends with
    /// them. <paramref name="arrived"/> hears of every read that brought bytes.
    /// </summary>
    public async Task<Stream> OpenSpanAsync(string region, string pack, long start, long length, CancellationToken ct,
        Action<int>? arrived = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, MirrorLayout.PackKey(region, pack)));
        request.Headers.Range = new RangeHeaderValue(start, start + length - 1);
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            response.EnsureSuccessStatusCode();
            // Only the range asked for will do: a whole pack answered with 200, or a range that starts
            // elsewhere, would put other bytes where the entries are read.
            if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != start)
                throw new HttpRequestException($"the mirror didn't answer with bytes {start}- of pack {pack}", null, response.StatusCode);
            return new Bounded(await response.Content.ReadAsStreamAsync(ct), length, arrived, response);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads one entry's stored bytes off <paramref name="body"/>, exactly its compressed size, decodes them
    /// and writes the file to every target once its size and SHA-256 are the index's.
    /// <paramref name="counted"/> hears of each stored byte as it is read.
    /// </summary>
    /// <exception cref="InvalidDataException">The bytes don't decode to the file the index names.</exception>
    public static async Task DecodeAsync(Stream body, MirrorEntry entry, string[] targets, CancellationToken ct,
        Action<long>? counted = null)
    {
        var stored = new Bounded(body, entry.CompressedSize, n => counted?.Invoke(n), null);
        var first = targets[0];
        Directory.CreateDirectory(Path.GetDirectoryName(first)!);
        AtomicFile.ClearReadOnly(first);
        await AtomicFile.BuildAsync(first, async tmp =>
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            await using (var brotli = new BrotliStream(stored, CompressionMode.Decompress, leaveOpen: true))
            {
                var buffer = new byte[81920];
                try
                {
                    for (int n; (n = await brotli.ReadAsync(buffer, ct)) > 0;)
                    {
                        hash.AppendData(buffer, 0, n);
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                        size += n;
                    }
                }
                // The decoder reports bytes that aren't Brotli this way.
                catch (InvalidOperationException e)
                {
                    throw new InvalidDataException($"mirror entry {entry.Path} doesn't decode: {e.Message}", e);
                }
            }
            // Whatever the decoder left of the stored bytes is read too, so the body stands at the next
            // entry.
            await stored.CopyToAsync(Stream.Null, ct);
            if (size != entry.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != entry.Sha256)
                throw new InvalidDataException($"mirror entry {entry.Path} didn't decode to the file its index names");
        });
        foreach (var target in targets.Skip(1))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            AtomicFile.ClearReadOnly(target);
            File.Copy(first, target, overwrite: true);
        }
    }

    /// <summary>The bytes at one of the store's keys, or null when the store has none there.</summary>
    private async Task<byte[]?> GetSignedAsync(string key, CancellationToken ct)
    {
        using var response = await _http.GetAsync(new Uri(_base, key), ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>The object a blob carries, when it verifies under the trusted keys and reads.</summary>
    private T? Open<T>(byte[]? blob, Func<byte[], T> read) where T : class
    {
        if (blob is null || !SignedBlob.TryOpen(blob, _trusted, out var body)) return null;
        try { return read(body); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// The next <c>length</c> bytes of a stream, and no more. Ending before them is the answer cut short,
    /// which reads as a network fault. Disposing disposes the stream and its owner only when there is an
    /// owner.
    /// </summary>
    private sealed class Bounded(Stream inner, long length, Action<int>? arrived, IDisposable? owner) : Stream
    {
        private long _left = length;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_left == 0 || buffer.Length == 0) return 0;
            var n = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _left)], ct);
            if (n == 0) throw new HttpIOException(HttpRequestError.ResponseEnded, "the mirror's answer ended early");
            _left -= n;
            arrived?.Invoke(n);
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing && owner is not null)
            {
                inner.Dispose();
                owner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
