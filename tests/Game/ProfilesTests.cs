using System.Text;
using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class ProfilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("profiles").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ProfilesAreNamedCopiedRenamedAndDeletedWithTheirAddonLists()
    {
        File.WriteAllText(WindowerSettingsFile.PathIn(_dir),
            "<settings><profile name=\"\" /><profile name=\"Main\"><width>1920</width><height>1080</height><mystery>kept</mystery></profile>"
            + "<profile name=\"Main\" /></settings>");
        var profiles = new WindowerProfiles(new FakeSettings(), _dir);

        Assert.Equal("There's already a profile called main.", profiles.NameProblem(" main "));
        Assert.Null(profiles.NameProblem("MAIN", renaming: "Main"));
        Assert.Equal("New Profile 1", profiles.NewName());
        Assert.Equal("Main copy", profiles.CopyName("Main", "Main"));

        // What WindowerProfiles' Add, Duplicate, Rename and Delete do to the file, under its lock.
        var file = WindowerSettingsFile.Load(_dir);
        Assert.Equal(["", "Main", "Main (2)"], file.Profiles.Select(p => p.Name));
        var lists = new Dictionary<string, WindowerAddonList> { ["Main"] = new() { UseGlobal = false, Addons = ["timers"] }, ["Alt"] = new() };
        file.Duplicate("Main", "Alt", lists);
        file.Rename("Main", "Box", lists);
        file.Delete("Main (2)", lists);
        Assert.Throws<InvalidOperationException>(() => file.Delete("", lists));
        Assert.Throws<ArgumentException>(() => file.Add("box", lists));

        Assert.Equal(["", "Box", "Alt"], file.Profiles.Select(p => p.Name));
        Assert.Equal(["timers"], lists["Alt"].Addons);
        Assert.Equal(["timers"], lists["Box"].Addons);
        Assert.False(lists.ContainsKey("Main"));
        var again = WindowerSettingsFile.FromBytes(file.ToBytes());
        Assert.Equal((1920, 1080), (again.Find("alt")!.Width, again.Find("alt")!.Height));
        Assert.Contains("<mystery>kept</mystery>", Encoding.UTF8.GetString(file.ToBytes()));
    }

    [Fact]
    public void ASettingsFileThatDoesNotParseIsNotSavedOver()
    {
        File.WriteAllText(WindowerSettingsFile.PathIn(_dir), "<settings>");

        var file = WindowerSettingsFile.Load(_dir);

        Assert.False(file.CanSave);
        Assert.Equal([], WindowerInstall.Profiles(_dir));
        Assert.Throws<InvalidOperationException>(() => file.Save(_dir));
    }
}
