namespace Provenance.Common.Progress;

/// <summary>A transfer's speed, measured over a moving time window rather than per event,
/// so bursts of deliveries don't read as spikes.</summary>
public sealed class TransferRate
{
    TimeSpan _window;
    readonly Queue<(long Ms, long Done)> _samples;
    (long Ms, long Done) _last;

    public TransferRate(TimeSpan window) { _window = window; _samples = new(); }

    /// <summary>Empties it, so the rate is measured afresh.</summary>
    public void Reset() => _samples.Clear();

    /// <summary>Adds an observation; a count that went backwards starts the measurement over.</summary>
    public void Add(long nowMs, long done)
    {
        // _last is compared only while samples exist, so nothing is cleared after a Reset.
        if (_samples.Count > 0 && done < _last.Done) _samples.Clear();
        _samples.Enqueue(_last = (nowMs, done));

        while (_samples.Count > 2 && nowMs - _samples.Peek().Ms > _window.TotalMilliseconds) _samples.Dequeue();
    }

    /// <summary>Null until two observations separated by a measurable interval exist.</summary>
    public double? BytesPerSecond
    {
        get
        {
            // Speed is measured from the oldest kept sample to the newest. For example, 10,485,760
            // bytes over 1,000 ms is 10 MB/s.
            if (_samples.Count < 2) return null;
            var oldest = _samples.Peek();
            long elapsedMs = _last.Ms - oldest.Ms;
            // Equal timestamps give no rate rather than a division by zero.
            return elapsedMs <= 0 ? null : (_last.Done - oldest.Done) / (elapsedMs / 1000.0);
        }
    }

    /// <summary>One line: percent, speed when known, and how far along the transfer is:
    /// "62%  10.5 MB/s  383 MB of 615 MB". Empty when there's no total.</summary>
    public static string BarText(long done, long total, double? bytesPerSecond)
    {
        if (total <= 0) return "";
        // Clamped and floored, so 383 of 615 shows 62%, and 100% appears only when done reaches
        // total.
        double percent = Math.Floor(100.0 * Math.Clamp(done, 0, total) / total);
        return FormattableString.Invariant(
            $"{percent:0}%{(bytesPerSecond is { } bps ? "  " + Format(bps) : "")}  {ByteText.Size(done, 2, 0)} of {ByteText.Size(total, 2, 0)}");
    }

    /// <summary>
    /// Below 1 MB/s, the speed shows as whole KB/s.
    /// </summary>
    static string Format(double bytesPerSecond) => bytesPerSecond >= 1024 * 1024
        ? FormattableString.Invariant($"{bytesPerSecond / (1024 * 1024):0.0} MB/s")
        : FormattableString.Invariant($"{bytesPerSecond / 1024:0} KB/s");
}
