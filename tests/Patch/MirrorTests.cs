using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Provenance.Common.IO;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;

namespace Provenance.Tests.Patch;

/// <summary>A mirror on 127.0.0.1: signed objects under a test key, and packs served in ranges.</summary>
internal sealed class TestMirror : IDisposable
{
    public static readonly DateTimeOffset Floor = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly Dictionary<string, byte[]> Store = new(StringComparer.Ordinal);
    /// <summary>Every key asked for, and every range, as "key start-end".</summary>
    public readonly List<string> Gets = [], Ranges = [];
    public readonly string BaseUrl;
    private readonly HttpListener _listener = new();

    public TestMirror()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public IReadOnlyDictionary<string, ECDsa> Trusted => new Dictionary<string, ECDsa> { ["t1"] = Key };

    public MirrorClient Client(MirrorSeen? seen = null) => new(BaseUrl, Trusted, seen ?? new MirrorSeen(null, Floor));

    public byte[] Sign(byte[] payload, ECDsa? key = null) =>
        SignedBlob.Wrap("t1", (key ?? Key).SignData(payload, HashAlgorithmName.SHA256), payload);

    public void Point(string region, DateTimeOffset published, params (string Product, string Version)[] versions) =>
        Store[MirrorLayout.PointerKey(region)] = Sign(new MirrorPointer(1, region, published,
            versions.ToDictionary(v => v.Product, v => v.Version)).ToBytes());

    /// <summary>Publishes a release's files in one pack, and its signed index.</summary>
    public MirrorIndex Publish(string region, string product, string version, IDictionary<string, byte[]> files,
        DateTimeOffset? published = null)
    {
        using var pack = new MemoryStream();
        var entries = new List<(string Path, byte[] Data, long Offset, long Stored)>();
        foreach (var (path, data) in files)
        {
            var at = pack.Length;
            MirrorCodec.Compress(new MemoryStream(data), pack);
            entries.Add((path, data, at, pack.Length - at));
        }
        var packSha = FileHash.Sha256(pack.ToArray());
        Store[MirrorLayout.PackKey(region, packSha)] = pack.ToArray();
        var index = new MirrorIndex(2, region, product, version, published ?? Floor.AddDays(1), "br",
            [.. entries.Select(e => new MirrorEntry(e.Path, e.Data.Length, FileHash.Sha256(e.Data), e.Stored, packSha, e.Offset))],
            [new MirrorPack(packSha, pack.Length)]);
        Store[MirrorLayout.PackedIndexKey(region, product, version)] = Sign(index.ToBytes());
        return index;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var key = context.Request.Url!.AbsolutePath.TrimStart('/');
            var response = context.Response;
            lock (Gets) Gets.Add(key);
            if (!Store.TryGetValue(key, out var body))
                response.StatusCode = 404;
            else if (context.Request.Headers["Range"] is { } range)
            {
                var bounds = range["bytes=".Length..].Split('-');
                lock (Ranges) Ranges.Add($"{key} {range["bytes=".Length..]}");
                var start = long.Parse(bounds[0]);
                var end = bounds[1].Length == 0 ? body.Length - 1 : Math.Min(long.Parse(bounds[1]), body.Length - 1);
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{body.Length}";
                body = body[(int)start..(int)(end + 1)];
            }
            try { await response.OutputStream.WriteAsync(body ?? []); response.Close(); }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Key.Dispose();
    }
}

[Collection("Process-wide")]
public class MirrorTests : IDisposable
{
    private readonly TestMirror _mirror = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-mirror").FullName;

