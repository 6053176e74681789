using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class FindHooksTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hooks").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Folder(string name, params string[] files)
    {
        var dir = Path.Combine(_dir, name);
        Directory.CreateDirectory(dir);
        foreach (var f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), "x");
        }
        return dir;
    }

    [Fact]
    public void WindowerAndAshitaFoldersAreFoundFromEveryClue()
    {
        var windower = Folder("Windower", "Windower.exe", "Hook.dll");
        var halfWindower = Folder("Half", "Windower.exe");
        var ashita = Folder("Ashita", "Ashita-cli.exe");
        var other = Folder("Other");

        var found = ThirdPartyHookFinder.Find(new ThirdPartyHookFinder.Sources(
            ShortcutTargets: () => [Path.Combine(windower, "Windower.exe"), Path.Combine(halfWindower, "Windower.exe")],
            UsualFolders: () => [other, windower + Path.DirectorySeparatorChar, Path.Combine(_dir, "Missing")],
            RunPrograms: () => [Path.Combine(ashita, "Ashita-cli.exe.FriendlyAppName"), Path.Combine(other, "game.exe.FriendlyAppName")],
            OnFixedDrive: dir => dir != other,
            IsWindower: WindowerInstall.IsSetUp,
            IsAshita: AshitaInstall.IsFolder));

        Assert.Equal([windower], found.Windower);
        Assert.Equal([ashita], found.Ashita);
        Assert.Equal(windower, WindowerInstall.Detect(windower));
        Assert.True(WindowerInstall.IsFolder(halfWindower));
        Assert.Equal(ashita, AshitaInstall.Detect(ashita));
        Assert.False(AshitaInstall.IsFolder(other));
    }

    [Fact]
    public void AClueThatThrowsIsAnEmptyOne()
    {
        var ashita = Folder("Ashita", "Ashita.dll");

        var found = ThirdPartyHookFinder.Find(new ThirdPartyHookFinder.Sources(
            () => throw new UnauthorizedAccessException(), () => [ashita], () => throw new IOException(),
            _ => true, _ => throw new IOException(), AshitaInstall.IsFolder));

        Assert.Empty(found.Windower);
        Assert.Equal([ashita], found.Ashita);
    }

    [Fact]
    public void TheLastBootConfigurationIsTheNewestLaunchCopys()
    {
        var ashita = Folder("Ashita", "Ashita.dll", "config/boot/main.ini", "config/boot/alt.ini",
            "config/boot/provenance.main.ini", "config/boot/provenance.alt.ini", "config/boot/provenance.gone.ini");
        var boot = Path.Combine(ashita, "config", "boot");
        File.SetLastWriteTimeUtc(Path.Combine(boot, "provenance.main.ini"), DateTime.UtcNow.AddHours(-2));
        File.SetLastWriteTimeUtc(Path.Combine(boot, "provenance.alt.ini"), DateTime.UtcNow.AddHours(-1));
        File.SetLastWriteTimeUtc(Path.Combine(boot, "provenance.gone.ini"), DateTime.UtcNow.AddHours(-3));

        Assert.Equal("alt.ini", AshitaInstall.LastUsedBootConfig(ashita));

        File.SetLastWriteTimeUtc(Path.Combine(boot, "provenance.gone.ini"), DateTime.UtcNow);
        Assert.Null(AshitaInstall.LastUsedBootConfig(ashita));
        Assert.Equal(["alt.ini", "main.ini"], AshitaBootFiles.List(ashita));
    }
}
