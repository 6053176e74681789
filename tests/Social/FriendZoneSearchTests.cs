using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Provenance.Common.Hook;
using Provenance.Common.Social;

namespace Provenance.Tests.Social;

/// <summary>A search server on 127.0.0.1: it reads one request, and answers every id it knows with
/// its entry (tags 8 id, 1 area, 6 flags1, 0 name), or with <see cref="Reply"/> when that is set.</summary>
internal sealed class FakeSearchServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public Dictionary<uint, (int Area, uint Flags1, string Name)> Known { get; } = [];
    public Func<byte[], byte[]>? Reply { get; set; }
    public int Asked;

    public FakeSearchServer()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public SearchEndpoint At => new("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);

    public void Dispose() => _listener.Stop();

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new byte[4];
            await stream.ReadExactlyAsync(head);
            var request = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
            head.CopyTo(request, 0);
            await stream.ReadExactlyAsync(request.AsMemory(4));
            Interlocked.Increment(ref Asked);
            var end = request.Length - 12;
            new SearchCipher(Key(request.AsSpan(end + 8, 4))).Run(request, 8, end, decrypt: true);
            var x = request.AsSpan(end - 12, 4).ToArray();
            var ids = Enumerable.Range(0, BinaryPrimitives.ReadUInt16LittleEndian(request.AsSpan(16)))
                .Select(i => BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(18 + 4 * i))).ToList();
            var entries = ids.Where(Known.ContainsKey).Select(id => Entry(id, Known[id])).ToList();
            await stream.WriteAsync(Reply?.Invoke(x) ?? Packet(entries, x));
        }
    }

    public static byte[] Key(ReadOnlySpan<byte> half, ReadOnlySpan<byte> x = default) =>
        MD5.HashData([.. "REPLACE_WITH_KEY"u8, .. half, .. x]);

    private static byte[] Entry(uint id, (int Area, uint Flags1, string Name) e)
    {
        var bits = new List<bool>();
        void Put(uint v, int n) { for (var i = n - 1; i >= 0; i--) bits.Add((v >> i & 1) != 0); }
        Put(8, 5); Put(id, 20);
        Put(1, 5); Put((uint)e.Area, 10);
        Put(6, 5); Put(e.Flags1, 16);
        Put(0, 5); Put((uint)e.Name.Length, 4);
        foreach (var c in e.Name) Put(c, 7);
        var body = new byte[(bits.Count + 7) / 8];
        for (var i = 0; i < bits.Count; i++) if (bits[i]) body[i / 8] |= (byte)(0x80 >> (i % 8));
        return [(byte)body.Length, .. body];
    }

    /// <summary>A final reply carrying the entries, checksummed and enciphered as TryRead reads it.</summary>
    public static byte[] Packet(IReadOnlyList<byte[]> entries, byte[] x)
    {
        var body = entries.SelectMany(e => e).ToArray();
        var length = ((24 + body.Length + 7) / 8 * 8) + 20;
        var data = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), (ushort)(24 + body.Length));
        data[10] = 0x80;
        data[11] = 0x81;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)entries.Count);
        body.CopyTo(data, 24);
        MD5.HashData(data.AsSpan(8, length - 28), data.AsSpan(length - 20, 16));
        byte[] half = [1, 2, 3, 4];
        new SearchCipher(Key(half, x)).Run(data, 8, length - 12, decrypt: false);
        half.CopyTo(data, length - 4);
        return data;
    }
}

public class FriendZoneSearchTests
{
    private static readonly CharacterId Alice = new(0x0001_2345, 77);

    private static PolFriend Friend(CharacterId character, bool online = true) =>
        new("Alice", "", PolStatus.Online, online, false, 0, -1, "alice#1") { Game = new PolFriendGame(100, character) };

    [Fact]
    public async Task AFriendsZoneAndPartyComeFromTheirWorldsSearchServer()
    {
        using var server = new FakeSearchServer();
        server.Known[SearchServers.Id(Alice)] = (230, 0x8, "Alice");
        var zones = new FriendZoneSearch(world => world == 100 ? server.At : null);
        var changed = new TaskCompletionSource();
        zones.Changed += () => changed.TrySetResult();

        zones.Tick([Friend(Alice)]);
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var game = new PolFriendGame(100, Alice);
        Assert.Equal(230, zones.Area(game));
        Assert.Equal(PartyState.Leader, zones.Party(game));
        Assert.Equal("Alice", zones.Name(game));
        Assert.False(zones.IsAnon(game));
    }

    [Fact]
    public async Task AnAnonymousCharacterKeepsNoArea()
    {
        using var server = new FakeSearchServer();
        server.Known[SearchServers.Id(Alice)] = (230, 0x4000, "Alice");
        var zones = new FriendZoneSearch(world => server.At);
        var changed = new TaskCompletionSource();
        zones.Changed += () => changed.TrySetResult();

        zones.Tick([Friend(Alice)]);
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var game = new PolFriendGame(100, Alice);
        Assert.True(zones.IsAnon(game));
        Assert.Null(zones.Area(game));
    }

    [Fact]
    public async Task AReplyWithABadChecksumIsNoAnswer()
    {
        using var server = new FakeSearchServer();
        server.Reply = x =>
        {
            var packet = FakeSearchServer.Packet([], x);
            packet[^6] ^= 1;
            return packet;
        };

        var answer = await SearchClient.AskAsync(server.At, [1, 2], SearchClient.Limit, CancellationToken.None);

        Assert.False(answer.Ok);
        Assert.Equal("a reply that didn't read", answer.Reason);
    }

    [Fact]
    public async Task ASilentServerIsNoAnswerInTime()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var at = new SearchEndpoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);

        var answer = await SearchClient.AskAsync(at, [1], TimeSpan.FromMilliseconds(300), CancellationToken.None);

        listener.Stop();
        Assert.False(answer.Ok);
        Assert.Equal("no answer in time", answer.Reason);
    }

    [Fact]
    public void TheSettingPointsEveryWorldAtOneServer()
    {
        using var server = new FakeSearchServer();
        var zones = FriendZoneSearch.Retail($"127.0.0.1:{server.At.Port}");
        var changed = new TaskCompletionSource();
        zones.Changed += () => changed.TrySetResult();
        server.Known[SearchServers.Id(Alice)] = (12, 0x2000, "Alice");

        zones.Tick([Friend(Alice)]);

        Assert.True(changed.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(PartyState.Member, zones.Party(new PolFriendGame(100, Alice)));
        Assert.Equal(1, server.Asked);
    }

    [Fact]
    public void AWorldThatDoesntAnswerWaitsLongerEachTime()
    {
        var rule = new SearchRefresh(_ => true);
        var now = new DateTime(2026, 1, 1);
        rule.Seen([Friend(Alice)]);

        Assert.Single(rule.Due(now));
        rule.Finished(100, answered: false, now);
        Assert.Empty(rule.Due(now + TimeSpan.FromSeconds(29)));
        Assert.Single(rule.Due(now + TimeSpan.FromSeconds(30)));
        rule.Finished(100, answered: false, now + TimeSpan.FromSeconds(30));
        Assert.Equal(TimeSpan.FromSeconds(60), rule.BackoffOf(100));
        rule.Finished(100, answered: true, now);
        Assert.Equal(TimeSpan.Zero, rule.BackoffOf(100));
    }
}
