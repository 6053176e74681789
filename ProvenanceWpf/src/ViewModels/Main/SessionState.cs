using System;
using System.Collections.Generic;

using Provenance.Common.Login;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// What an account's session is doing. The phases and the moves allowed between them are kept here, so the
/// launcher can tell what can be done with the account right now.
/// </summary>
public sealed partial class SessionState
{
    /// <summary>
    /// Any pair not listed here is refused by IsAllowed. For example, LoggedOut to LoggedIn is
    /// absent, so a login must pass through LoggingIn. InGame returns straight to LoggedOut.
    /// </summary>
    private static readonly HashSet<(SessionPhase From, SessionPhase To)> Moves =
    [
        (SessionPhase.LoggedOut, SessionPhase.LoggingIn),
        (SessionPhase.LoggingOut, SessionPhase.LoggingIn),
        (SessionPhase.LoggingIn, SessionPhase.LoggedIn),
        (SessionPhase.LoggingIn, SessionPhase.LoggedOut),
        (SessionPhase.LoggingIn, SessionPhase.StartingGame),
        (SessionPhase.LoggedIn, SessionPhase.UpdatingGame),
        (SessionPhase.UpdatingGame, SessionPhase.StartingGame),
        (SessionPhase.UpdatingGame, SessionPhase.LoggedIn),
        (SessionPhase.StartingGame, SessionPhase.LoggedIn),
        (SessionPhase.StartingGame, SessionPhase.InGame),
        (SessionPhase.InGame, SessionPhase.LoggedOut),
        (SessionPhase.LoggedIn, SessionPhase.LoggingOut),
        (SessionPhase.LoggingOut, SessionPhase.LoggedOut),
        // A multi-account run can start from either of the idle phases.
        (SessionPhase.LoggedOut, SessionPhase.MultiRun),
        (SessionPhase.LoggingOut, SessionPhase.MultiRun),
        (SessionPhase.MultiRun, SessionPhase.MultiStopping),
        (SessionPhase.MultiRun, SessionPhase.LoggedOut),
        (SessionPhase.MultiStopping, SessionPhase.LoggedOut)
    ];

    private PolSession? _pol;
    /// <summary>
    /// Volatile, so Phase read on another thread sees the latest Set without a lock. Set writes
    /// whatever it is given; only IsAllowed consults Moves.
    /// </summary>
    private volatile SessionPhase _phase;
    public SessionState(PolSession? pol = null) => _pol = pol;

    public SessionPhase Phase => _phase;
    public event Action? PhaseChanged;

    /// <summary>Fired when a multi-account run starts or stops.</summary>
    public event Action? RunChanged;

    /// <summary>
    /// Null when the state was built without a PolSession.
    /// </summary>
    public int? Pid => _pol?.Pid;

    /// <summary>The account is signed in, whether or not the game has been started.</summary>
    public bool LoggedIn => _phase is SessionPhase.LoggedIn or SessionPhase.UpdatingGame or SessionPhase.StartingGame or SessionPhase.InGame;

    /// <summary>A login or launch is in progress or the game it started is still up.</summary>
    public bool Launching => _phase is SessionPhase.LoggingIn or SessionPhase.UpdatingGame or SessionPhase.StartingGame or SessionPhase.InGame;

    /// <summary>The game has been started after a login and is still going.</summary>
    public bool GameRunning => _phase is SessionPhase.UpdatingGame or SessionPhase.StartingGame or SessionPhase.InGame;

    /// <summary>A multi-account run is going or being stopped.</summary>
    public bool InMultiRun => _phase is SessionPhase.MultiRun or SessionPhase.MultiStopping;

    /// <summary>True when the account is neither signed in, launching, nor part of a multi-account run.</summary>
    public bool IdleForReuse => !LoggedIn && !Launching && !InMultiRun;

    /// <summary>A PlayOnline session is up or on its way: logged in, or logging in.</summary>
    public bool PolInUse => LoggedIn || Launching;

    /// <summary>
    /// Why this account's Large Address Aware setting can't be changed right now, or <c>null</c> when it can.
    /// </summary>
    public string? LargeAddressAwareBlocked()
    {
        // When both apply, the log-out message wins over the multi-run one.
        if (PolInUse || _phase == SessionPhase.LoggingOut)
        {
            return "You can change this once you're logged out of PlayOnline.";
        }

        return InMultiRun
            ? """You can change this once Provenance has finished starting your accounts."""
            : null;
    }

    internal void Set(SessionPhase next)
    {
        // The phase is written before the event fires, so handlers reading Phase see the new
        // value.
        _phase = next;
        PhaseChanged?.Invoke();
    }

    /// <summary>
    /// Not raised by Set; callers raise it themselves when a run starts or stops.
    /// </summary>
    internal void NoteRunChanged() => RunChanged?.Invoke();

    internal static bool IsAllowed(SessionPhase from, SessionPhase to) => Moves.Contains((from, to));
}

/// <summary>Remembers the condition it last reported, so a change is raised only when it goes off or back on.</summary>
internal struct LastRaised
{
    /// <summary>
    /// Starts false, so a first Changed(false) reports nothing. This is a mutable struct, so a copy
    /// keeps its own _last; hold it in a field, not a local copy.
    /// </summary>
    private bool _last;

    /// <summary>True when <paramref name="now"/> is a change, and records it as the last reported one.</summary>
    public bool Changed(bool now)
    {
        if (now == _last)
        {
            return false;
        }

        _last = now;
        return true;
    }
}
