using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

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

    [Fact]
    public void AddonsAndPluginsAreListedWithWhatTheirFilesAndTheUpdatersListsSay()
    {
        Write("addons/timers/timers.lua", "_addon.name = 'Timers'\n-- _addon.author = 'hidden'\n_addon.version = 1.5\n");
        Write("addons/timers/readme.md", "# Timers");
        Write("addons/Plain/plain.lua", "print('no header')");
        Write("addons/libs/libs.lua", "");
        Write("updates/addons.xml", "<addons><addon><name> timers </name><author>Arcon</author><description>Keeps\n  timers</description></addon></addons>");
        Write("updates/manifest.xml", "<manifest><plugins><plugin><name>LuaCore</name><version>1.2.0.0</version><required>true</required></plugin>"
            + "<plugin><name>Timestamp</name><version>3.2.0.0</version></plugin></plugins></manifest>");
        Write("plugins/Timestamp.dll", "not a program");
        Write("plugins/Extra.dll", "not a program");

        var addons = WindowerAddons.Scan(_dir, readmes: true);
        var plugins = WindowerPlugins.Scan(_dir);

        Assert.Equal(["Plain", "timers"], addons.Select(a => a.Listing.Key));
        var timers = addons[1].Listing;
        Assert.Equal(("Timers", "1.5", "Arcon", "Keeps timers"), (timers.Name, timers.Version, timers.Author, timers.Description));
        Assert.Equal(AddonDocsKind.Text, timers.Docs!.Kind);
        Assert.Equal(("Plain", null), (addons[0].Listing.Name, addons[0].Listing.Author));

        Assert.Equal(["LuaCore", "Timestamp", "Extra"], plugins.Select(p => p.Listing.Key));
        Assert.Equal((false, true, true), (plugins[0].Installed, plugins[0].IsWindowerPlugin, plugins[0].Required));
        Assert.Equal((true, false, "3.2.0.0"), (plugins[1].Installed, plugins[1].IsWindowerPlugin, plugins[1].Listing.Version));
        Assert.Equal((true, false, false), (plugins[2].Installed, plugins[2].IsWindowerPlugin, plugins[2].InManifest));
    }

    [Fact]
    public void AnAddonLeftOutForAutoLoginIsSkippedEvenWhenTheInitCommandLoadsIt()
    {
        Write("addons/autoenterkey/autoenterkey.lua", "_addon.name = 'AutoEnterKey'\n");
        var profile = new WindowerProfile { InitCommand = "lua load autoenterkey" };

        var lists = WindowerAddonList.ForLaunch(_dir, profile, new() { Addons = ["autoenterkey"] }, [],
            WindowerAddons.Scan(_dir), leaveOut: ["autoenterkey"]);

        Assert.Empty(lists.Addons);
        Assert.Equal(["autoenterkey (Auto-login is on)"], lists.Skipped);
    }

    [Fact]
    public void OnlyTheFirstUncommentedLiteralOfAFieldCounts()
    {
        var header = WindowerAddons.ReadHeader("-- _addon.name = 'Old'\n_addon.name = 7\n_addon.name = [==[Long]==]\nmy_addon.author = 'no'\n_addon.author = \"A\\tB\"\n");

        Assert.Equal(new WindowerAddons.Header("Long", "AB", null), header);
    }
}
