extern alias launcher;
extern alias app;

namespace Provenance.Tests;

public class CloseRequestNameTests
{
    [Fact]
    public void LauncherAndAppNameTheSameEventWhateverTheFolderSpelling()
    {
        var folder = Path.Combine(Path.GetTempPath(), "Games", "Provenance");
        var name = launcher::Provenance.Launcher.CloseRequestName.For(folder, 1234);

        Assert.Equal(name, app::Provenance.Launcher.CloseRequestName.For(folder, 1234));
        Assert.Equal(name, app::Provenance.Launcher.CloseRequestName.For(folder.ToLowerInvariant(), 1234));
        Assert.Equal(name, launcher::Provenance.Launcher.CloseRequestName.For(folder + Path.DirectorySeparatorChar, 1234));
        Assert.NotEqual(name, launcher::Provenance.Launcher.CloseRequestName.For(folder, 1235));
        Assert.Matches(@"^Local\\Provenance-close-[0-9A-F]{16}-1234$", name);
    }
}
