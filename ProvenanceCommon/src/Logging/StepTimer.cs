using System.Diagnostics;
using Serilog;

namespace Provenance.Common.Logging;

/// <summary>
/// Names the phases of a piece of work and logs how long each took, so that a slow stretch can be
/// ruled in or out instead of guessed at. It is its own small stopwatch, so the lines report from
/// the moment the work began. Lines are written at debug level.
/// </summary>
public sealed class StepTimer
{
    private readonly string _what;

    private readonly Stopwatch _clock;
    /// <summary>
    /// Starts at 0, so the first lap measures from construction.
    /// </summary>
    private long _last;

    public StepTimer(string what)
    {
        _what = what;
        _clock = Stopwatch.StartNew();
    }

    /// <summary>Reports how long the steps since the timer started - or since the previous lap - took.</summary>
    public void Lap(string step)
    {
        var now = _clock.ElapsedMilliseconds;
        // Whole milliseconds, so a step shorter than one reports 0ms.
        Log.Debug("{What}: {Step} took {Ms}ms", _what, step, now - _last);
        _last = now;
    }
}
