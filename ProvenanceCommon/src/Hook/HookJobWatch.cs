namespace Provenance.Common.Hook;

/// <summary>One question the product is waiting on <c>pol_hook.bin</c> with: its token, when it was asked, and how long it may take.</summary>
/// <remarks>
/// Not thread-safe; one caller at a time.
/// </remarks>
public sealed class HookJobWatch
{
    public string? Token { get; private set; }
    public bool Running => Token != null;
    private DateTime _since;
    private TimeSpan _limit;

    /// <summary>Asks <c>pol_hook.bin</c> for something and starts the clock, under a fresh token.</summary>
    public string Begin(TimeSpan limit, DateTime now) => Begin(HookFiles.NewToken(), limit, now);

    /// <summary>Asks <c>pol_hook.bin</c> for something and starts the clock, answering to <paramref name="token"/>.</summary>
    public string Begin(string token, TimeSpan limit, DateTime now)
    {
        Token = token;
        _limit = limit;
        _since = now;
        return token;
    }
    
    /// <summary>Stops answering to the token asked for by <see cref="Begin(string, TimeSpan, DateTime)"/>, keeping the clock for <see cref="Restart"/>.</summary>
    public void Forget() => Token = null;
    
    /// <summary>Starts the clock again without asking again.</summary>
    public void Restart(DateTime now) => _since = now;
    
    /// <summary>Restarts the clock while the hook is busy with a turn that is not this one, so the wait is not charged for it.</summary>
    public void WaitingTurn(string? hookToken, bool hookBusy, DateTime now)
    {
        if (Running && hookToken != Token && hookBusy)
            _since = now;
    }

    public TimeSpan Elapsed(DateTime now) => now - _since;

    /// <summary>Past the limit.</summary>
    public bool Overdue(DateTime now) => Elapsed(now) > _limit;
    
    /// <summary>At the limit or past it.</summary>
    public bool Reached(DateTime now) => Elapsed(now) >= _limit;

    /// <summary>What this wait should be told about a state read now, or <c>null</c> while there is still something to wait for. <paramref name="ok"/> is the accepted state.</summary>
    /// <remarks>
    /// A failed state is reported as it is, whatever the clock says; past the limit the answer is <c>"timeout"</c>. Once answered, the token is forgotten.
    /// </remarks>
    public string? Settle(string? state, string ok, DateTime now)
    {
        if (Token == null)
            return null;
        string? result = state == ok || HookJob.IsFailed(state) ? state
            : Overdue(now) ? "timeout"
            : null;
        if (result != null)
            Token = null;
        return result;
    }
}
