using Serilog;

namespace Provenance.Wpf.Services;

/// <summary>Says in the log why the app is going away.</summary>
public static class AppClosing
{
    public static void Because(string why) => Log.Information("Closing because {Why:l}", why);
}
