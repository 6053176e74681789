using Provenance.Common.Install;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Patch;

public class InstallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-install").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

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
