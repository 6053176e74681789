using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NaCl;
using Provenance.Common.Otp;

namespace Provenance.Tests.Otp;

public class KeePassXcClientTests
{
    private const string Url = "https://login.example.test";

    [Fact]
    public async Task PairsAndReadsTheCodeOfTheEntryWhoseLoginIsTheSquareEnixId()
    {
        using var toHost = new AnonymousPipeServerStream(PipeDirection.Out);
        using var hostIn = new AnonymousPipeClientStream(PipeDirection.In, toHost.ClientSafePipeHandle);
        using var toClient = new AnonymousPipeServerStream(PipeDirection.Out);
        using var clientIn = new AnonymousPipeClientStream(PipeDirection.In, toClient.ClientSafePipeHandle);
        var peer = PeerAsync(hostIn, toClient);
        var ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

        using (var client = new KeePassXcClient(toHost, clientIn))
        {
            await client.ExchangeKeysAsync(ct);
            var idKey = KeePassXcClient.NewIdKey();
            var id = await client.AssociateAsync(idKey, ct);
            Assert.True(await client.TestAssociateAsync(id, idKey, ct));
            Assert.False(await client.TestAssociateAsync(id, KeePassXcClient.NewIdKey(), ct));

            var entries = await client.GetLoginsAsync(Url, id, idKey, false, ct);
            var (picked, problem) = KeePassXc.PickEntry(entries, "ME@example.test", Url);
            Assert.Null(problem);
            Assert.Equal("246810", await client.GetTotpAsync(picked!.Uuid, ct));
        }
        toHost.Dispose();
        await peer;
    }

    /// <summary>KeePassXC's side: the key exchange in the clear, then every request and answer sealed with NaCl's box.</summary>
    private static async Task PeerAsync(Stream fromClient, Stream toClient)
    {
        var (secret, pub) = Curve25519XSalsa20Poly1305.KeyPair();
        Curve25519XSalsa20Poly1305? box = null;
        string? idKey = null;
        while (await ReadAsync(fromClient) is { } m)
        {
            var action = (string)m["action"]!;
            var nonce = Convert.FromBase64String((string)m["nonce"]!);
            var next = Convert.ToBase64String(KeePassXcClient.Increment(nonce));
            if (action == "change-public-keys")
            {
                box = new Curve25519XSalsa20Poly1305(secret, Convert.FromBase64String((string)m["publicKey"]!));
                await WriteAsync(toClient, new { action, publicKey = Convert.ToBase64String(pub), nonce = next, success = "true" });
                continue;
            }
            var sealedIn = Convert.FromBase64String((string)m["message"]!);
            var plain = new byte[sealedIn.Length - 16];
            Assert.True(box!.TryDecrypt(plain, sealedIn, nonce));
            var inner = JsonNode.Parse(plain)!;
            object reply = action switch
            {
                "associate" => new { id = "provenance-test", success = "true" },
                "test-associate" => new { success = (string)inner["key"]! == idKey ? "true" : "false" },
                "get-logins" => new
                {
                    entries = new[]
                    {
                        new { name = "FFXI", login = "other@example.test", uuid = "u1" },
                        new { name = "FFXI", login = "me@example.test", uuid = "u2" },
                    },
                },
                _ => new { totp = (string)inner["uuid"]! == "u2" ? "246810" : "" },
            };
            if (action == "associate")
            {
                idKey = (string)inner["idKey"]!;
                // KeePassXC broadcasts between a request and its answer at times.
                await WriteAsync(toClient, new { action = "database-unlocked" });
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(reply);
            var sealedOut = new byte[body.Length + 16];
            box.Encrypt(sealedOut, body, KeePassXcClient.Increment(nonce));
            await WriteAsync(toClient, new { action, message = Convert.ToBase64String(sealedOut), nonce = next });
        }
    }

    private static async Task<JsonNode?> ReadAsync(Stream from)
    {
        var head = new byte[4];
        if (await from.ReadAtLeastAsync(head, 4, throwOnEndOfStream: false) < 4)
        {
            return null;
        }
        var body = new byte[BitConverter.ToInt32(head)];
        await from.ReadExactlyAsync(body);
        return JsonNode.Parse(body);
    }

    private static async Task WriteAsync(Stream to, object message)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await to.WriteAsync(BitConverter.GetBytes(body.Length));
        await to.WriteAsync(body);
        await to.FlushAsync();
    }
}
