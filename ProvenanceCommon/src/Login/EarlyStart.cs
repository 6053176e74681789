using Provenance.Common.Game;
using Provenance.Common.Hook;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// PlayOnline's own sequence for pol.exe, started ahead of the Viewer check rather than after it:
/// starting only the official client takes these two prepares, and everything else is the same start
/// chain the normal launch uses. Two things make it safe to overlap: the chain's progress is ours
/// until the overlap is used - the game's whole start-up line, and anything it said about its own
/// surviving session, are reported as they happen and would contradict - and the chain's own wait for
/// the installer, which finds this very process running and would never move on.
/// </summary>
internal sealed class EarlyStart
{
	private readonly Chain _chain;
	private readonly HeldProgress _voice;
	private readonly OurPol _pol;
	private readonly Action<ProcessStamp> _found;
	private readonly Action _ended;
	private readonly TimeSpan _grace;
	private readonly string _noStartText;
	private readonly CancellationTokenSource _cts;
	private readonly Thread _thread;
	private readonly ManualResetEventSlim _done = new();
	private readonly object _endGate = new();
	/// <summary>
	/// Moves only away from 0, under _endGate, so HandOver and End cannot both take the start.
	/// </summary>
	private int _state; // 0 running, 1 in use, 2 closed
	private bool _chainClosed;
	private bool _closed;
	private ProcessStamp? _stamp, _hook;
	private int? _pid;
	private string? _failure;

	internal EarlyStart(Chain chain, HeldProgress voice, OurPol pol, Action<ProcessStamp> found,
		Action ended, TimeSpan grace, string noStartText, CancellationToken ct)
	{
		_chain = chain; _voice = voice; _pol = pol; _found = found; _ended = ended;
		_grace = grace; _noStartText = noStartText; _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// A background thread, so a hung chain does not keep the process alive. Start may be
		// called only once.
		_thread = new(Run) { IsBackground = true, Name = "pol.exe early start" };
	}

	internal int? Pid => _pid;
	internal ProcessStamp? Hook => _hook;
	internal string? Failure => Volatile.Read(ref _failure);

	internal void Start() => _thread.Start();

	/// <summary>
	/// Everything the overlap flags stays out of the shared line for now - the game's whole start-up
	/// line, and anything it said about its own surviving session, would contradict - and the voice is
	/// whatever this start says of itself.
	/// </summary>
	private void Run()
	{
		try
		{
			var scope = new Progress.InlineProgress<LaunchProgress>(Report);
			// _hook is written on this thread and read by End only after _done is set.
			var pid = _chain(scope, _cts.Token, hook => _hook = hook);
			if (pid is { } ours) Found(ours);
			else if (!_cts.IsCancellationRequested && _failure is null) _failure = _noStartText;
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Starting pol.exe early failed");
			// ??= keeps a failure the chain reported before it threw.
			_failure ??= ErrorText.Of(ex, _noStartText);
		}
		finally { _done.Set(); }
	}

	/// <summary>
	/// A failure and a stop are kept here for the caller; everything else goes to the held voice.
	/// </summary>
	private void Report(LaunchProgress p)
	{
		// A stop counts as closed by request only when its detail matches Cancelled(true); once
		// set, it stays set.
		if (p.Kind == LaunchProgressKind.Failed) _failure = p.Detail;
		else if (p.Kind == LaunchProgressKind.Stopped) _chainClosed |= p.Detail == LaunchProgress.Cancelled(true).Detail;
		else _voice.Report(p);
	}

	private void Found(int pid)
	{
		// The files are keyed by pid, so anything left by an earlier process with the same pid is
		// cleared before the prestart note.
		HookFiles.ClearHandoverFiles(pid);
		// A process already gone by now yields no stamp and fails the start.
		if (ProcessStamp.Of(pid) is not { } stamp) { _failure = _noStartText; return; }
		_pid = pid; _stamp = stamp;
		HookFiles.NotePrestart(pid, stamp);
		_found(stamp);
		Log.Information("Started pol.exe (pid {Pid}) ahead of the PlayOnline Viewer check, waiting for the login", pid);
	}

	internal bool Wait(CancellationToken ct)
	{
		try { _done.Wait(ct); return true; }
		catch (OperationCanceledException) { return false; }
	}

	/// <summary>
	/// Hands the overlap to the setup the client gave: the prestart file is removed first, so the hook
	/// reads a go rather than a hold, and the remove and the go stand under the same lock hold as the
	/// stand-down check - a stop that landed first ends the start and no environment is written.
	/// </summary>
	internal bool HandOver(IDictionary<string, string> env)
	{
		if (_pid is not { } pid || _stamp is not { } stamp) return false;
		try
		{
			using var fence = Security.AdminLock.TryAcquire("prestart", TimeSpan.FromSeconds(5), default);
			// The hand-over is refused if the lock timed out, a stop was requested, or the pid no
			// longer belongs to the stamped process.
			if (fence is null || File.Exists(HookFiles.PathFor(pid, "stop")) || !_pol.Ours(stamp)) return false;
			lock (_endGate)
			{
				// A start that End already took is not handed over.
				if (_state != 0) return false;
				File.Delete(HookFiles.PathFor(pid, "prestart"));
				HookEnvironment.WriteGoFile(pid, env);
				// Marked in use only after the go file is written. End then returns without stopping
				// anything.
				_state = 1;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{ Log.Warning(ex, "Could not hand the early pol.exe its login"); return false; }
		// The cancellation belonged to the throw-away start only; the hand-over must not stay wired to it.
		_cts.Dispose();
		return true;
	}

	/// <summary>
	/// The exit for the overlap - which is never DELIVERED the overlap: it is used or replayed. Used,
	/// the driver cannot have gone differently without the stop landing first, and landed, HandOver
	/// already refused the go so the driver has stood down. A start that went nowhere is stopped and its
	/// driver's deadline is shortened so it leaves nothing behind. Returns true when the chain said the
	/// window closed by request - handed to the downstream chain exactly as if it had said itself.
	/// </summary>
	internal bool End()
	{
		lock (_endGate)
		{
			// A repeat call, or a call after a hand-over, returns the stored answer; after a
			// hand-over that is false.
			if (_state != 0) return _closed;
			_state = 2;
		}
		// Cancel, then wait with no timeout, so the chain thread is finished before _chainClosed,
		// _pid and _hook are read.
		_cts.Cancel();
		_done.Wait();
		var closedByRequest = _chainClosed;
		if (_pid is { } pid)
		{
			HookFiles.TryRequestStop(pid);
			HookFiles.Delete(pid, "prestart");
			if (_stamp is { } stamp)
			{
				// A process still alive at this point also counts as closed by request.
				closedByRequest |= stamp.IsRunning();
				// The grace is passed in milliseconds, for example 2.5 s becomes 2500.
				_pol.End(stamp, (int)_grace.TotalMilliseconds);
				// A driver past the grace still stands on its own stop file: spared while it stood, so
				// it reads the request once the process dies rather than being asked again.
				if (!stamp.IsRunning()) HookFiles.Delete(pid, "stop");
			}
		}
		ThirdPartyHookTracker.End(_hook);
		_ended();
		_cts.Dispose();
		_closed = closedByRequest;
		return closedByRequest;
	}

	internal delegate int? Chain(IProgress<LaunchProgress> progress, CancellationToken ct,
		Action<ProcessStamp> hookStarted);
}
