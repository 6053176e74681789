using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Settings;

namespace Provenance.Tests.Login;

[Collection("Process-wide")]
public class RestartTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-restart").FullName;
    private readonly string? _was = HookFiles.Dir;
    private readonly Func<int, (ProcessStamp.Seen, long)> _look = ProcessStamp.Look;
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    public RestartTests()
    {
        HookFiles.Dir = _dir;
        // No process is running: the dropped pol.exe has ended.
        ProcessStamp.Look = _ => (ProcessStamp.Seen.Gone, 0);
    }

    public void Dispose()
    {
        HookFiles.Dir = _was;
        ProcessStamp.Look = _look;
        Directory.Delete(_dir, true);
    }

    private static LauncherSettings Settings(bool restartOnDrop = true) => new()
    {
        Profiles = [new Account { Id = "acc1", HandleName = "Hero", RestartOnDrop = restartOnDrop }],
    };

    [Fact]
    public void AGameThatDroppedIsLoggedBackInToTheAccountAndCharacterItWasOn()
    {
        Restart.Write(new RestartRecord("acc1", ThirdPartyHook.Windower, "profile2", 300, Now.AddMinutes(-4).Ticks, 2));
        File.WriteAllText(Path.Combine(_dir, "pol_hook.300.dropped"), "error=FFXI-3115\nname=Zeid\nworld=asura\n");

        var target = RestartStart.Resolve(Settings(), 300, _ => false, Now, out var why);

        Assert.Null(why);
        Assert.Equal(("acc1", ThirdPartyHook.Windower, "profile2", "Zeid", "Asura"),
            (target!.Target.Account.Id, target.Target.Platform, target.Target.Profile, target.Target.Character, target.Target.World));
        Assert.Equal(("FFXI-3115", 3, 300), (target.Error, target.QuickDrops, target.PolPid));
        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Null(RestartStart.Resolve(Settings(), 300, _ => false, Now, out why));
        Assert.Equal("there's no record of that game", why);
    }

    [Fact]
    public void ARestartIsRefusedWhenNothingWantsItAnyMore()
    {
        Assert.Equal("logging back in is switched off for its account", RestartStart.StillWanted(Settings(false), "acc1", _ => false));
        Assert.Equal("its account is already back in the game", RestartStart.StillWanted(Settings(), "acc1", _ => true));
        Restart.Stop("acc1");
        Assert.Equal("a login was refused for its account, so it waits for a login by hand", RestartStart.StillWanted(Settings(), "acc1", _ => false));
        Restart.Clear("acc1");
        Assert.Null(RestartStart.StillWanted(Settings(), "acc1", _ => false));

        Restart.Write(new RestartRecord("acc1", ThirdPartyHook.None, "", 301, Now.Ticks, 0));
        File.WriteAllText(Path.Combine(_dir, "pol_hook.301.dropped"), "error=POL-2059\n");
        Assert.Null(RestartStart.Resolve(Settings(), 301, _ => false, Now, out var why));
        Assert.Equal("it wasn't started through Windower or Ashita", why);
        Assert.Null(DropNote.Parse("error=POL-9999\nname=Zeid"));
    }

    [Theory]
    [InlineData(-11, null, null, RestartEnd.GiveAndStop)]
    [InlineData(-10, null, null, RestartEnd.GiveAndStop)]
    [InlineData(-6, null, null, RestartEnd.TryAgain)]
    [InlineData(-13, null, null, RestartEnd.TryAgain)]
    [InlineData(-12, null, "The server may be experiencing problems.", RestartEnd.TryAgain)]
    [InlineData(-12, null, "PlayOnline didn't send your friend list, so you've been logged out. Try again in a moment.", RestartEnd.TryAgain)]
    [InlineData(-12, null, "The PlayOnline login didn't finish. Try again.", RestartEnd.Give)]
    [InlineData(-2, null, null, RestartEnd.GiveAndStop)]
    [InlineData(-2, -202, null, RestartEnd.GiveAndStop)]
    [InlineData(-2, -5426, null, RestartEnd.Give)]
    [InlineData(-2, -5312, null, RestartEnd.GiveAndStop)]
    [InlineData(-2, -2076, null, RestartEnd.TryAgain)]
    [InlineData(-2, -240, null, RestartEnd.Give)]
    [InlineData(-2, -1036, null, RestartEnd.TryAgain)]
    [InlineData(-5, null, null, RestartEnd.Give)]
    public void AFailedLogInBackIsJudgedByItsCodeRefusalAndText(int code, int? refusal, string? text, RestartEnd end) =>
        Assert.Equal(end, Restart.Judge(code, refusal, text));

    [Fact]
    public void QuickDropsCountUpAndTheWaitGrowsWithThem()
    {
        var early = new RestartRecord("acc1", ThirdPartyHook.Ashita, "", 1, Now.AddMinutes(-9).Ticks, 1);
        Assert.Equal(2, Restart.QuickDropsAfter(early, Now));
        Assert.Equal(0, Restart.QuickDropsAfter(early with { PolStartTicks = Now.AddMinutes(-10).Ticks }, Now));
        Assert.Equal([0, 1, 2, 5, 5], new[] { 0, 1, 2, 3, 9 }.Select(n => Restart.Delay(n).TotalMinutes));
    }
}
