using System.Text;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class AddonSwitchesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("switches").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AProfilesOwnListStartsFromTheSharedOneAndIsSwitchedOnItsOwn()
    {
        File.WriteAllText(WindowerSettingsFile.PathIn(_dir),
            "<settings><autoload><addon>timers</addon><plugin>LuaCore</plugin></autoload><profile name=\"main\" /></settings>");
        var settings = new FakeSettings();
        settings.Current.WindowerSharedExtras = new() { Addons = ["distance", "Timers"] };

        AddonSwitches.SetUseGlobal(settings, _dir, "main", false);
        AddonSwitches.SwitchWindower(settings, _dir, "main", AddonKind.Addon, "TIMERS", false, null);
        AddonSwitches.SwitchWindower(settings, _dir, "main", AddonKind.Plugin, "Timestamp", true, null);

        var own = settings.Current.WindowerAddonLists!["main"];
        Assert.False(own.UseGlobal);
        Assert.Equal(["distance"], own.Addons);
        Assert.Equal(["LuaCore", "Timestamp"], own.Plugins);
        Assert.Equal(3, settings.Saves);
        // settings.xml itself is left as it was.
        Assert.Equal(["timers"], WindowerSettingsFile.Load(_dir).Addons);
    }

    [Fact]
    public void ANameNotOfferedBySettingsXmlGoesInTheSharedList()
    {
        var settings = new FakeSettings();

        AddonSwitches.SwitchWindower(settings, _dir, "", AddonKind.Addon, "distance", true, offered: null);
        AddonSwitches.SwitchWindower(settings, _dir, "", AddonKind.Addon, "Distance", true, offered: null);

        Assert.Equal(["distance"], settings.Current.WindowerSharedExtras!.Addons);
        Assert.False(File.Exists(WindowerSettingsFile.PathIn(_dir)));
    }

    [Fact]
    public void AnUnreadableSettingsXmlStopsTheSwitchBeforeAnythingChanges()
    {
        File.WriteAllText(WindowerSettingsFile.PathIn(_dir), "<settings><profile");
        var settings = new FakeSettings();

        var ex = Assert.Throws<InvalidOperationException>(() =>
            AddonSwitches.SwitchWindower(settings, _dir, "main", AddonKind.Addon, "timers", true, null));

        Assert.Contains("Start a new settings file", ex.Message);
        Assert.Null(settings.Current.WindowerSharedExtras);
        Assert.Equal(0, settings.Saves);
    }

    [Fact]
    public void AnAshitaScriptSwitchesItsOwnToggleLinesAndLeavesScriptedLoadsAlone()
    {
        var script = AshitaScript.FromBytes(Encoding.Latin1.GetBytes(
            "/load addons\r\n#/addon load distance\r\n/addon load timers\r\n/exec other\r\n"));

        Assert.Equal(AshitaLoad.Off, script.Addon("distance"));
        Assert.True(script.SetAddon("distance", true));
        Assert.Equal(AshitaLoad.On, script.Addon("distance"));
        Assert.True(script.SetAddon("timers", false));
        Assert.Equal(AshitaLoad.Off, script.Addon("timers"));
        Assert.Equal("/load addons\r\n/addon load distance\r\n#/addon load timers\r\n/exec other\r\n",
            Encoding.Latin1.GetString(script.ToBytes()));
    }
}
