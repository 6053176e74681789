using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class ConsoleKeyAndScriptsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("scripts").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TheConsoleKeyIsChosenFromThePickableKeysAndKeptInTheProfile()
    {
        var choices = WindowerKeyNames.Pickable();

        Assert.DoesNotContain(choices, c => c.Key.Name is "LeftShift" or "RightAlt");
        Assert.Single(choices, c => c.Key.ScanCode == 144);
        var pageUp = Assert.Single(choices, c => c.Key.Name == "PageUp");
        Assert.Equal("Page Up", pageUp.ToString());

        var file = WindowerSettingsFile.Empty();
        file.Unnamed!.ConsoleKey = WindowerKeys.Find("previoustrack")!;
        file.Add("main").ConsoleKey = pageUp.Key;
        var again = WindowerSettingsFile.FromBytes(file.ToBytes());

        Assert.Equal("Circumflex", again.Unnamed!.ConsoleKey.Name);
        Assert.Equal(pageUp.Key, again.Find("main")!.ConsoleKey);
        Assert.Equal(WindowerKeys.Insert, WindowerSettingsFile.FromBytes("<settings><profile name=\"x\"><consolekey>Nope</consolekey></profile></settings>"u8.ToArray()).Find("x")!.ConsoleKey);
    }

    [Fact]
    public void WhatTheInitCommandAndTheScriptsLoadIsReadThroughExecCalls()
    {
        var scripts = Path.Combine(_dir, "scripts");
        Directory.CreateDirectory(scripts);
        File.WriteAllText(Path.Combine(scripts, "init.txt"),
            "load Timestamp\n// lua load commented\nlua l distance // trailing note\nexec more\nexec \"quoted.txt\"\n");
        File.WriteAllText(Path.Combine(scripts, "more.txt"), "LUA LOAD timers; plugin_load Distance\nexec init.txt\n");
        File.WriteAllText(Path.Combine(scripts, "quoted.txt"), "lua load never\n");

        var (plugins, addons) = ScriptLoads.Read(_dir, "plugin_load Blinkmenot;lua load autoinvite;Plugin_load Ignored");

        Assert.Equal(new Dictionary<string, string>
        {
            ["Blinkmenot"] = ScriptLoads.InitCommand, ["Timestamp"] = "your init.txt", ["Distance"] = "your init.txt",
        }, plugins);
        Assert.Equal(new Dictionary<string, string>
        {
            ["autoinvite"] = ScriptLoads.InitCommand, ["distance"] = "your init.txt", ["timers"] = "your init.txt",
        }, addons);
    }
}
