using Provenance.Common.Game;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// The process a third-party platform leaves running beside the pol.exe it started (Ashita's, Windower's),
/// held for the session so it can be ended with the session, or let go with a game that plays on.
/// </summary>
internal sealed class ThirdPartyHookTracker
{
    /// <summary>How long the platform's process gets to end on its own once its game has.</summary>
    private const int GraceMs = 2000;

    private readonly object _gate = new();
    private ProcessStamp? _hook;

    /// <summary>Holds the platform's process of this session's start, in place of any held before.</summary>
    internal void Track(ProcessStamp hook)
    {
        lock (_gate) _hook = hook;
    }

    /// <summary>The held process, which is no longer held.</summary>
    internal ProcessStamp? Take()
    {
        lock (_gate)
        {
            var hook = _hook;
            _hook = null;
            return hook;
        }
    }

    /// <summary>Lets the held process go: its game plays on without this session.</summary>
    internal void Forget() => Take();

    /// <summary>Ends the held process now.</summary>
    internal void EndNow() => End(Take());

    /// <summary>Ends a platform's process if it is still the one that was started, after a short grace.</summary>
    internal static void End(ProcessStamp? hook)
    {
        if (hook is not { } stamp) return;
        if (stamp.EndIfStill(GraceMs) == ProcessStamp.Ending.Ended)
            Log.Information("Ended the platform's process {Pid} left beside pol.exe", stamp.Pid);
    }
}
