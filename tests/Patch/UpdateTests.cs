using System.Buffers.Binary;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Patch;

/// <summary>An update server on 127.0.0.1 speaking PlayOnline's patch protocol: a version, a file list, and file parts.</summary>
internal sealed class TestPatchServer : IDisposable, IPatchConnector
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public string Version = "";
    public byte[] FileList = [];
    public readonly Dictionary<string, byte[]> Files = new();
    public int Connections;

    public TestPatchServer()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref Connections);
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    /// <summary>Whatever the target, a link to this server over a plain socket.</summary>
    public PatchConnection? Open(PatchTarget target, IDisposable? closeFirst, CancellationToken ct)
    {
        closeFirst?.Dispose();
        var client = new TcpClient();
        client.Connect((IPEndPoint)_listener.LocalEndpoint);
        return new PatchConnection(PatchServerLink.Over(client.GetStream()), IPAddress.Loopback);
    }

    /// <summary>A file list as the server sends it: LZSS with every byte a literal.</summary>
    public static byte[] Pack(string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        var bits = new BitArray(bytes.SelectMany(b => new[] { false }.Concat(Enumerable.Range(0, 8).Select(i => (b >> i & 1) == 1))).ToArray());
        var packed = new byte[4 + (bits.Length + 7) / 8];
        BinaryPrimitives.WriteInt32LittleEndian(packed, bits.Length);
        bits.CopyTo(packed, 4);
        return packed;
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var s = client.GetStream();
        try
        {
            while (true)
            {
                var head = new byte[4];
                await s.ReadExactlyAsync(head);
                var request = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                head.CopyTo(request, 0);
                await s.ReadExactlyAsync(request.AsMemory(4));
                await s.WriteAsync(BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(12)) switch
                {
                    PatchProtocol.Version => Reply(PatchProtocol.VersionData, [.. new byte[72], .. BitConverter.GetBytes(Version.Length), .. Encoding.Latin1.GetBytes(Version)]),
                    PatchProtocol.Manifest => Reply(PatchProtocol.ManifestData, [2, .. FileList]),
                    _ => Part(request),
                });
            }
        }
        catch (Exception) { }
    }

    private byte[] Part(byte[] request)
    {
        var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(16));
        var length = BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(20));
        var name = Encoding.Latin1.GetString(request, 36, BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(32)) - 1);
        return Reply(PatchProtocol.RangeData, [.. new byte[4], .. BitConverter.GetBytes(length), .. new byte[4], .. Files[name].AsSpan(offset, length)]);
    }

    /// <summary>A reply framed and sealed as the server seals it; the body starts at 16.</summary>
    private static byte[] Reply(int command, byte[] body)
    {
        var f = new byte[16 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(f, f.Length);
        "POLP"u8.CopyTo(f.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(12), command);
        body.CopyTo(f, 16);
        MD5.HashData(f.AsSpan(8)).AsSpan(0, 4).CopyTo(f.AsSpan(4));
        return f;
    }

    public void Dispose() => _listener.Stop();
}

public class UpdateTests : IDisposable
{
    private readonly TestPatchServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-update").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>The game's channel, with the <c>patch.ver</c> key's Interface value given rather than read from the registry.</summary>
    private PatchProduct Ffxi() => PatchProduct.Ffxi(_dir, _dir) with { PatchVerInterface = "1" };

    /// <summary>Serves a file as a whole, stored (type 1), and lists it under a stamp.</summary>
    private string Serve(string name, byte[] data, string stamp)
    {
        _server.Files[name + ".slc"] = [1, .. data];
        var sig = FileSig.Of(new MemoryStream(data));
        return $"file {name} {{\n{stamp} {sig.Length} {sig.Sum} {sig.Md5Word} {name}.slc {data.Length + 1}\n}}\n";
    }

    [Fact]
    public void TheGameIsBroughtToTheServersVersion()
    {
        var data = RandomNumberGenerator.GetBytes(150_000);
        File.WriteAllBytes(Path.Combine(_dir, "same.dat"), [7, 7]);
        _server.FileList = TestPatchServer.Pack(Serve("new.dat", data, "30") + Serve("same.dat", [7, 7], "20") + "end\n");
        _server.Version = "30";
        var updater = new PolUpdater(Ffxi()) { Connector = _server };
        var phases = new List<PatchPhase>();
        var changed = 0;

        var check = updater.Check(default);
        Assert.False(check.UpToDate);
        var result = updater.Run(new Common.Progress.InlineProgress<PatchProgress>(p => phases.Add(p.Phase)), default, () => changed++, check);

        Assert.Equal(PatchResult.Updated, result);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "new.dat")));
        Assert.Equal("30", PatchVer.Read(Ffxi()));
        Assert.Equal(1, changed);
        Assert.Contains(PatchPhase.Download, phases);
        Assert.Equal("file new.dat {", File.ReadAllText(Path.Combine(_dir, "patch2.cfg")).Split('\n')[1]);
        Assert.True(updater.Check(default).UpToDate);
    }

    [Fact]
    public void AFileThatFailsItsCheckIsNotPutInPlace()
    {
        _server.FileList = TestPatchServer.Pack(Serve("new.dat", [1, 2, 3], "30") + "end\n");
        _server.Files["new.dat.slc"] = [1, 9, 9, 9];
        _server.Version = "30";
        var updater = new PolUpdater(Ffxi()) { Connector = _server };

        Assert.Throws<InvalidDataException>(() => updater.Run(null, default));
        Assert.False(File.Exists(Path.Combine(_dir, "new.dat")));
        Assert.Equal("", PatchVer.Read(Ffxi()));
    }

    [Fact]
    public void PatchVerIsSealedUnderTheProductsKey()
    {
        PatchVer.Write(Ffxi(), "30");

        Assert.Equal("30", PatchVer.ReadSeeded(Ffxi()));
        Assert.Null(PatchVer.ReadSeeded(Ffxi() with { PatchVerInterface = "2" }));
        Assert.Equal(PatchVer.Key(1, ""), PatchVer.Key(1, null));
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 }, PatchVer.Key(1, "\u00ff"));
    }

    [Fact]
    public void StagedViewerLibrariesArePutInPlace()
    {
        var staged = Path.Combine(_dir, ViewerQueue.BootCopyFolder, "polcore.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.WriteAllBytes(staged, [1, 2]);
        Directory.CreateDirectory(Path.Combine(_dir, ViewerQueue.LiveFolder));
        Assert.True(ViewerQueue.QueuedWorkPending(_dir));

        ViewerQueue.ApplyQueued(_dir);

        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(_dir, ViewerQueue.LiveFolder, "polcore.dll")));
        Assert.False(ViewerQueue.QueuedWorkPending(_dir));
    }
}
