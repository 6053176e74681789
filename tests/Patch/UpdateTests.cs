using System.Buffers.Binary;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;
using Provenance.Common.Security;
using Provenance.Common.Settings;

namespace Provenance.Tests.Patch;

/// <summary>An update server on 127.0.0.1 speaking PlayOnline's patch protocol: a version, a file list, and file parts.</summary>
internal sealed class TestPatchServer : IDisposable, IPatchConnector
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public string Version = "";
    public byte[] FileList = [];
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>Every request's command, in the order they came.</summary>
    public readonly List<int> Commands = [];
    /// <summary>The files parts were asked of.</summary>
    public readonly List<string> Parts = [];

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
                lock (Commands) Commands.Add(BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(12)));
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
        lock (Parts) if (!Parts.Contains(name)) Parts.Add(name);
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

[Collection("Process-wide")]
public class UpdateTests : IDisposable
{
    private readonly TestPatchServer _server = new();
    private readonly TestMirror _mirror = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-update").FullName;

    public void Dispose()
    {
        AdminLock.Dir = null;
        _server.Dispose();
        _mirror.Dispose();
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
        var result = updater.Run(new InlineProgress<PatchProgress>(p => phases.Add(p.Phase)), default, () => changed++, check);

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

    [Fact]
    public void AnUpdateComesFromTheMirrorFirstAndFromPlayOnlineForWhatItCouldNotHave()
    {
        var files = new Dictionary<string, byte[]> { ["a.dat"] = RandomNumberGenerator.GetBytes(4000), ["b.dat"] = [5, 6, 7] };
        _server.Version = "30";
        _server.FileList = TestPatchServer.Pack(Serve("a.dat", files["a.dat"], "30") + Serve("b.dat", files["b.dat"], "30") + "end\n");
        var index = _mirror.Publish("us", "ffxi", "30", files);
        var changed = 0;

        var result = GameUpdate.Run(Ffxi(), PolRegion.UnitedStates, null, () => changed++, default,
            connector: _server, client: _mirror.Client());

        Assert.Equal(PatchResult.Updated, result);
        Assert.Equal(files["a.dat"], File.ReadAllBytes(Path.Combine(_dir, "a.dat")));
        Assert.Equal("30", PatchVer.Read(Ffxi()));
        Assert.Equal(new[] { PatchProtocol.Version }, _server.Commands);

        // The mirror's copy of a.dat is damaged: only a.dat comes from PlayOnline.
        File.Delete(Path.Combine(_dir, "a.dat"));
        PatchVer.Drop(_dir);
        var pack = MirrorLayout.PackKey("us", index.Packs![0].Sha256);
        _mirror.Store[pack] = [.. _mirror.Store[pack].Select((b, i) => i < index.Files[0].CompressedSize ? (byte)~b : b)];
        MirrorDownloads.RoundWait = TimeSpan.Zero;

        result = GameUpdate.Run(Ffxi(), PolRegion.UnitedStates, null, () => changed++, default,
            connector: _server, client: _mirror.Client());

        Assert.Equal(PatchResult.Updated, result);
        Assert.Equal(files["a.dat"], File.ReadAllBytes(Path.Combine(_dir, "a.dat")));
        Assert.Equal(new[] { "a.dat.slc" }, _server.Parts);
        Assert.Equal("30", PatchVer.Read(Ffxi()));
        Assert.Equal(2, changed);
    }

    [Fact]
    public void TheMirrorAnswersTheVersionCheckWhenItAdvertisesWhatIsInstalled()
    {
        PatchVer.Write(Ffxi(), "30");
        _mirror.Point("us", TestMirror.Floor.AddDays(1), ("ffxi", "30"));
        var mirror = new MirrorCheck((folder, ct) => _mirror.Client().GetPointerAsync(folder, ct));

        var check = mirror.Check(new PolUpdater(Ffxi()) { Connector = _server }, default);

        Assert.True(check.UpToDate && check.FromMirror);
        Assert.Empty(_server.Commands);
        // Another installed version is PlayOnline's to judge.
        _server.Version = "31";
        PatchVer.Write(Ffxi(), "29");
        Assert.Equal("31", mirror.Check(new PolUpdater(Ffxi()) { Connector = _server }, default).Server);
    }

    [Fact]
    public void AtOpenTheRegionsPointerIsFetchedOnce()
    {
        var settings = new SettingsService(Path.Combine(_dir, "settings.json"));
        settings.SetDetectedRegion(PolRegion.Europe);
        _mirror.Point("eu", TestMirror.Floor.AddDays(1), ("viewer", "7"));
        var shared = MirrorClient.Shared;
        MirrorClient.Shared = _mirror.Client();
        try
        {
            MirrorCheck.StartAtOpen(settings);
            var product = PatchProduct.Viewer(_dir, PolRegion.Europe);
            Assert.True(SpinWait.SpinUntil(() => _mirror.Gets.Count > 0, 5000));
            Assert.True(MirrorCheck.Shared.Answer(product, "7", default)!.UpToDate);
            Assert.Null(MirrorCheck.Shared.Answer(product, "6", default));
            Assert.Single(_mirror.Gets);
        }
        finally { MirrorClient.Shared = shared; }
    }

    [Fact]
    public void TheViewerUpdatePutsQueuedWorkInPlaceBeforeAndAfter()
    {
        AdminLock.Dir = _dir;
        var live = Directory.CreateDirectory(Path.Combine(_dir, ViewerQueue.LiveFolder)).FullName;
        var staged = Directory.CreateDirectory(Path.Combine(_dir, ViewerQueue.BootCopyFolder)).FullName;
        File.WriteAllBytes(Path.Combine(staged, "app.dll"), [1]);
        var freed = 0;
        bool? idle = null;

        var result = PolUpdates.UpdateViewer(_dir, null, () => freed++, default, i => idle = i, beforeChange =>
        {
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(live, "app.dll")));
            beforeChange();
            File.WriteAllBytes(Path.Combine(staged, "polcore.dll"), [2]);
            return PatchResult.UpdatedQueued;
        });

        Assert.Equal(PatchResult.UpdatedQueued, result);
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(live, "polcore.dll")));
        Assert.False(idle);
        Assert.Equal(3, freed);
        Assert.Null(GameFilesLock.Holder());
    }
}
