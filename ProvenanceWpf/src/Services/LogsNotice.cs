namespace Provenance.Wpf.Services;

/// <summary>
/// What the first window says when its logs folder could not be made.
/// </summary>
internal static class LogsNotice
{
    internal static string Text(string problem) =>
        "Provenance couldn't set up its logs folder, so nothing will be logged and a bug report won't " +
        "have a log file. Everything else still works.\n\nWhat went wrong: " + problem;

    /// <summary>Tells the user, if there was a problem.</summary>
    internal static void Tell(IDialogs dialogs, string? problem)
    {
        // A null problem means the folder was made, and nothing is shown.
        if (problem is not null)
            dialogs.Info("Logs aren't being saved", Text(problem));
    }
}
