using System.IO.Compression;
using System.Text.Json;
using Provenance.Common.Game;

namespace Provenance.Tests.Game;

public class BackupsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("backups").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A backup as BackUp writes one: the files, then the manifest naming them.</summary>
    private string Zip(string name, DateTime created, params string[] entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var s = zip.CreateEntry(entry).Open();
            s.Write([1, 2, 3]);
        }
        using var m = zip.CreateEntry(GameSettingsBackup.ManifestName).Open();
        JsonSerializer.Serialize(m, new GameSettingsBackup.Manifest
        {
            Format = 1, Created = created,
            Files = [.. entries.Select(e => new GameSettingsBackup.ManifestFile { Name = e, Size = 3, Written = created })],
        });
        return path;
    }

    [Fact]
    public void BackupsInAFolderAreListedNewestFirstAndOnlyTheirOwnShape()
    {
        var day = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var older = Zip("FINAL FANTASY XI settings 2026-05-01 10-00-00.zip", day, "USER/tig.dat", "USER/1a2b/cfg.dat", "VirtualStore/USER/1A2B/cfg.dat");
        var sameSecond = Zip("FINAL FANTASY XI settings 2026-05-01 12-00-00 (2).zip", day.AddHours(2), "ffxiuser/allowed.txt");
        var newest = Zip("FINAL FANTASY XI settings 2026-05-01 12-00-00.zip", day.AddHours(2), "USER/tig.dat");
        Zip("FINAL FANTASY XI settings 2026-05-02 10-00-00.zip", day.AddDays(1), "USER/../evil.dat");
        Zip("FINAL FANTASY XI settings someday.zip", day.AddDays(2), "USER/tig.dat");
        File.WriteAllText(Path.Combine(_dir, "FINAL FANTASY XI settings 2026-05-03 10-00-00.zip"), "not a zip");

        var list = GameSettingsBackup.List(_dir);

        Assert.Equal([sameSecond, newest, older], list.Select(b => b.Path));
        // 1a2b under USER and under VirtualStore is one character.
        Assert.Equal((1, 3), (list[2].Characters, list[2].Files));
        Assert.Equal(day, GameSettingsBackup.Check(older).CreatedUtc);
        Assert.Throws<NotABackupException>(() => GameSettingsBackup.Check(Path.Combine(_dir, "FINAL FANTASY XI settings 2026-05-03 10-00-00.zip")));
        Assert.Throws<NotABackupException>(() => GameSettingsBackup.Check(Path.Combine(_dir, "FINAL FANTASY XI settings 2026-05-02 10-00-00.zip")));
    }

    [Fact]
    public void TheSourcesAreTheGamesUserFolderAndTheSettingsFoldersOwn()
    {
        var s = GameSettingsBackup.Sources(Path.Combine(_dir, "FFXI") + Path.DirectorySeparatorChar, " " + Path.Combine(_dir, "Shots") + " ");

        Assert.Equal(Path.Combine(_dir, "FFXI", "USER"), s.User);
        Assert.Equal(Path.Combine(_dir, "Shots", "ffxiuser"), s.FfxiUser);
        Assert.Equal(GameSettingsBackup.DefaultFolder, GameSettingsBackup.FolderOrDefault(" relative "));
        Assert.True(GameSettingsBackup.IsEntry("VirtualStore/USER/0ABC/keys.dat"));
        Assert.False(GameSettingsBackup.IsEntry("USER/notHex/keys.dat"));
        Assert.False(GameSettingsBackup.IsEntry("user/tig.dat"));
    }

    [Fact]
    public void AFileIsTakenWholeOnlyWhereItWasFoundAndNotThroughALink()
    {
        var user = Directory.CreateDirectory(Path.Combine(_dir, "USER")).FullName;
        File.WriteAllBytes(Path.Combine(user, "tig.dat"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(user, "empty.dat"), []);
        File.CreateSymbolicLink(Path.Combine(user, "link.dat"), Path.Combine(user, "tig.dat"));

        using (BackupReader.OpenChecked(Path.Combine(user, "tig.dat"), user, false, out var stat))
            Assert.Equal(3, stat.Size);
        var found = new BackupReader.Found("USER/tig.dat", Path.Combine(user, "tig.dat"), user, true, default);
        Assert.Equal([1, 2, 3], BackupReader.ReadSteady(found)!.Data);
        Assert.Null(BackupReader.ReadSteady(found with { Path = Path.Combine(user, "empty.dat") }));
        Assert.Empty(BackupReader.ReadSteady(found with { Path = Path.Combine(user, "empty.dat"), ZeroIsTorn = false })!.Data);
        Assert.Throws<IOException>(() => BackupReader.ReadSteady(found with { Path = Path.Combine(user, "link.dat") }));
        Assert.Throws<IOException>(() => BackupReader.ReadSteady(found with { Folder = _dir }));
    }
}
