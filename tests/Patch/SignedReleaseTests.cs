using System.Security.Cryptography;
using Provenance.Common.IO;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Patch;

[Collection("Process-wide")]
public class SignedReleaseTests : IDisposable
{
    private readonly TestMirror _mirror = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-signed").FullName;

    public void Dispose()
    {
        SignedBuilds.Reset(null, null);
        _mirror.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ADownloadedPackageIsCheckedAgainstItsSignedStatement()
    {
        var name = AppRelease.PackageName("1.2.0", AppRelease.Stable);
        var package = Path.Combine(_dir, name);
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(3000));
        var statement = _mirror.Sign(new AppRelease(1, AppRelease.ReleaseKind, AppRelease.App, AppRelease.Stable, "1.2.0",
            name, 3000, FileHash.Sha256(package), TestMirror.Floor).ToBytes());

        Assert.Null(AppRelease.Check(statement, _mirror.Trusted, false, "1.2.0", name, true, package));
        // The feed offering another version under the same statement, and a package changed on its way.
        Assert.Contains("the statement names", AppRelease.Check(statement, _mirror.Trusted, false, "1.2.1",
            AppRelease.PackageName("1.2.1", AppRelease.Stable), true, package));
        File.AppendAllText(package, "x");
        Assert.Contains("bytes, the statement says 3000", AppRelease.Check(statement, _mirror.Trusted, false, "1.2.0", name, true, package));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Contains("isn't signed by a key this copy trusts",
            AppRelease.Check(statement, new Dictionary<string, ECDsa> { ["t1"] = other }, false, "1.2.0", name, true, package));
    }

    [Fact]
    public void ABetaStatementIsTakenOnlyByAPrerelease()
    {
        var name = AppRelease.PackageName("2.0.0-b1", AppRelease.Beta);
        var package = Path.Combine(_dir, name);
        File.WriteAllBytes(package, [1, 2, 3]);
        var statement = _mirror.Sign(new AppRelease(1, AppRelease.ReleaseKind, AppRelease.App, AppRelease.Beta, "2.0.0-b1",
            name, 3, FileHash.Sha256(package), TestMirror.Floor).ToBytes());

        Assert.Contains("channel", AppRelease.Check(statement, _mirror.Trusted, false, "2.0.0-b1", name, true, package));
        Assert.Null(AppRelease.Check(statement, _mirror.Trusted, true, "2.0.0-b1", name, true, package));
    }

    [Fact]
    public async Task AViewerBuildIsRecognisedOnceTheSignedListNamesIt()
    {
        var viewer = Path.Combine(_dir, "viewer");
        Directory.CreateDirectory(Path.Combine(viewer, "viewer", "com"));
        File.WriteAllBytes(Path.Combine(viewer, "pol.exe"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(viewer, ViewerBuild.PolcorePath(PolRegion.UnitedStates)), [4, 5]);
        File.WriteAllText(Path.Combine(viewer, "version.dat"), "1.18.15f");
        var pol = FileHash.Sha256(Path.Combine(viewer, "pol.exe"));
        var core = FileHash.Sha256(Path.Combine(viewer, ViewerBuild.PolcorePath(PolRegion.UnitedStates)));
        SignedBuilds.Reset(Path.Combine(_dir, "viewer-builds"), _mirror.Trusted, TestMirror.Floor);

        Assert.Equal(ViewerBuild.State.Unknown, SignedBuilds.Check(viewer));
        Assert.Contains("Repair", ViewerBuild.Problem(viewer));
        File.WriteAllText(Path.Combine(viewer, "version.dat"), "1.18.9");
        Assert.Equal(ViewerBuild.State.Outdated, SignedBuilds.Check(viewer));
        File.WriteAllText(Path.Combine(viewer, "version.dat"), "1.18.15f");

        _mirror.Store[MirrorLayout.BuildsKey] = _mirror.Sign(new MirrorBuilds(1, TestMirror.Floor.AddDays(1),
            [new MirrorBuild("UnitedStates", "1.18.16", pol, new string('0', 64), core)]).ToBytes());
        await SignedBuilds.RefreshAsync(_mirror.Client(), default);

        Assert.Equal(ViewerBuild.State.Supported, SignedBuilds.Check(viewer));
        using (SignedBuilds.Hold(viewer, out var problem)) Assert.Null(problem);
        // Kept on disk, it is read back under the same keys.
        SignedBuilds.Reset(Path.Combine(_dir, "viewer-builds"), _mirror.Trusted, TestMirror.Floor);
        Assert.Equal(ViewerBuild.State.Supported, SignedBuilds.Check(viewer));
        // An older list doesn't replace it.
        Assert.False(SignedBuilds.Offer(new MirrorBuilds(1, TestMirror.Floor, []), []));
    }
}
