namespace Provenance.Common.Login;

/// <summary>
/// What the one start chain says - its voice - privately, and hands over only once the overlap has
/// been decided: held back through a start that was never used, released when it was. A notice
/// released bypasses the line it followed.
/// </summary>
internal sealed class HeldProgress(IProgress<LaunchProgress>? to)
{
	private readonly object _gate = new();
	private LaunchProgress? _line, _notice;
	private bool _released, _dropped;

	internal void Report(LaunchProgress p)
	{
		lock (_gate)
		{ if (_dropped) return; if (_released) { to?.Report(p); return; }
			// Only the latest line and the latest notice are kept; each replaces the one before.
			if (p.Kind == LaunchProgressKind.Notice) _notice = p; else _line = p; }
	}

	internal void Release(bool withLine = true)
	{ lock (_gate) { if (_released || _dropped) return; _released = true;
		// The line goes before the notice. With withLine false the held line is discarded, but the
		// notice is still sent.
		if (withLine && _line is { } held) to?.Report(held);
		if (_notice is { } n) to?.Report(n); } }

	/// <summary>
	/// A drop is final, even after a release: it stops all further forwarding.
	/// </summary>
	internal void Drop() { lock (_gate) _dropped = true; }
}
