using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Login;
using Provenance.Common.Settings;

namespace Provenance.Tests.Login;

public class CommandLineTests
{
    private static readonly LauncherSettings Settings = new()
    {
        Profiles = [new Account { Id = "a1", HandleName = "Hero" }],
        ThirdPartyHookPlatform = ThirdPartyHook.None,
    };

    private static CommandLineLaunch.Installed? Windower(ThirdPartyHook platform, LauncherSettings s) =>
        platform == ThirdPartyHook.Windower ? new([("profile1", "Main"), ("profile2", "Crafting")]) : null;

    [Fact]
    public void PlayWithAPlatformAndAProfileResolvesToTheAccountAndTheProfilesFolder()
    {
        var request = CommandLine.Parse(["--PLAY", " hero ", "--windower", "--profile=crafting", "--character", "Zeid", "--world", "Asura"],
            out var parseProblem);
        var target = CommandLineLaunch.Resolve(Settings, request!, out var problem, Windower);

        Assert.Null(parseProblem);
        Assert.Null(problem);
        Assert.Equal(("a1", ThirdPartyHook.Windower, "profile2", "Zeid", "Asura"),
            (target!.Account.Id, target.Platform, target.Profile, target.Character, target.World));
    }

    [Theory]
    [InlineData(new[] { "--windower" }, CommandLine.NeedsPlay)]
    [InlineData(new[] { "--play", "Hero", "--windower", "--ashita" }, CommandLine.BothPlatforms)]
    [InlineData(new[] { "--play", "Hero", "--world", "Asura" }, CommandLine.WorldNeedsCharacter)]
    [InlineData(new[] { "--play", "Hero", "--character", "Zeid2" }, CommandLine.BadCharacter)]
    [InlineData(new[] { "--play", "--windower" }, "--play needs a name after it.")]
    [InlineData(new[] { "--play", "Hero", "-x=1" }, "Provenance doesn't know the switch -x. To log in from the command line, use --play \"<handle name>\" with --windower or --ashita.")]
    public void AMistakeOnTheLineIsTheFirstProblemFound(string[] args, string expected)
    {
        Assert.Null(CommandLine.Parse(args, out var problem));
        Assert.Equal(expected, problem);
    }

    [Fact]
    public void AnOrdinaryStartIsNoRequestAndTheResolvingStepsRefuseInTurn()
    {
        Assert.Null(CommandLine.Parse(["--minimized"], out var none, ["--minimized"]));
        Assert.Null(none);

        string? problem;
        Assert.Null(CommandLineLaunch.Resolve(Settings, new("Nobody", ThirdPartyHook.Windower, null), out problem, Windower));
        Assert.Equal(CommandLineLaunch.NoAccount("Nobody"), problem);
        Assert.Null(CommandLineLaunch.Resolve(Settings, new("Hero", null, null), out problem, Windower));
        Assert.Equal(CommandLineLaunch.NeedsPlatform, problem);
        Assert.Null(CommandLineLaunch.Resolve(Settings, new("Hero", ThirdPartyHook.Ashita, null), out problem, Windower));
        Assert.Equal(CommandLineLaunch.NotSetUp(ThirdPartyHook.Ashita), problem);
        Assert.Null(CommandLineLaunch.Resolve(Settings, new("Hero", ThirdPartyHook.Windower, "Fishing"), out problem, Windower));
        Assert.Equal("Windower has no profile called Fishing.", problem);
    }
}
