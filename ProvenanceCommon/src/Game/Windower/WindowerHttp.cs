using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Provenance.Common.IO;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Hosts marked silent stay skipped for as long as this instance lives; nothing here ever removes
/// one from the set.
/// </summary>
public sealed class WindowerHttp : IDisposable
{
    /// <summary>
    /// Bounds both the TCP connect and the wait for response headers on each hop, so a silent host
    /// costs about 5 seconds before it is marked offline.
    /// </summary>
    public static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(45);
    public static readonly DateTime NoFile = DateTime.FromFileTimeUtc(0);

    // The launcher version named in the User-Agent when none is known.
    public static readonly Version DefaultLauncher = new(4, 7, 9, 3);

    /// <summary>
    /// Hops 0 to 49 may redirect. A redirect answer at hop 50 ends the fetch as an HTTP error, so
    /// at most 50 redirects are followed.
    /// </summary>
    private const int MaxRedirects = 50;
    private readonly HttpClient _client;
    private readonly HashSet<string> _offline = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Longest answer read into memory.</summary>
    internal long MaxBytes { get; set; } = 16 * 1024 * 1024;

    /// <summary>A downloaded file can be large, so it has a far higher cap.</summary>
    internal long MaxDownloadBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>Built from <see cref="DefaultLauncher"/> unless set otherwise.</summary>
    public string UserAgent { get; set; } = UserAgentFor(DefaultLauncher);

