using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Login;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Tests.Game;

namespace Provenance.Tests.Login;

public class GameLaunchTests
{
    [Fact]
    public void APlayNamingACharacterHandsItAndItsWorldToTheHookOverTheSavedOne()
    {
        var settings = new FakeSettings();
        var account = new Account { Id = "acc1", AutoLoginCharacter = "Lion", AutoLoginWorld = "Bahamut" };
        settings.Current.Profiles.Add(account);
        using var session = new PolSession(settings);
        var request = GameLaunch.RequestFor(new LaunchLogin(account, null, null, null, 0, false, null, null, () => null, Character: "Zeid", World: "Asura"));

        // As ConnectAsync runs them.
        session.NameCharacter(request.Options!.CharacterOverride, request.Options.WorldOverride);
        var env = new Dictionary<string, string?>();
        HookEnvironment.SetAutoLogin(env, session.ForLaunch(request.Options, request.ProfileId));

        Assert.Equal(("Zeid", "Asura"), (env["POL_CHARACTER"], env["POL_CHARACTER_WORLD"]));

        // A plain launch holds a game with no Windower or Ashita, whatever the account's platform.
        settings.Current.ThirdPartyHookPlatform = ThirdPartyHook.Windower;
        session.NoteLaunch(new SessionOptions(Plain: true));
        Assert.Equal(ThirdPartyHook.None, session.SessionPlatform);
    }

    [Fact]
    public async Task TheGameUpdateAndCheckAreHandedTheGamesFolderThenTheViewers()
    {
        var handed = new List<(string Ffxi, string Viewer)>();
        var launch = new GameLaunch(null!, new FakeSettings())
        {
            FolderSeam = () => ("game", "viewer", PolRegion.Japan),
            UpdateSeam = (ffxi, viewer, _, _, _, _) => { handed.Add((ffxi, viewer)); return PatchResult.UpToDate; },
            CheckSeam = (ffxi, viewer, _, _, _) => { handed.Add((ffxi, viewer)); return new("1", "1", null!); },
        };

        Assert.True((await launch.UpdateGameAsync(null, default)).Done);
        Assert.NotNull(launch.CheckGame(null, default)?.Version);
        Assert.Equal([("game", "viewer"), ("game", "viewer")], handed);
    }
}
