using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Tests.Game;

public class AddonListTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("addons").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private void Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void AshitasAddonsAreListedFromTheirOwnFilesWithTheirDocs()
    {
        Write("addons/distance/distance.lua", "addon.name = 'distance'\naddon.author = \"atom0s\"\naddon.version = '1.0'\naddon.desc = 'it\\'s far'\n");
        Write("addons/Old/old.lua", "_addon.name = 'Old'\n_addon.author = 'someone'\n");
        Write("addons/libs/libs.lua", "addon.name = 'libs'\n");
        Write("addons/.hidden/.hidden.lua", "addon.name = 'hidden'\n");
        Write("addons/noscript/other.lua", "");
        Write("docs/old/readme.txt", "How to use it.");

        var addons = AshitaAddons.Scan(_dir);

        Assert.Equal(["distance", "Old"], addons.Select(a => a.Listing.Key));
        var distance = addons[0];
        Assert.Equal(("distance", "1.0", "atom0s", "it's far"), (distance.Listing.Name, distance.Listing.Version, distance.Listing.Author, distance.Listing.Description));
        Assert.Equal(Path.Combine(_dir, "addons", "distance"), distance.Listing.Location);
        Assert.False(distance.NotForAshitaV4);
        Assert.True(addons[1].NotForAshitaV4);
        Assert.Equal(new AddonDocs(AddonDocsKind.Text, Path.Combine(_dir, "docs", "old", "readme.txt")), addons[1].Listing.Docs);
    }

    [Fact]
    public void AFieldSetFromALocalTakesThatLocalsString()
    {
        Write("addons/x/x.lua", "local n = 'Named'\naddon.name = n\naddon.name = 'second'\n");

        Assert.Equal("Named", Assert.Single(AshitaAddons.Scan(_dir)).Listing.Name);
    }
}