    public WindowerHttp(HttpMessageHandler? handler = null)
    {
        // HttpClient disposes this handler along with itself, so a handler passed in is owned from
        // here on.
        _client = new HttpClient(handler ?? CreateHandler())
        {
            // No overall timeout: a large download can take many minutes. Streaming plus an idle
            // (rather than total) cut-off handles it.
            Timeout = Timeout.InfiniteTimeSpan,
            // HTTP/1.1 on every request.
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>Hosts that didn't answer this session; they aren't asked again, so an offline install doesn't block.</summary>
    public IReadOnlyCollection<string> OfflineHosts => _offline;

    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseProxy = false,
        AllowAutoRedirect = false,                  // followed by hand, so the URL can be named correctly throughout
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
        PreAuthenticate = false,
        ConnectTimeout = HeaderTimeout,

        ActivityHeadersPropagator = null,           // nothing here talks to OpenTelemetry, so spend nothing on it

        // TLS 1.2 only.
        SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 },

        // The first request on each connection asks for Keep-Alive in its Connection header.
        ConnectCallback = ConnectAsync
    };

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        // InitialRequestMessage is the request that opened this connection; later requests reusing
        // it don't pass through here. Contains keeps the value from being added twice.
        HttpHeaderValueCollection<string> connection = context.InitialRequestMessage.Headers.Connection;
        if (!connection.Contains("Keep-Alive")) connection.Add("Keep-Alive");

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, ct);
            // The stream owns the socket, so closing the pooled connection also closes the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // On a failed or cancelled connect nothing else holds the socket, so it is disposed
            // before the error goes on.
            socket.Dispose();
            throw;
        }
    }

    public static string UserAgentFor(Version launcher)
    {
        // A zero major version counts as unknown. Example: DefaultLauncher on 64-bit Windows
        // reporting 10.0 gives "Windower/4.7 (Windows NT 10.0; WOW64)"; only major and minor
        // appear.
        if (launcher.Major == 0) launcher = DefaultLauncher;
        // WOW64 follows the operating system's bitness, not this process's.
        Version os = Environment.OSVersion.Version;
        return $"Windower/{launcher.Major}.{launcher.Minor} (Windows NT {os.Major}.{os.Minor}"
            + (Environment.Is64BitOperatingSystem ? "; WOW64" : "") + ")";
    }

    /// <summary>The file's modified stamp, or <see cref="NoFile"/> when there isn't one.</summary>
    public static DateTime Modified(string file) =>
        File.Exists(file) ? File.GetLastWriteTimeUtc(file) : NoFile;

    /// <summary>An RFC 1123 date, GMT - the form both the request and the answer are meant to use.</summary>
    public static string HttpDate(DateTime utc) => utc.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Asks for the file into <paramref name="file"/> only when it's newer than <paramref name="modified"/>.
    /// A file that can't be created is reported as a broken fetch rather than thrown.
    /// </summary>
    public async Task<WindowerFetch> DownloadAsync(Uri site, string url, string file, DateTime? modified, CancellationToken ct)
    {
        FileStream? output = null;
        DateTime? stamp = null;
        bool kept = false;
        try
        {
            // CreateNew fails when the file already exists. FetchAsync reports that IOException as
            // Broken while output stays null, so the existing file is never deleted below.
            WindowerFetch result = await FetchAsync(site, url, modified, () => output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None),
                t => stamp = t, MaxDownloadBytes, ct);

            // The time is set through the open handle before disposal, because FileShare.None
            // blocks a path-based call. Without Last-Modified the current time is used. If setting
            // it fails, the download still counts.
            if (result.Ok && output is not null)
            {
                // The date the server sent, so the next ask can say what is already here.
                try { File.SetLastWriteTimeUtc(output.SafeFileHandle, stamp ?? DateTime.UtcNow); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }

            // If FetchAsync throws, for example on the caller's cancel, kept stays false and a
            // partly written file is deleted.
            kept = result.Ok;
            return result;
        }
        finally
        {
            // Deleting only what this call created, and only when it wasn't kept.
            if (output is not null)
            {
                // Closed first, since the FileShare.None handle would block the delete.
                await output.DisposeAsync();
                if (!kept) FileDelete.Try(file);
            }
        }
    }

    /// <summary>For answers that are read into memory rather than saved to a file.</summary>
    public async Task<(WindowerFetch Fetch, byte[]? Body)> GetBytesAsync(
        Uri site, string url, DateTime? modified = null, CancellationToken ct = default)
    {
        // The bytes are copied out only on success, so a cut-off or oversized answer yields a null
        // body.
        var buffer = new MemoryStream();
        var fetch = await FetchAsync(site, url, modified, () => buffer, _ => { }, MaxBytes, ct);
        return (fetch, fetch.Ok ? buffer.ToArray() : null);
    }

    // `open` is only asked for after the answer is known to be good, so a request that fails doesn't leave
    // a truncated file behind.
    private async Task<WindowerFetch> FetchAsync(Uri site, string url, DateTime? modified,
        Func<Stream> open, Action<DateTime?> lastModified, long cap, CancellationToken ct)
    {
        // Offline tracking uses the site's host, not a redirect target's, so a silent redirect
        // target also marks the starting site offline.
        string host = site.Host;
        Uri uri = new(site, url);
        // Only for log lines. A local time is converted to UTC as in Request, and an Unspecified
        // kind is taken as UTC already.
        string since = modified is { } d ? $" (If-Modified-Since: {HttpDate(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d)})" : "";

        if (_offline.Contains(host))
        {
            Log(uri, since, "not sent, " + host + " didn't answer earlier");
            return new WindowerFetch(WindowerFetchOutcome.HostOffline, host, 0);
        }

        // Redirects are followed by hand: an https address may only lead to https, an http one to either,
        // and no more than MaxRedirects of them.
        HttpResponseMessage? resp = null;
        try
        {
            for (int hop = 0; ; hop++)
            {
                using HttpRequestMessage req = Request(uri, modified);
                // Each hop gets its own HeaderTimeout, while the caller's token still cancels the
                // whole fetch.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(HeaderTimeout);
                try
                {
                    // Returns once headers arrive, leaving the body unbuffered so the cap and
                    // ReadTimeout below govern it.
                    resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, wait.Token);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    // Not answering is not an error - the caller goes on with what it already has.
                    Log(uri, since, $"no answer ({ex.GetType().Name})");
                    // A timeout cancels wait.Token but not ct, so it counts as no answer; the
                    // caller's own cancel is rethrown.
                    _offline.Add(host);
                    return new WindowerFetch(WindowerFetchOutcome.Unreachable, host, 0);
                }

                {
                    int status = (int)resp.StatusCode;
                    if (status != (int)HttpStatusCode.OK) Log(uri, since, status.ToString(CultureInfo.InvariantCulture));
                    // Only 300-303 and 307 with a Location header are followed. A redirect without
                    // one, and 304, leave the loop and are judged after it.
                    if (status is >= 300 and <= 303 or 307 && resp.Headers.Location is { } next)
                    {
                        if (hop >= MaxRedirects) return new WindowerFetch(WindowerFetchOutcome.HttpError, uri.Host, status);

                        // A relative Location resolves against the current hop's URL, not the
                        // site.
                        Uri target = next.IsAbsoluteUri ? next : new Uri(uri, next);
                        // Uri.Scheme is lowercase, so the plain comparison holds. http may go to
                        // https; https to http is refused as an HTTP error.
                        bool ok = target.Scheme == Uri.UriSchemeHttps
                            || (target.Scheme == Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps);
                        if (!ok) return new WindowerFetch(WindowerFetchOutcome.HttpError, uri.Host, status);

                        // Disposed so its connection can be reused, and nulled so a failing next
                        // send leaves no stale response for the catch or finally.
                        resp.Dispose();
                        resp = null;
                        // The next request is rebuilt from modified, so every hop, 303 included,
                        // is a GET with the same If-Modified-Since.
                        uri = target;
                        continue;
                    }

                    break;
                }
            }

            // resp can't be null here: the loop only breaks with a response set.
            int http = (int)resp.StatusCode;
            if (http == (int)HttpStatusCode.NotModified) return new WindowerFetch(WindowerFetchOutcome.NotModified, uri.Host, http);
            if (http != (int)HttpStatusCode.OK) return new WindowerFetch(WindowerFetchOutcome.HttpError, uri.Host, http);

            // Called before open, so DownloadAsync has the stamp in hand; null when the header is
            // absent.
            lastModified(resp.Content.Headers.LastModified?.UtcDateTime);

            // An answer that says it is longer than the cap is refused up front, never buffered or saved.
            long? expected = resp.Content.Headers.ContentLength;
            // Example: MaxBytes is 16 × 1024 × 1024 = 16,777,216, so a Content-Length of
            // 16,777,217 is refused without reading.
            if (expected is { } length && length > cap)
            {
                Log(uri, since, $"200, {length:N0} bytes is too big");
                return new WindowerFetch(WindowerFetchOutcome.Broken, uri.Host, http);
            }

            long got = 0;
            await using Stream body = await resp.Content.ReadAsStreamAsync(ct);
            {
                // The caller owns and disposes this stream. It is opened only after status and
                // declared size passed.
                Stream output = open();
                var buf = new byte[4096];
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                for (;;)
                {
                    // Re-armed before each read, so 45 s of silence between chunks trips it
                    // however long the whole transfer takes.
                    read.CancelAfter(ReadTimeout);
                    int n = await body.ReadAsync(buf, read.Token);
                    if (n == 0) break;

                    // Checked before writing. Example: 16,775,000 bytes in plus a 4,096-byte chunk
                    // is 16,779,096, over 16,777,216, so nothing of that chunk is written.
                    if (got + n > cap)
                    {
                        Log(uri, since, $"200, too big, stopped at {cap:N0} bytes");
                        return new WindowerFetch(WindowerFetchOutcome.Broken, uri.Host, http);
                    }
                    await output.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                }
                await output.FlushAsync(ct);

                // A body shorter than its Content-Length is Broken and DownloadAsync deletes it;
                // with no Content-Length whatever arrived counts.
                bool complete = expected is null || expected.Value == got;
                Log(uri, since, $"200, {got:N0} bytes" + (complete ? "" : $" of {expected:N0}"));
                return new WindowerFetch(complete ? WindowerFetchOutcome.Fetched : WindowerFetchOutcome.Broken, uri.Host, http);
            }
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Cut off or failed while reading the answer or writing it out.
            Log(uri, since, $"cut off ({ex.GetType().Name})");
            // Status is 0 when no response exists yet.
            return new WindowerFetch(WindowerFetchOutcome.Broken, uri.Host, (int)(resp?.StatusCode ?? 0));
        }
        finally { resp?.Dispose(); }
    }

    // One log line for every outcome on this path, at Debug so an ordinary run keeps its short log.
    private static void Log(Uri uri, string since, string what) => Serilog.Log.Debug("Windower update: {Line}", $"GET {uri}{since} -> {what}");

    // Only User-Agent, If-Modified-Since and Host are set here.
    private HttpRequestMessage Request(Uri uri, DateTime? modified)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, uri) { Version = HttpVersion.Version11 };
        req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        if (modified is { } d) req.Headers.TryAddWithoutValidation("If-Modified-Since", HttpDate(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d));

        // Host as the URL names it, with the port only when it isn't the scheme's default.
        string name = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost;
        // IdnHost gives the ASCII form of an international name. The port appears only when
        // non-default, e.g. "name:8080" for http on 8080.
        req.Headers.Host = uri.IsDefaultPort ? name : $"{name}:{uri.Port}";
        return req;
    }

    public void Dispose() => _client.Dispose();
}
