extern alias app;
using app::Provenance.Wpf;

namespace Provenance.Tests.App;

public class LaunchArgsTests
{
    [Fact]
    public void APlayRequestIsACommandLineStart()
    {
        var args = new LaunchArgs(["--play", "Aldo", "--windower"]);

        Assert.True(args.FromCommandLine);
        Assert.Equal("Aldo", args.Play!.Handle);
        Assert.Null(args.Problem);
        Assert.Null(args.Restart);
    }

    [Fact]
    public void ASwitchTheAppDoesNotKnowIsACommandLineStartWithAProblem()
    {
        var args = new LaunchArgs(["--noautologin", "--autostart"]);

        Assert.True(args.FromCommandLine);
        Assert.Null(args.Play);
        Assert.Contains("--autostart", args.Problem);
    }

    [Fact]
    public void TheLaunchersOwnSwitchesAreNoCommandLineStart()
    {
        var args = new LaunchArgs(["--NoAutoLogin", "--shift-held", "--update-held", "--restart", "4711"]);

        Assert.False(args.FromCommandLine);
        Assert.True(args.NoAutoLogin);
        Assert.True(args.ShiftHeld);
        Assert.True(args.UpdateHeld);
        Assert.Equal(4711, args.Restart);
        Assert.Equal(0, new LaunchArgs(["--restart", "-5"]).Restart);
        Assert.Equal(0, new LaunchArgs(["--restart"]).Restart);
    }

    [Fact]
    public void ARestartAfterAnUpdateDropsTheHeldSwitchAndAddsShiftOnce()
    {
        var args = new LaunchArgs(["--play", "Aldo", "--update-held"]);

        Assert.Equal(["--play", "Aldo", LaunchArgs.ShiftHeldSwitch, LaunchArgs.AfterUpdateSwitch], args.ForRestart(shiftHeld: true));
        Assert.Equal(["--play", "Aldo", LaunchArgs.AfterUpdateSwitch], args.ForRestart(shiftHeld: false));
        Assert.Equal([LaunchArgs.ShiftHeldSwitch, LaunchArgs.AfterUpdateSwitch],
            new LaunchArgs([LaunchArgs.ShiftHeldSwitch]).ForRestart(shiftHeld: true));
    }
}
