/*
 * Turns hook log events into the progress reports a login shows. Each event goes through Step,
 * which picks a message and passes it through Once, so a repeated key is reported only the first
 * time. A held session sets _ready, and after that auth states and list loads report nothing.
 */
using Provenance.Common.Login;
using Provenance.Common.Patcher;

namespace Provenance.Common.Hook;

/// <summary>Maps one hook event onto the progress messages a login reports, each at most once.</summary>
public sealed class HookProgress
{
    /// <param name="lean">whether to leave out the message for a held session</param>
    public HookProgress(bool lean = false) { _lean = lean; }

    /// <summary>
    /// Several states share one text, and an unknown state gets a fraction of -1. For example,
    /// state 24 gives 0.4 and 99 gives -1.
    /// </summary>
    public static (string, double) AuthStateText(int state)
    {
        return state switch
        {
            18 or 19 or 20 or 21 or 22 => ("Connecting to PlayOnline...", 0.1),
            23 => ("Checking your PlayOnline ID and password...", 0.18),
            24 => ("Checking your Square Enix account...", 0.4),
            25 or 26 or 27 or 28 => ("Checking your Square Enix account...", 0.45),
            40 or 41 => ("Opening your PlayOnline session...", 0.56),
            29 or 30 => ("Opening your PlayOnline session...", 0.64),
            _ => ("Logging in to PlayOnline...", -1),
        };
    }
    
    /// <summary>
    /// Auth states are keyed by their text, so 18 and then 22 report only once. Each list load adds
    /// 0.04 after a pre-increment: the third gives 0.80, and the fraction caps at 0.88 from the
    /// fifth on. A held session sets _ready even when _lean.
    /// </summary>
    public LaunchProgress? Step(HookEvent e) => e switch
    {
        ViewerStarted => Once("vi", "Starting", "Starting PlayOnline...", 0.06),
        RealAuthStarted => Once("auth", "Logging in", "Connecting to PlayOnline...", 0.08),
        AuthStateChanged s when !_ready => AuthStateText(s.State) is var (text, fraction)
            ? Once($"st:{text}", "Logging in", text, fraction)
            : null,
        AuthSucceeded => Once("ok", "Logged in", "Loading your friends and profile...", 0.68),
        ListLoaded when !_ready =>
            new LaunchProgress("Logged in", "Loading your friends and profile...", Math.Min(0.68 + 0.04 * ++_loadsDone, 0.88), null, LaunchProgressKind.Progress),
        ContentIdsCounted { Ffxi: 0 } => Once("cids", "Logged in", "This account has no Content ID for FINAL FANTASY XI.", 0.9),
        SessionHeld => (_ready = true) && !_lean ? Once("held", "Connected", "Going online...", 0.95) : null,
        StopRequested => Once("stop", LaunchProgress.Cancelled(true)),
        _ => null,
    };

    private LaunchProgress? Once(string key, LaunchProgress report) =>
        !_seen.Add(key) ? null : report;

    private LaunchProgress? Once(string key, string stage, string detail, double fraction = -1) =>
        Once(key, new LaunchProgress(stage, detail, fraction, null, LaunchProgressKind.Progress));

    private readonly bool _lean;
    /// <summary>
    /// Holds the keys already reported, for the whole life of this instance.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private bool _ready;
    private int _loadsDone;
}
