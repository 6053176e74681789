using Provenance.Common.Security;
using Serilog;
using Serilog.Events;

namespace Provenance.Common.Logging;

/// <summary>Where the app's log goes, and the daily file it's written to.</summary>
public static class LogSetup
{
    /// <summary>
    /// The logs folder under ProgramData, locked like the other protected folders so only an administrator can change
    /// what's in it, while users may read it. Null, with <paramref name="problem"/> worded for the user, when it can't be
    /// made or locked.
    /// </summary>
    public static string? ElevatedFolder(out string? problem)
    {
        try
        {
            problem = null;
            return ProtectedFolders.RootSubDir(AppPaths.LogsFolder, usersMayRead: true);
        }
        catch (Exception ex)
        {
            problem = $"Provenance couldn't set up its logs folder at {AppPaths.Logs}, so this time nothing is logged ({ex.Message}).";
            return null;
        }
    }

    /// <summary>
    /// Sends Serilog's static log to one file a day in <paramref name="folder"/>, named <paramref name="name"/> and the
    /// date, keeping the newest <paramref name="days"/> files.
    /// </summary>
    public static void ToDailyFile(string folder, string name, int days, LogEventLevel level, string template)
        => Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .WriteTo.File(Path.Combine(folder, name + "-.log"), level, template,
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: days, shared: true)
            .CreateLogger();
}