    public void Dispose()
    {
        _mirror.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task SignedDataReadsAndARollbackIsRefused()
    {
        var seen = new MirrorSeen(Path.Combine(_dir, "mirror-seen"), TestMirror.Floor);
        _mirror.Point("us", TestMirror.Floor.AddDays(2), ("viewer", "100"));
        _mirror.Publish("us", "viewer", "100", new Dictionary<string, byte[]> { ["a.dat"] = [1, 2, 3] });

        var pointer = await _mirror.Client(seen).GetPointerAsync("us", default);
        var index = await _mirror.Client(seen).GetIndexAsync("us", "viewer", pointer!.Versions["viewer"], default);
        Assert.Equal("a.dat", Assert.Single(index!.Files).Path);

        // An older pointer, validly signed, is a rollback: refused now and after a restart.
        _mirror.Point("us", TestMirror.Floor.AddDays(1), ("viewer", "99"));
        Assert.Null(await _mirror.Client(seen).GetPointerAsync("us", default));
        Assert.Null(await _mirror.Client(new MirrorSeen(Path.Combine(_dir, "mirror-seen"), TestMirror.Floor)).GetPointerAsync("us", default));
    }

    [Fact]
    public async Task WhatDoesNotVerifyIsNotThere()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _mirror.Store[MirrorLayout.PointerKey("eu")] = _mirror.Sign(
            new MirrorPointer(1, "eu", TestMirror.Floor.AddDays(1), new Dictionary<string, string>()).ToBytes(), other);
        // A pointer published as another region's, and an index from before the floor.
        _mirror.Point("jp", TestMirror.Floor.AddDays(1));
        _mirror.Store[MirrorLayout.PointerKey("us")] = _mirror.Store[MirrorLayout.PointerKey("jp")];
        _mirror.Publish("us", "ffxi", "1", new Dictionary<string, byte[]> { ["b"] = [9] }, TestMirror.Floor.AddDays(-1));

        var client = _mirror.Client();
        Assert.Null(await client.GetPointerAsync("eu", default));
        Assert.Null(await client.GetPointerAsync("us", default));
        Assert.Null(await client.GetIndexAsync("us", "ffxi", "1", default));
        Assert.Null(await client.GetIndexAsync("us", "ffxi", "2", default));
    }

    [Fact]
    public async Task ANetworkFaultIsAnHttpRequestException()
    {
        var client = new MirrorClient("http://127.0.0.1:1/", _mirror.Trusted, new MirrorSeen(null, TestMirror.Floor));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetPointerAsync("us", default));
    }

    [Fact]
    public async Task DownloadsFetchRangesAndHandBackWhatFailed()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["one.dat"] = RandomNumberGenerator.GetBytes(5000),
            ["two.dat"] = [.. Enumerable.Repeat((byte)7, 20000)],
            ["three.dat"] = RandomNumberGenerator.GetBytes(100),
        };
        var index = _mirror.Publish("us", "ffxi", "5", files);
        File.WriteAllBytes(Path.Combine(_dir, "three.dat"), files["three.dat"]);

        var work = await MirrorDownloads.ScanAsync(_dir, index, null, default);
        Assert.Equal(new[] { "one.dat", "two.dat" }, work.Select(e => e.Path));
        var failed = await MirrorDownloads.DownloadAllAsync(_mirror.Client(), "us", _dir, work);

        Assert.Empty(failed);
        Assert.Equal(files["two.dat"], File.ReadAllBytes(Path.Combine(_dir, "two.dat")));
        Assert.Empty(await MirrorDownloads.ScanAsync(_dir, index, null, default));
        // Neighbouring entries come down as one span of the pack.
        Assert.Single(_mirror.Ranges);

        // A pack whose bytes were changed under its index fails the entry, not the run.
        var pack = MirrorLayout.PackKey("us", index.Packs![0].Sha256);
        _mirror.Store[pack] = [.. _mirror.Store[pack].Select(b => (byte)~b)];
        File.Delete(Path.Combine(_dir, "one.dat"));
        MirrorDownloads.RoundWait = TimeSpan.Zero;
        failed = await MirrorDownloads.DownloadAllAsync(_mirror.Client(), "us", _dir, [index.Files[0]]);
        Assert.Equal("one.dat", Assert.Single(failed).Path);
        Assert.False(File.Exists(Path.Combine(_dir, "one.dat")));
    }
}
