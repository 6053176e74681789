using System.Windows.Threading;
using Provenance.Common.Progress;

namespace Provenance.Wpf.Services;

/// <summary>
/// A meter and a clock, one per window that downloads. The window pushes a step's running total in with
/// <see cref="Update"/> and gets the two display strings back — its bar's text and its time left.
/// <see cref="End"/> resets the rate's window and stops the ticking. <see cref="Restart"/> also forgets
/// the step and the held fraction.
/// </summary>
public sealed class DownloadMeter
{
    private readonly Action<string> _show;
    private readonly Action<string>? _showTimeLeft;
    private readonly Action<double>? _showFraction;
    /// <summary>
    /// Bytes per second are taken over the last five seconds of samples.
    /// </summary>
    private readonly TransferRate _rate = new(TimeSpan.FromSeconds(5));
    private readonly TimeLeft _left = new();
    /// <summary>
    /// Ticks each second, so the rate and time left keep moving between updates.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private long _done, _total;
    private bool _download, _amount;
    private object? _step;
    // What the bar shows, held up so that it doesn't drop back within the same step.
    private double _held;

    public DownloadMeter(Action<string> show, Action<string>? showTimeLeft = null,
        Action<double>? showFraction = null)
    {
        _show = show;
        _showTimeLeft = showTimeLeft;
        _showFraction = showFraction;
        _timer.Tick += (_, _) =>
        {
            long now = Environment.TickCount64;
            // The rate's window is real time: keep sampling while a download is running.
            if (_download)
                _rate.Add(now, _done);
            _left.Add(now, _done, _total);
            Show();
        };
    }

    public void Update(long done, long total, double fraction, bool download = true, bool amount = true, object? step = null)
    {
        long now = Environment.TickCount64;
        // A new item starts from zero, so what the last one left in the rate's window is dropped.
        bool newStep = NewStep(step);
        // A negative fraction means none was given, and done is kept as passed.
        if (fraction >= 0)
            done = Hold(fraction, newStep, done, total);
        // A change of total or of kind also restarts the model. The rate is seeded with the
        // current count, so the next sample measures from here.
        if ((total != _total || download != _download) || newStep)
        {
            _rate.Reset();
            _rate.Add(now, done);
            _left.Reset();
        }
        _done = done;
        _total = total;
        _download = download;
        _amount = amount;
        _left.Add(now, done, total);
        // Started by the first Update; only End stops it, and Clear leaves it running.
        if (!_timer.IsEnabled)
            _timer.Start();
        Show();
    }

    /// <summary>The phases that report a fraction and nothing else.</summary>
    public void Bar(double fraction, object? step = null)
    {
        bool newStep = NewStep(step);
        if (fraction >= 0)
            Hold(fraction, newStep, 0, 0);
    }

    /// <summary>Whether this sample is for a different step than the last one.</summary>
    private bool NewStep(object? step)
    {
        // Equals treats two nulls as the same step, and value-equal objects as one step too.
        bool changed = !Equals(step, _step);
        _step = step;
        return changed;
    }

    /// <summary>Nothing to report.</summary>
    public void Clear()
    {
        _rate.Reset();
        _left.Reset();
        _total = 0;
        _amount = false;
        _show("");
        _showTimeLeft?.Invoke(_left.Text);
    }

    public void End()
    {
        _timer.Stop();
        _rate.Reset();
        _left.Clear();
        _total = 0;
        _show("");
        _showTimeLeft?.Invoke("");
    }

    /// <summary>
    /// Like <see cref="Clear"/> but also forgets which step the numbers belong to and the held fraction,
    /// for a run whose steps repeat.
    /// </summary>
    public void Restart()
    {
        Clear();
        _step = null;
        _held = 0;
        _showFraction?.Invoke(0);
    }

    /// <summary>
    /// The fraction, held up while it stays within the same step, so the bar doesn't read as going backwards.
    /// Where there is a total, the count of what is done is lifted to match the held fraction, never past the total.
    /// </summary>
    private long Hold(double fraction, bool newStep, long done, long total)
    {
        // Example: a new step at 0.3 holds 0.3. A later 0.25 in the same step still shows 0.3.
        _held = newStep ? fraction : Math.Max(_held, fraction);
        _showFraction?.Invoke(_held);
        // Example: held 0.4, total 1000, done 350 gives 400; done 500 stays 500. The upper bound
        // Max(done, total) keeps Clamp's minimum from ever exceeding its maximum, which would
        // throw.
        return total > 0 ? Math.Clamp((long)(_held * total), done, Math.Max(done, total)) : done;
    }

    private void Show()
    {
        // The rate goes into the text only for downloads. Without an amount the bar text is empty.
        _show(_amount ? TransferRate.BarText(_done, _total, _download ? _rate.BytesPerSecond : null) : "");
        _showTimeLeft?.Invoke(_left.Text);
    }
}
