namespace Provenance.Common.Login;

/// <summary>
/// The headed log-in's reports, held until PlayOnline has been handed off.
///
/// <para>The backend reports its steps as it makes them, before any window exists. So the
/// reports are held until the hand-off completes, then delivered in order.</para>
/// </summary>
internal sealed class AheadProgress : global::System.IProgress<LaunchProgress>
{
    private readonly object _gate = new();
    /// <summary>
    /// While non-null, no target is attached yet. Null means Attach has run.
    /// </summary>
    private global::System.Collections.Generic.List<LaunchProgress>? _held = new();
    private global::System.IProgress<LaunchProgress>? _to;

    public void Report(LaunchProgress value)
    {
        lock (_gate)
        {
            if (_held is { } held)
            {
                held.Add(value);
                return;
            }
            // After Attach(null) there is no target, and reports are dropped.
            _to?.Report(value);
        }
    }

    /// <summary>Deliver everything held, then report straight through from now on.</summary>
    internal void Attach(global::System.IProgress<LaunchProgress>? to)
    {
        lock (_gate)
        {
            // Only the first Attach takes effect, and later calls keep the first target.
            if (_held is not { } held) return;
            _held = null;
            _to = to;
            // Held reports are delivered under the lock, so a concurrent Report can't overtake
            // them.
            foreach (var p in held) to?.Report(p);
        }
    }
}
