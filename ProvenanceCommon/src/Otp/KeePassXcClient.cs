using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NaCl;

namespace Provenance.Common.Otp;

// KeePassXC, spoken to as a native-messaging host: a process speaking 4-bytes-length + JSON frames over its stdin and
// stdout.
//
// The handshake:
//   1. change-public-keys carries an UNENCRYPTED [publicKey, nonce, clientID] triple — the reply carries KeePassXC's;
//   2. every message after that is encrypted: message = NaCl.box(inner, nonce, ourSecretKey, theirPublicKey), and
//      its reply carries nonce+1, which is what decrypts it;
//   3. associate hands KeePassXC a long-term idKey; every later request names the connection by its id and that key.
//
// Everything in this file takes the byte streams, never the pipe — that's what lets a test drive it with an in-memory
// loopback instead of a running KeePassXC.
public sealed class KeePassXcClient : IDisposable
{
    private readonly Stream _toHost, _fromHost;
    /// <summary>
    /// A fresh random ID per client instance, sent in every envelope, so KeePassXC can tell this
    /// connection from others.
    /// </summary>
    private readonly string _clientId = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    private readonly byte[] _secretKey, _publicKey;
    private NaCl.Curve25519XSalsa20Poly1305? _box;

    public KeePassXcClient(Stream toHost, Stream fromHost)
    {
        _toHost = toHost;
        _fromHost = fromHost;
        (_secretKey, _publicKey) = NaCl.Curve25519XSalsa20Poly1305.KeyPair();
    }

    // The long-term key KeePassXC remembers this connection by — fresh for every association.
    public static byte[] NewIdKey() => NaCl.Curve25519XSalsa20Poly1305.KeyPair().Item2;

    public async Task ExchangeKeysAsync(CancellationToken ct)
    {
        // 24 bytes is the nonce size XSalsa20 takes; the reply must come back with this value plus
        // one.
        var nonce = RandomNumberGenerator.GetBytes(24);
        // The one message that travels unencrypted.
        var reply = await RoundTripAsync(new Dictionary<string, string>
        {
            ["action"] = "change-public-keys",
            ["publicKey"] = B64(_publicKey),
            ["nonce"] = B64(nonce),
            ["clientID"] = _clientId,
        }, nonce, ct);

        var theirKey = Str(reply, "publicKey")
            ?? throw new KeePassXcException(3, "KeePassXC didn't send its public key.");
        var theirPublicKey = Convert.FromBase64String(theirKey);
        // Running the exchange again replaces the earlier box, so later messages use the newest
        // key pair.
        _box?.Dispose();
        _box = new NaCl.Curve25519XSalsa20Poly1305(_secretKey, theirPublicKey);
    }

    public async Task<string> AssociateAsync(byte[] idKey, CancellationToken ct)
    {
        var reply = await RequestAsync("associate", new Dictionary<string, string>
        {
            ["action"] = "associate",
            ["key"] = B64(_publicKey),
            ["idKey"] = B64(idKey),
        }, triggerUnlock: false, ct);

        return Str(reply, "id")
            ?? throw new KeePassXcException(8, "KeePassXC didn't name the connection.");
    }

    public async Task<bool> TestAssociateAsync(string id, byte[] idKey, CancellationToken ct)
    {
        try
        {
            var reply = await RequestAsync("test-associate", new Dictionary<string, string>
            {
                ["action"] = "test-associate",
                ["id"] = id,
                ["key"] = B64(idKey),
            }, false, ct);
            // Only the JSON string "true" counts; a missing field, or any other value or type,
            // gives false.
            return Str(reply, "success") is "true";
        }
        catch (KeePassXcException e) when (e.Code == 8) { return false; }
    }

    public async Task<IReadOnlyList<KeePassXcEntry>> GetLoginsAsync(
        string url, string id, byte[] idKey, bool triggerUnlock, CancellationToken ct)
    {
        var reply = await RequestAsync("get-logins", new Dictionary<string, object?>
        {
            ["action"] = "get-logins",
            ["url"] = url,
            ["keys"] = new[] { new Dictionary<string, string> { ["id"] = id, ["key"] = B64(idKey) } },
        }, triggerUnlock, ct);

        var entries = new List<KeePassXcEntry>();
        // A reply with no entries array, or one that isn't an array, gives an empty list.
        if (reply.TryGetProperty("entries", out var array) && array.ValueKind == JsonValueKind.Array)
            foreach (var e in array.EnumerateArray())
                entries.Add(new KeePassXcEntry(
                    Str(e, "name") ?? "", Str(e, "login") ?? "", Str(e, "uuid") ?? "", Str(e, "totp")));
        return entries;
    }

    // Asks KeePassXC for an entry's current TOTP code by its uuid; null when it has none.
    public async Task<string?> GetTotpAsync(string uuid, CancellationToken ct)
    {
        var reply = await RequestAsync("get-totp", new Dictionary<string, string>
        {
            ["action"] = "get-totp",
            ["uuid"] = uuid,
        }, false, ct);
        var code = Str(reply, "totp");
        return string.IsNullOrEmpty(code) ? null : code;
    }

    // Reads broadcasts until KeePassXC says the database is open — which is what triggerUnlock hands the user to do.
    public async Task WaitForUnlockAsync(CancellationToken ct)
    {
        // Other frames are dropped. Only cancellation or a stream failure ends the loop early.
        while (true)
        {
            var message = await ReadFrameAsync(ct);
            if (Str(message, "action") is "database-unlocked") break;
        }
    }

