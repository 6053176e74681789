using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Provenance.Common.Patcher;

/// <summary>
/// Talks to PlayOnline's update server: it asks for a product's current version,
/// downloads its patch and keeps the link fed while a download crawls by.
/// </summary>
public sealed class PatchSession
{
    private PatchProduct _product;
    private IPatchConnector _connector;
    private string _serverName;

    /// <summary>The server link goes quiet after a minute.</summary>
    public const long KeepAliveMs = 60_000;
    /// <summary>The largest size an unpacked file list may reach.</summary>
    public const long MaxFileListBytes = 256L * 1024 * 1024;

    /// <summary>The host to contact: the product's own host, or one pinned to the address a
    /// previous exchange reached.</summary>
    public PatchTarget Target { get; private set; }

    public PatchSession(PatchProduct product, IPatchConnector connector, string serverName = "update server",
                        System.Net.IPAddress pinned = null)
    {
        _product = product; _connector = connector; _serverName = serverName;
        // The product's own host starts unverified, pinned only if the caller passed an address.
        Target = new PatchTarget(_product.Host, _product.Port, pinned, Optional: false);
    }

    /// <summary>Connect to the product's update server.</summary>
    public PatchConnection Connect(System.Threading.CancellationToken ct)
        => _connector.Open(Target, null, ct) ?? throw new System.InvalidOperationException("The patch connector gave no connection.");

    /// <summary>Ask for the current version, over a link the caller has already open.</summary>
    public PatchProtocol.VersionReply AskVersion(PatchServerLink link, string local,
                                                 System.Threading.CancellationToken ct)
        => PatchProtocol.ParseVersion(link.Exchange(
            PatchProtocol.VersionRequest(_product.TagWire, _product.ProductId, local), ct));

    /// <summary>
    /// Check a version reply: a server that does not know the product, or one that names an
    /// unexpected host, is rejected.
    /// </summary>
    public PolUpdater.RedirectDecision Screen(PatchProtocol.VersionReply r, System.Net.IPAddress reached)
    {
        // The unknown-product check comes first, so a redirect is only weighed for a product the
        // server knows.
        if (r.S0 == "unknown")
            throw new System.IO.InvalidDataException("PlayOnline's update server does not know " + _product.Name + ".");
        PolUpdater.RedirectDecision d = PolUpdater.DecideRedirect(r.S1, reached);
        if (d == PolUpdater.RedirectDecision.Refuse)
            throw new System.IO.InvalidDataException("PlayOnline's " + _serverName + " named an unexpected host.");
        return d;
    }

    /// <summary>
    /// Follow the server's redirect to the host it named and, once connected, make that host,
    /// pinned to the address it was reached at, the new target.
    /// </summary>
    public PatchConnection Follow(PatchProtocol.VersionReply r, System.IDisposable closeFirst,
                                  System.Threading.CancellationToken ct)
    {
        // The named host is verified on this first contact. Only after it connects is the target
        // pinned to the reached address, unverified, for later links.
        PatchConnection c = _connector.Open(new PatchTarget(r.S1, _product.Port, null, Optional: true), closeFirst, ct);
        // A null connection leaves the previous target in place.
        if (c != null) Target = new PatchTarget(r.S1, _product.Port, c.Address, false);
        return c;
    }

    /// <summary>
    /// Ask for a product's file list.
    /// </summary>
    public System.ReadOnlyMemory<byte> FileList(PatchServerLink link, System.Threading.CancellationToken ct)
        => PatchProtocol.ParseManifest(link.Exchange(
            PatchProtocol.ManifestRequest(_product.TagWire, _product.ProductId), ct));

    /// <summary>Unpack a product's LZSS-compressed file list.</summary>
    public static void UnpackFileList(System.IO.Stream packed, System.IO.Stream text,
                                      System.Threading.CancellationToken ct,
                                      long max = MaxFileListBytes) => PatchCodecs.Lzss(packed, text, ct, max);

    /// <summary>
    /// Fetch <paramref name="size"/> bytes in 64 KiB frames and write each to <paramref name="to"/>.
    /// </summary>
    /// <returns>The first byte of the first frame when <c>typeByte</c> is set, else 0.</returns>
    public byte Download(PatchServerLink link, string path, long size, System.IO.Stream to,
                         bool typeByte, System.Action<long> moved,
                         System.Threading.CancellationToken ct)
    {
        byte typeByteRead = 0;
        long offset = 0;
        while (offset < size)
        {
            ct.ThrowIfCancellationRequested();
            // Frames are at most 0x10000 bytes, so the cast to int never overflows. For example, a
            // size of 150000 fetches 65536, 65536 and 18928 bytes.
            int n = (int)System.Math.Min(size - offset, 0x10000);
            System.ReadOnlySpan<byte> frame = PatchProtocol.ParseRange(
                link.Exchange(PatchProtocol.RangeRequest(offset, n, _product.TagWire, _product.ProductId, path), ct), n).Span;
            // Only the first frame carries the type byte. It is stripped before writing, so the
            // stream receives one byte less than size.
            if (offset == 0 && typeByte)
            {
                typeByteRead = frame[0];
                frame = frame.Slice(1);
            }
            to.Write(frame);
            offset += n;
            // Progress counts the whole frame, including any stripped type byte. A size of 0 sends
            // no request and returns 0.
            moved?.Invoke(n);
        }
        return typeByteRead;
    }

