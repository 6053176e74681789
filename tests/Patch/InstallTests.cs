using System.Security.Cryptography;
using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;

namespace Provenance.Tests.Patch;

public class InstallTests : IDisposable
{
    private readonly TestMirror _mirror = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-install").FullName;

    public void Dispose()
    {
        _mirror.Dispose();
        Directory.Delete(_dir, true);
    }

    private GamePart Part(string name, byte[] data)
    {
        _mirror.Store["ffxi/" + name] = data;
        return new GamePart(name, new Uri(_mirror.BaseUrl + "ffxi/" + name), data.Length, Convert.ToHexStringLower(MD5.HashData(data)));
    }

    [Fact]
    public async Task APartResumesWhereItLeftOffAndIsCheckedWhole()
    {
        var data = RandomNumberGenerator.GetBytes(300_000);
        var part = Part("FFXIFullSetup_US.part1.exe", data);
        File.WriteAllBytes(Path.Combine(_dir, part.FileName + ".part"), data[..100_000]);
        long reported = 0;

        await new GameInstaller().DownloadPartAsync(part, _dir, new InlineProgress<long>(n => reported = n), default);

        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, part.FileName)));
        Assert.Equal(new[] { "ffxi/FFXIFullSetup_US.part1.exe 100000-" }, _mirror.Ranges);
        Assert.Equal(data.Length, reported);

        // What is on disk isn't the part's start: the whole fails its MD5, and the partial goes.
        var other = Part("FFXIFullSetup_US.part2.rar", RandomNumberGenerator.GetBytes(1000));
        File.WriteAllBytes(Path.Combine(_dir, other.FileName + ".part"), new byte[10]);
        await Assert.ThrowsAsync<InvalidDataException>(() => new GameInstaller().DownloadPartAsync(other, _dir, null, default));
        Assert.False(File.Exists(Path.Combine(_dir, other.FileName + ".part")));
    }

    [Fact]
    public async Task ADamagedPartIsFetchedAgainOnceAndThenGivenUpOn()
    {
        var parts = new[] { Part("p.part1.exe", RandomNumberGenerator.GetBytes(5000)), Part("p.part2.rar", RandomNumberGenerator.GetBytes(7000)) };
        var second = Path.Combine(_dir, parts[1].FileName);
        var damaged = new List<string>();
        var steps = new DownloadSteps
        {
            Part = _ => new InlineProgress<long>(_ => { }),
            // Between download and unpack the second part changes on disk.
            Unpacking = () => File.WriteAllBytes(second, [.. File.ReadAllBytes(second).Select(b => (byte)~b)]),
            Damaged = e => damaged.Add(e.Part),
        };

        var e = await Assert.ThrowsAsync<DamagedPartException>(() =>
            new GameInstaller().DownloadAndExtractAsync(parts, _dir, Path.Combine(_dir, "unpacked"), steps, default));

        Assert.Equal("p.part2.rar", e.Part);
        Assert.Equal(new[] { "p.part2.rar" }, damaged);
        Assert.Equal(2, _mirror.Gets.Count(k => k == "ffxi/p.part2.rar"));
        Assert.Equal(1, _mirror.Gets.Count(k => k == "ffxi/p.part1.exe"));
    }

    [Fact]
    public async Task TheMirrorsInstallDataComesDownWithItsPackages()
    {
        _mirror.Publish("us", "install", "5", new Dictionary<string, byte[]>
        {
            [GameProduct.Viewer.Package.Replace('\\', '/')] = [1, 2],
            [GameProduct.Game.Package.Replace('\\', '/')] = [3, 4],
            ["redist/dx.cab"] = [5],
        });
        _mirror.Point("us", TestMirror.Floor.AddDays(1), ("install", "5"));
        var install = new InstallFromMirror(_mirror.Client(), "us");

        var data = await install.FetchInstallDataAsync(_dir, e => !e.Path.StartsWith("redist/"), null, default);

        Assert.Equal(GameProduct.Game.PackageIn(_dir), data!.MsiFor(GameProduct.Game));
        Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(data.FfxiMsi));
        Assert.DoesNotContain(_mirror.Gets, k => k.Contains("redist"));
        Assert.Null(await new InstallFromMirror(_mirror.Client(), "eu").FetchInstallDataAsync(_dir, null, null, default));
    }

    [Fact]
    public async Task ARepairPlansWhatTheIndexesSayIsMissingOrWrong()
    {
        var viewer = Directory.CreateDirectory(Path.Combine(_dir, "viewer")).FullName;
        var ffxi = Directory.CreateDirectory(Path.Combine(_dir, "ffxi")).FullName;
        _mirror.Publish("us", "viewer", "v1", new Dictionary<string, byte[]> { ["pol.exe"] = [1], ["usr/all/url/cache/dcfat0.bin"] = [2] });
        _mirror.Publish("us", "ffxi", "f1", new Dictionary<string, byte[]> { ["FFXiMain.dll"] = [3, 3], ["x.dat"] = [4, 4, 4] });
        File.WriteAllBytes(Path.Combine(viewer, "pol.exe"), [1]);
        File.WriteAllBytes(Path.Combine(ffxi, "FFXiMain.dll"), [3, 0]);
        var server = "v1";
        var repair = new GameRepair(_mirror.Client(), "us")
        {
            ServerVersion = (p, _, _) => p.Game == GameProduct.Viewer ? server : "f1",
            DirectXPresent = () => true,
        };

        var plan = await repair.PlanAsync(viewer, ffxi, null, default);

        Assert.Empty(plan!.Work["viewer"]);
        Assert.Equal(new[] { "FFXiMain.dll", "x.dat" }, plan.Work["ffxi"].Select(e => e.Path));
        Assert.Equal(new[] { "viewer", "ffxi" }, plan.StaleVersions);
        Assert.Equal(4, plan.Issues);
        Assert.Equal(5, plan.Bytes);

        server = "v2";
        Assert.Null(await repair.PlanAsync(viewer, ffxi, null, default));
        Assert.Equal("v2", repair.MissingVersion);
    }

    [Fact]
    public void AFolderAnotherVersionOwnsIsRefused()
    {
        var viewer = Path.Combine(_dir, "SquareEnix", GameProduct.Viewer.FolderName);
        string? Registered(PolRegion region, GameProduct product) =>
            region == PolRegion.Japan && product == GameProduct.Viewer ? viewer : null;

        Assert.Contains("Japanese", InstallFolderCheck.OtherVersionIn(_dir, PolRegion.UnitedStates, Registered, _ => true));
        // Its own registration, or one whose key file is gone, doesn't block the folder.
        Assert.Null(InstallFolderCheck.OtherVersionIn(_dir, PolRegion.Japan, Registered, _ => true));
        Assert.Null(InstallFolderCheck.OtherVersionIn(_dir, PolRegion.Europe, Registered));
    }
}