    private async Task<JsonElement> RequestAsync(
        string action, object? inner, bool triggerUnlock, CancellationToken ct)
    {
        // Every encrypted request needs the box that ExchangeKeysAsync builds.
        if (_box is null) throw new InvalidOperationException("Exchange keys first.");
        var nonce = RandomNumberGenerator.GetBytes(24);
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(inner));
        // Allocated here so the `finally` below wipes it along with the plaintext.
        var sealedBytes = new byte[plain.Length + 16];
        byte[]? opened = null;
        try
        {
            // Encrypt wants the destination buffer allocated up front — the plaintext plus a 16-byte tag.
            _box.Encrypt(sealedBytes, plain, nonce);
            var envelope = new Dictionary<string, string>
            {
                ["action"] = action,
                ["message"] = B64(sealedBytes),
                ["nonce"] = B64(nonce),
                ["clientID"] = _clientId,
            };
            // Left out entirely when false rather than sent as "false".
            if (triggerUnlock) envelope["triggerUnlock"] = "true";

            var reply = await RoundTripAsync(envelope, nonce, ct);
            var encrypted = Convert.FromBase64String(
                Str(reply, "message") ?? throw new KeePassXcException(4, "KeePassXC didn't send a message."));
            // Anything shorter than the 16-byte tag can't be opened, and would make the buffer
            // length below negative.
            if (encrypted.Length < 16)
                throw new KeePassXcException(4, "KeePassXC sent a message that's too short.");
            opened = new byte[encrypted.Length - 16];
            // The reply is sealed under our nonce plus one, the same value RoundTripAsync has just
            // checked.
            if (!_box.TryDecrypt(opened, encrypted, Increment(nonce)))
                throw new KeePassXcException(4, "A message from KeePassXC couldn't be opened.");

            using var inner2 = JsonDocument.Parse(opened);
            // Clone, because the document and the memory behind its root are freed when the using
            // ends.
            var m = inner2.RootElement.Clone();
            // Errors can also come inside the encrypted payload, not only on the outer envelope.
            ThrowIfError(m);
            return m;
        }
        finally
        {
            if (opened is not null) CryptographicOperations.ZeroMemory(opened);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(sealedBytes);
        }
    }

    // Sends a message and reads until its answer arrives — KeePassXC sometimes broadcasts a database-unlocked between
    // the request and its answer. The answer must carry our nonce plus one.
    private async Task<JsonElement> RoundTripAsync(Dictionary<string, string> envelope, byte[] nonce, CancellationToken ct)
    {
        await WriteAsync(envelope, ct);

        var reply = await ReadReplyAsync(envelope["action"], ct);
        // An error reply may carry no nonce. Checking for it first surfaces KeePassXC's own error
        // rather than a wrong-nonce failure.
        ThrowIfError(reply);
        if (Str(reply, "nonce") != B64(Increment(nonce)))
            throw new KeePassXcException(4, "KeePassXC answered with the wrong nonce.");
        return reply;
    }

    private async Task<JsonElement> ReadReplyAsync(string action, CancellationToken ct)
    {
        while (true)
        {
            var message = await ReadFrameAsync(ct);
            // Any frame with an errorCode counts as the answer, whatever its action.
            if (Str(message, "action") == action || message.TryGetProperty("errorCode", out _)) return message;
        }
    }

    private static void ThrowIfError(JsonElement m)
    {
        if (!m.TryGetProperty("errorCode", out var codeNode)) return;
        // errorCode may arrive as a number or a string; a string that isn't an integer becomes -1.
        int code = codeNode.ValueKind == JsonValueKind.Number ? codeNode.GetInt32()
            : int.TryParse(codeNode.GetString(), out var n) ? n : -1;
        throw new KeePassXcException(code, Str(m, "error") ?? $"KeePassXC error {code}.");
    }

    private async Task WriteAsync(object message, CancellationToken ct)
    {
        // The serializer's default encoder escapes non-ASCII characters, so ASCII loses nothing
        // here.
        var bytes = Encoding.ASCII.GetBytes(JsonSerializer.Serialize(message));
        var frame = new byte[4 + bytes.Length];
        // The length goes in this machine's byte order, the same order ReadFrameAsync reads it
        // back in.
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), (uint)bytes.Length);
        bytes.CopyTo(frame, 4);
        await _toHost.WriteAsync(frame, ct);
        await _toHost.FlushAsync(ct);
    }

    private async Task<JsonElement> ReadFrameAsync(CancellationToken ct)
    {
        var head = new byte[4];
        await _fromHost.ReadExactlyAsync(head, ct);
        var length = (int)BitConverter.ToUInt32(head, 0);
        // A prefix above int.MaxValue, such as 0x80000000, turns negative in the cast and is
        // caught by <= 0, as is 0. Frames are capped at 1 MiB.
        if (length is <= 0 or > 1024 * 1024)
            throw new KeePassXcException(-1, "KeePassXC sent a message that's the wrong size.");
        var body = new byte[length];
        await _fromHost.ReadExactlyAsync(body, ct);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.Clone();
    }

    // The nonce as a little-endian counter, plus one.
    public static byte[] Increment(byte[] nonce)
    {
        var next = (byte[])nonce.Clone();
        // The carry runs from byte 0 upward, so FF FF 01 … becomes 00 00 02 …. All FF wraps to all
        // zero.
        for (var i = 0; i < next.Length; i++) if (++next[i] != 0) break;
        return next;
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b);
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public void Dispose()
    {
        _box?.Dispose();
        // Only the secret key is wiped; the public key and client ID stay as they are.
        CryptographicOperations.ZeroMemory(_secretKey);
    }
}
