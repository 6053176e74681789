using System.Windows.Threading;
using Provenance.Common.Patcher;
using Provenance.Common.Progress;

namespace Provenance.Wpf.Services;

/// <summary>
/// The "time left" line for a patch of one account among several, driven by the patch's fraction
/// rather than by bytes. A new phase starts the estimate over.
/// </summary>
public sealed class PhaseTimeLeft
{
    /// <summary>
    /// The fraction becomes a count out of a million so TimeLeft can work in counts, e.g. 0.25 →
    /// 250_000.
    /// </summary>
    private const long Whole = 1_000_000;

    private readonly Action<string> _show;
    private PatchPhase? _phase;
    private double _held;
    private long _done;
    private readonly Common.Progress.TimeLeft _left = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public PhaseTimeLeft(Action<string> show)
    {
        _show = show;
        _timer.Tick += (_, _) => { _left.Add(Environment.TickCount64, _done, Whole); _show(_left.Text); };
    }

    /// <summary>The patch's fraction and the phase it belongs to; a new phase starts the model over beneath it.</summary>
    public void Update(double fraction, PatchPhase phase)
    {
        bool newPhase = phase != _phase;
        _phase = phase;
        _held = newPhase ? fraction : Math.Max(_held, fraction);
        // The fraction is clamped to 0–1, but the held value isn't, so the clamp below bounds it.
        long target = (long)(Math.Clamp(fraction, 0, 1) * Whole);
        // The held fraction keeps the count from falling back within a phase, never past the whole.
        _done = Math.Clamp((long)(_held * Whole), target, Math.Max(target, Whole));
        // A stopped timer means tracking starts fresh after Clear, so the estimate restarts.
        if (newPhase || !_timer.IsEnabled)
            _left.Reset();
        _left.Add(Environment.TickCount64, _done, Whole);
        if (!_timer.IsEnabled)
            _timer.Start();
        _show(_left.Text);
    }

    /// <summary>The line while nothing is being tracked.</summary>
    public void Clear()
    {
        _timer.Stop();
        _left.Clear();
        _show("");
    }
}
