namespace Provenance.Common.Login;

/// <summary>The log's line for a game that has ended: how it ended, and how long it was played.</summary>
internal static class GameExit
{
    /// <param name="played">the time since Play was pressed, or null when it never was</param>
    internal static void Log(int pid, int? code, TimeSpan? played)
    {
        var exit = code is { } c ? $"0x{c:X8}" : "unknown";
        if (played is { } time)
            Serilog.Log.Information("The game (pol.exe {Pid}) ended after {Minutes:0} minutes of play, exit code {Exit}",
                pid, time.TotalMinutes, exit);
        else
            Serilog.Log.Information("pol.exe {Pid} ended before the game was played, exit code {Exit}", pid, exit);
        if (HookExitText.GameEndedText(code) is { } why)
            Serilog.Log.Warning("pol.exe {Pid}: {Why}", pid, why);
    }
}