    /// <summary>Send the version request every minute, so the server does not hang up on an idle client.</summary>
    public void KeepAliveIfIdle(PatchServerLink link, long now, System.Threading.CancellationToken ct)
    {
        // now must come from Environment.TickCount64, the clock LastRequestTicks uses. The reply
        // is discarded. Exchange resets the tick, so the next request comes a minute later.
        if (now - link.LastRequestTicks > KeepAliveMs) AskVersion(link, "", ct);
    }
}

/// <summary>
/// A blocking round-trip on PlayOnline's update server: the request and its reply on one
/// stream — a <see cref="System.Net.Sockets.TcpClient"/>'s, or any
/// <see cref="System.IO.Stream"/> handed over. A slow server gets <see cref="Silence"/> to answer.
/// </summary>
public sealed class PatchServerLink : System.IDisposable
{
    private readonly System.Net.Sockets.TcpClient _tcp;
    private readonly System.IO.Stream _s;
    /// <summary>How long a reply may take before the link counts as dead.</summary>
    private static readonly System.TimeSpan Silence = System.TimeSpan.FromMinutes(2);
    /// <summary>When this link last sent a request.</summary>
    public long LastRequestTicks { get; private set; } = System.Environment.TickCount64;

    private PatchServerLink(System.Net.Sockets.TcpClient tcp, System.IO.Stream s)
    {
        _tcp = tcp;
        _s = s;
    }

    /// <summary>A link over an existing stream. The caller owns the underlying transport.</summary>
    public static PatchServerLink Over(System.IO.Stream stream)
    {
        System.ArgumentNullException.ThrowIfNull(stream);
        return new PatchServerLink(null, stream);
    }

    public static PatchServerLink Connect(System.Net.IPEndPoint ep, System.Threading.CancellationToken ct)
    {
        // This client uses IPv4 only, so the endpoint must be IPv4.
        TcpClient t = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork) { NoDelay = true };
        // A socket that rejects this option still goes on to connect.
        try { t.Client.IOControl(-1744830441, System.BitConverter.GetBytes(1), null); } catch (SocketException) { }
        try
        {
            using (System.Threading.CancellationTokenSource cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(System.TimeSpan.FromSeconds(30));
                t.ConnectAsync(ep, cts.Token).AsTask().GetAwaiter().GetResult();
                return new PatchServerLink(t, t.GetStream());
            }
        }
        catch (System.Exception ex)
        {
            // The client is disposed on every failure, since no link takes ownership of it.
            t.Dispose();
            // The 30-second timeout becomes a network error. The caller's own cancel is rethrown
            // as a cancel.
            if (ex is System.OperationCanceledException && !ct.IsCancellationRequested)
                throw new PatchServerNetworkException(
                    "PlayOnline's update server didn't answer. Check your internet connection, then try again.");
            if (ex is System.Net.Sockets.SocketException)
                throw new PatchServerNetworkException(
                    "Couldn't reach PlayOnline's update server. Check your internet connection, then try again.", ex);
            throw;
        }
    }

    public byte[] Exchange(byte[] request, System.Threading.CancellationToken ct)
    {
        using (System.Threading.CancellationTokenSource cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // One deadline covers the write and both reads together, not each step.
            cts.CancelAfter(Silence);
            try
            {
                _s.WriteAsync(request, cts.Token).AsTask().GetAwaiter().GetResult();
                // The idle clock restarts only once the request is written, even if the reply
                // never comes.
                LastRequestTicks = System.Environment.TickCount64;
                // Read the 4-byte length, then the rest of the reply.
                byte[] lenBuf = new byte[4];
                _s.ReadExactlyAsync(lenBuf, cts.Token).AsTask().GetAwaiter().GetResult();
                System.ReadOnlySpan<byte> head = lenBuf;
                // The length counts the 4-byte header itself. A total of 16 reads 12 more bytes.
                // Anything outside 16 to 64 MiB is refused before allocating.
                int total = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(head);
                if (total < 16 || total > 64 * 1024 * 1024)
                    throw new System.IO.InvalidDataException("PlayOnline's update server sent a reply of an impossible size.");
                byte[] reply = new byte[total];
                lenBuf.CopyTo(reply, 0);
                _s.ReadExactlyAsync(System.MemoryExtensions.AsMemory<byte>(reply, 4), cts.Token).AsTask().GetAwaiter().GetResult();
                return reply;
            }
            catch (System.OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our own deadline, not the caller's: report it as the network, not as a cancel.
                throw new PatchServerNetworkException(
                    "PlayOnline's update server stopped answering. Try again in a moment.");
            }
            catch (System.IO.EndOfStreamException ex)
            {
                throw new PatchServerNetworkException(
                    "PlayOnline's update server closed the connection. Try again in a moment.", ex);
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException && ex is not PatchServerNetworkException ||
                ex is System.Net.WebSockets.WebSocketException)
            {
                // Any other transport failure becomes the retryable network error too.
                throw new PatchServerNetworkException(
                    "The connection to PlayOnline's update server dropped. Try again in a moment.", ex);
            }
            catch (System.NotSupportedException ex) when (!_s.CanRead || !_s.CanWrite)
            {
                // A stream that has closed out from under the exchange: the same retryable
                // network error rather than a raw cannot-read.
                throw new PatchServerNetworkException(
                    "PlayOnline's update server closed the connection. Try again in a moment.", ex);
            }
        }
    }
    
    /// <summary>
    /// _tcp is null for links made by Over.
    /// </summary>
    public void Dispose() { _s.Dispose(); _tcp?.Dispose(); }
}
