using Provenance.Common.Game;
using Provenance.Common.IO;
using Provenance.Common.Security;
using System.IO;

namespace Provenance.Common.Patcher;

/// <summary>
/// Makes the writers of the game files take turns, across copies of Provenance.
/// </summary>
public static class GameFilesLock
{
	public enum Job
	{
		Install,
		ViewerUpdate,
		GameUpdate,
		Repair,
		LargeAddressAware,
	}

	/// <summary>
	/// Runs work while holding the lock, waiting for a previous holder to finish first.
	/// </summary>
	public static T Locked<T>(Job job, CancellationToken ct, IProgress<PatchProgress>? progress, Func<T> work)
	{
		// The lock is released when work returns or throws.
		using var _ = Lock(job, ct, progress);
		return work();
	}

	/// <summary>
	/// Human wording for who holds the lock, for the line shown to whoever has to wait. It follows "Waiting for another copy of Provenance to finish ".
	/// </summary>
	public static string Doing(Job? holder) => holder switch
	{
		Job.Install => "installing FINAL FANTASY XI",
		Job.ViewerUpdate => "updating PlayOnline",
		Job.GameUpdate => "updating FINAL FANTASY XI",
		Job.Repair => "repairing the game files",
		Job.LargeAddressAware => "changing the Large Address Aware setting",
		_ => "using the game files",
	};

	/// <summary>The one line shown while waiting for the lock.</summary>
	internal static string WaitingText(Job? holder) => $"Waiting for another copy of Provenance to finish {Doing(holder)}...";

	/// <summary>
	/// Waits for the lock, reporting the waiting line on the first try and every tenth after. Throws on cancellation rather than reporting it.
	/// </summary>
	public static IDisposable Lock(Job job, CancellationToken ct, IProgress<PatchProgress>? progress)
	{
		var waits = 0;
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			// Each try waits up to 500 ms, so the waiting line goes out on tries 1, 11, 21 and so
			// on, about every five seconds.
			if (TryLock(job, TimeSpan.FromMilliseconds(500), ct) is { } held) return held;
			if (waits++ % 10 == 0) progress?.Report(new(PatchPhase.Check, WaitingText(Holder()), -1));
		}
	}

	/// <summary>
	/// A short probe for whether nothing holds the lock at this moment; the lock is released again straight away.
	/// </summary>
	public static bool LockFree()
	{
		// The answer can be stale as soon as it returns. It uses the same "update" lock as
		// TryLock.
		using var gate = AdminLock.TryAcquire("update", TimeSpan.FromMilliseconds(150));
		return gate is not null;
	}

	/// <summary>
	/// Takes the lock within the timeout and notes what it is held for, or returns null.
	/// </summary>
	internal static IDisposable? TryLock(Job job, TimeSpan timeout, CancellationToken ct = default)
	{
		if (AdminLock.TryAcquire("update", timeout, ct) is not { } gate) return null;
		return new Holding(gate, job);
	}

	// The note of what the lock is held for, beside the lock file.
	static string RecordPath() => Path.ChangeExtension(AdminLock.PathFor("update"), ".job");

	/// <summary>
	/// What's holding the lock right now, for the line shown while someone waits behind it. Null when nothing holds it, or the note can't be read.
	/// </summary>
	public static Job? Holder()
	{
		try
		{
			// Parsed strictly: anything that isn't what Holding writes reads as nothing.
			var fields = SharedFile.ReadAllText(RecordPath()).Split(' ');
			// This expects exactly "pid ticks job", as Holding writes it. Enum.TryParse also
			// accepts numeric text such as "7", which IsDefined then rejects unless it names a
			// Job.
			if (fields.Length != 3 || !int.TryParse(fields[0], out var pid) || !long.TryParse(fields[1], out var stamp)
				|| !Enum.TryParse<Job>(fields[2], out var job) || !Enum.IsDefined(job)) return null;
			// A pid alone can be reused, so the start time is checked with it.
			return new ProcessStamp(pid, stamp).IsRunning() ? job : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>
	/// Notes what the lock is held for, for whoever has to wait behind it, and clears that note when the lock goes.
	/// </summary>
	private sealed class Holding : IDisposable
	{
		private readonly IDisposable _gate;
		private readonly string? _record;
		private int _disposed;

		public Holding(IDisposable gate, Job job)
		{
			_gate = gate;
			try
			{
				_record = RecordPath();
				// If the start time can't be read, no note is written, but the lock is still held.
				// A missing note only leaves waiters with the generic wording.
				var me = ProcessStamp.Of(Environment.ProcessId) ?? throw new InvalidOperationException("Provenance can't read its own start time");
				File.WriteAllText(_record, $"{me.Pid} {me.StartUtcTicks} {job}");
			}
			catch (Exception ex) { Serilog.Log.Debug(ex, "Could not note what the update lock is held for"); }
		}

		public void Dispose()
		{
			// A second Dispose does nothing, so the gate is never released twice.
			if (Interlocked.Exchange(ref _disposed, 1) is not 0) return;
			// The note is removed before the gate is released, so this can't delete a note that
			// the next holder has just written.
			try { if (_record is not null) File.Delete(_record); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Serilog.Log.Debug(ex, "Could not remove the update lock's note"); }
			_gate.Dispose();
		}
	}
}
