namespace Provenance.Common.Login;

using Provenance.Common.Patcher;

/// <summary>
/// Progress of a launch, reported to the UI while it works.
///
/// <para>A message taken from a patcher's progress is placed on the bar within the slice it is given: the
/// scan fills the first 20% of that slice, the download the remaining 80%. A message whose fraction is not
/// known carries -1.</para>
/// </summary>
public sealed record LaunchProgress(
    string Stage, string Detail, double Fraction = -1, PatchProgress? Patch = null,
    LaunchProgressKind Kind = LaunchProgressKind.Progress)
{
    /// <summary>Where PlayOnline's half of the login's bar ends.</summary>
    public const double LogInUpdateEnd = 0.5;

    /// <summary>The message for a patcher's own progress, placed between <paramref name="from"/> and <paramref name="to"/> on the bar.</summary>
    public static LaunchProgress Updating(string stage, PatchProgress p, double from, double to) =>
        new(stage, p.Text, Share(p, from, to), p);

    /// <summary>
    /// Where the bar stands partway through a scan or a download: the scan takes the first 20% of the slice
    /// from <paramref name="from"/> to <paramref name="to"/>, the download the rest. A phase with no known
    /// fraction, or any other phase, gives -1.
    /// </summary>
    static double Share(PatchProgress p, double from, double to)
    {
        // An unknown fraction passes through as -1 instead of being placed on the bar.
        if (p.Fraction < 0)
            return -1;
        // For the slice 0 to 0.5: a scan half done gives 0.05, a finished scan 0.1. A download
        // half done gives 0.3, and a finished download 0.5. The bar never jumps between the
        // phases.
        return p.Phase switch
        {
            PatchPhase.Scan => from + (to - from) * 0.2 * p.Fraction,
            PatchPhase.Download => from + (to - from) * (0.2 + 0.8 * p.Fraction),
            _ => -1,
        };
    }

    /// <summary>
    /// Stage "Failed" with Fraction -1; only Kind tells it apart from progress.
    /// </summary>
    public static LaunchProgress Failed(string text) => new("Failed", text, Kind: LaunchProgressKind.Failed);

    public static LaunchProgress Notice(string text) => new("Notice", text, Kind: LaunchProgressKind.Notice);

    /// <summary>
    /// The launch was cancelled by the player, not failed. <paramref name="polClosed"/>
    /// is true when cancelling closed PlayOnline too, so the UI can say what actually
    /// happened rather than only that the launch stopped.
    /// </summary>
    public static LaunchProgress Cancelled(bool polClosed = false) => new(
        "Stopped", polClosed ? "The login was cancelled, and PlayOnline has been closed."
            : "The login was cancelled.", Kind: LaunchProgressKind.Stopped);
}
