using System.IO;
using Provenance.Common.Game;
using Provenance.Common.Install;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// Whether a pol.exe is ours: running, and judged by <see cref="ProcessStamp.IsViewerPol"/> unless a caller supplies another
/// test, and the ways one of ours is ended.
/// </summary>
internal sealed class OurPol
{
    /// <summary>The test a pol is judged by: production's, or one a test replaces.</summary>
    internal Func<ProcessStamp, bool> IsViewerPol { get; init; } = stamp => stamp.IsViewerPol();

    /// <summary>Whether the pol a caller holds is ours and still running.</summary>
    internal bool Ours(ProcessStamp stamp) => stamp.IsRunning() && IsViewerPol(stamp);

    /// <summary>Ends the stamped pol if it is still ours.</summary>
    internal bool End(ProcessStamp stamp, int graceMs = 0, int afterMs = 0) => End(stamp, graceMs, afterMs, IsViewerPol);

    /// <summary>
    /// Ends the pol started for a login that was given up on: one that started no earlier than the launcher and runs the
    /// Viewer's key file.
    /// </summary>
    internal static void EndNewPol(int pid, ProcessStamp launcher)
    {
        // A pid with no process behind it leaves nothing to end.
        if (ProcessStamp.Of(pid) is not { } pol) return;
        // A pol started before the launcher is never ended here. The image name is compared
        // case-insensitively against the Viewer's key file.
        if (End(pol, 0, 2000, pol => pol.StartUtcTicks >= launcher.StartUtcTicks
            && string.Equals(Path.GetFileName(ProcessTree.ImagePath(pol.Pid)), GameProduct.Viewer.KeyFile, StringComparison.OrdinalIgnoreCase)))
            Log.Information("Ended pol.exe (pid {Pid}): the login was cancelled", pid);
    }

    private static bool End(ProcessStamp stamp, int graceMs, int afterMs, Func<ProcessStamp, bool> alsoIf)
    {
        var ending = stamp.EndIfStill(graceMs, afterMs, alsoIf);
        // Every outcome except NotThat (the pol kept as it is) puts the screen saver back, though only Ended returns true.
        if (ending != ProcessStamp.Ending.NotThat) ScreenSaver.PutBack();
        return ending == ProcessStamp.Ending.Ended;
    }
}
