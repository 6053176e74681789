namespace Provenance.Common.Progress;

/// <summary>A download's remaining time as a sentence: "About 12 minutes left". The rate is
/// measured over a moving window; nothing is estimated until ten seconds of measurement are
/// behind it, and after that each new estimate is eased into rather than jumped to.</summary>
public sealed class TimeLeft
{
    /// <summary>What's said before there's an estimate to say.</summary>
    public const string Estimating = "Estimating remaining time...";

    /// <summary>How long a measurement runs before its estimate is shown.</summary>
    const long SettleMs = 10_000;

    /// <summary>The rate's window.</summary>
    const long WindowMs = 30_000;

    /// <summary>How long the bytes may stand still before the measurement restarts.</summary>
    const long StallMs = 10_000;

    /// <summary>At most one sample per this many milliseconds.</summary>
    const long SampleMs = 250;

    /// <summary>The time constant the shown estimate eases toward a new one with.</summary>
    const double SmoothMs = 10_000.0;

    /// <summary>
    /// The oldest entry is the start of the rate's window.
    /// </summary>
    readonly System.Collections.Generic.Queue<(long Ms, double Done)> _samples = new();

    /// <summary>
    /// NaN marks no position yet.
    /// </summary>
    double _total, _done = double.NaN;
    long _startMs, _lastMs, _sampleMs, _movedMs, _nowMs;
    /// <summary>
    /// _left is the working estimate and _shown the last published one. Reset keeps _shown, so the
    /// text keeps counting down through restarts until Clear.
    /// </summary>
    double? _left, _shown;
    long _shownMs;

    /// <summary>Set once the bytes stood still; the next byte that moves restarts the
    /// measurement.</summary>
    bool _stalled;

    /// <summary>Whether anything has been added since the last <see cref="Clear"/>.</summary>
    bool _active;

    public void Reset()
    {
        _samples.Clear();
        _done = double.NaN;
        _left = null;
    }

    public void Clear()
    {
        Reset();
        _shown = null;
        _active = false;
    }

    public void Add(long nowMs, double done, double total)
    {
        _active = true;
        _nowMs = nowMs;
        // An unusable total drops the measurement but keeps the shown text.
        if (!double.IsFinite(done) || !double.IsFinite(total) || total <= 0) { Reset(); return; }
        // Starts over on the first sample, a new total, a count that went back, a gap longer than
        // the window since the last sample, or movement after a stall.
        if (_samples.Count == 0 || total != _total || done < _done || nowMs - _sampleMs > WindowMs
            || (_stalled && done > _done))
        {
            Start(nowMs, done, total);
            return;
        }
        if (done == _done && nowMs - _movedMs >= StallMs)
        {
            // Nothing has moved for a while: restart, and restart again once a byte moves.
            Start(nowMs, done, total);
            _stalled = true;
            return;
        }
        // The stall clock runs only from real growth.
        if (done > _done) _movedMs = nowMs;
        _done = done;
        // At most four samples a second. Position still updates in between.
        if (nowMs - _sampleMs < SampleMs) return;

        _samples.Enqueue((_sampleMs = nowMs, done));
        // Keep the entries bracketing the window: drop any older that start outside it.
        while (_samples.Count > 2 && nowMs - _samples.Peek().Ms > WindowMs) _samples.Dequeue();

        var (fromMs, fromDone) = _samples.Peek();
        long elapsed = nowMs - fromMs;
        // Less than a second measured is no rate.
        if (elapsed < 1_000) return;

        // Bytes per millisecond. For example, 3,000,000 over 30,000 ms is 100, so 6,000,000 left
        // gives 60,000 ms.
        double rate = (done - fromDone) / elapsed;
        if (rate <= 0) return;
        double eta = (total - done) / rate;

        // While settling, the estimate is taken as it is; after that it eases toward the new one.
        if (_left is not { } left || nowMs - _startMs < SettleMs)
            _left = eta;
        else
        {
            // The old estimate is counted down by the elapsed time, then moved toward eta by 1 -
            // e^(-lapse/10,000). For example, 600,000 ms left, 250 ms lapse and eta 500,000 give
            // about 597,290.
            double lapse = nowMs - _lastMs, seconds = Math.Max(0, left - lapse);
            _left = seconds + (1 - Math.Exp(-lapse / SmoothMs)) * (eta - seconds);
        }
        _lastMs = nowMs;
        // Published only once settled and finite.
        if (nowMs - _startMs >= SettleMs && double.IsFinite(_left.Value)) { _shown = _left; _shownMs = nowMs; }
    }

    /// <summary>What's said right now: <see cref="Estimating"/> until there's an estimate,
    /// empty when nothing was added, otherwise the shown estimate counted down since.</summary>
    public string Text
    {
        get
        {
            if (_shown is not { } answered) return _active ? Estimating : "";

            // Counts down from the last Add's time, not the clock, so the text only changes as Add
            // is called.
            return Describe(Math.Max(0, answered - (_nowMs - _shownMs)));
        }
    }

    void Start(long nowMs, double done, double total)
    {
        Reset();
        _stalled = false;
        _total = total;
        // All clocks restart together, so settling and stall detection are measured from here.
        _startMs = _lastMs = _sampleMs = _movedMs = nowMs;
        _samples.Enqueue((nowMs, _done = done));
    }

    /// <summary>The sentence for <paramref name="ms"/> milliseconds left: minutes under an
    /// hour, hours and five-minute steps under three hours, whole hours above.</summary>
    internal static string Describe(double ms)
    {
        // For example, 97 minutes reads "About 1 hour and 35 minutes left". At 178 minutes, 58
        // rounds to 60, giving "About 3 hours left".
        double minutes = ms / 60_000;
        if (minutes < 1) return "Less than a minute left";
        int wholeMinutes = (int)Math.Round(minutes, MidpointRounding.AwayFromZero);
        if (wholeMinutes < 60) return $"About {wholeMinutes} minute{(wholeMinutes == 1 ? "" : "s")} left";
        if (wholeMinutes < 180)
        {
            int hours = wholeMinutes / 60;
            int toFive = (int)Math.Round(wholeMinutes % 60 / 5.0, MidpointRounding.AwayFromZero) * 5;
            if (toFive == 60) { hours++; toFive = 0; }
            string word = hours == 1 ? "1 hour" : $"{hours} hours";
            return toFive == 0 ? $"About {word} left" : $"About {word} and {toFive} minutes left";
        }

        // From 180 minutes up: 210 minutes is 3.5, which rounds to "About 4 hours left".
        return $"About {(int)Math.Round(minutes / 60, MidpointRounding.AwayFromZero)} hours left";
    }
}
