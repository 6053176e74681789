using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// The one place that runs the checks for Windower's updates, and remembers what it
/// ran. One check runs at a time, and its answer is held for the install and branch
/// it was taken for: a good answer for five minutes, a failed one for half a minute.
/// </summary>
internal sealed class WindowerChecks
{
	/// <summary>
	/// One instance for the whole process, so every caller sees the same running check and the same
	/// held answer.
	/// </summary>
	internal static WindowerChecks Shared { get; } = new();

	public WindowerChecks() { }

	private readonly object _gate = new();
	private readonly CancellationTokenSource _ending = new();
	private Task? _running;
	private Task? _starting;
	/// <summary>
	/// Only one answer is held at a time. A check for another install or branch replaces it.
	/// </summary>
	private Held? _held;

	/// <summary>
	/// Start checking an install found from the configured path. An install that could
	/// not be found, that is linked elsewhere, or whose settings cannot be read is left
	/// alone.
	/// </summary>
	internal void StartFor(string configured)
	{
		try
		{
			var discovered = WindowerInstall.Detect(configured);
			if (discovered is null) return;

			// Full path with no trailing separator, so two spellings of the same folder look up
			// the same held answer.
			var dir = Key(discovered);
			if (FolderPins.Linked(dir)) return;

			var file = WindowerSettingsFile.Load(dir);
			if (file.LoadError != null) return;

			var updater = NewUpdater(dir, file.Branch);
			// The answer is keyed on the updater's branch, so a reader has to ask with that same
			// branch to find it.
			Start(dir, updater.Branch, () => updater, WindowerLauncher.UpdateLimit);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Windower's update check couldn't be started");
		}
	}

	/// <summary>
	/// Start the check for an install, once, with the updater to make it with. Nothing
	/// is started while a check is still running or while a held answer is still fresh.
	/// </summary>
	internal void Start(
		string dir, string? branch, Func<WindowerUpdater> updater, TimeSpan limit)
	{
		lock (_gate)
		{
			// One check a time; a second run alongside it would race the first.
			if (_running is { IsCompleted: false }) return;
			// An answer that is still fresh is not asked for again. Taken while the
			// slot is held, so that a run that finished between the two reads is found here.
			if (Fresh(dir, branch) is not null) return;

			// The slot is set inside the lock, so a second Start made at the same moment sees this
			// run and returns.
			_running = Task.Run(() => RunAsync(dir, branch, updater, limit));
		}
	}

	/// <summary>
	/// Announce a check that is about to begin. A reader that arrives before the check
	/// has started waits a short while for it; the returned action marks the begin.
	/// </summary>
	internal Action Starting()
	{
		// Continuations run asynchronously, so marking the begin does not run a waiting reader on
		// the thread that marks it.
		var begun = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// Only the latest announcement is kept. It replaces any earlier one that was never marked.
		lock (_gate) _starting = begun.Task;
		return () => begun.TrySetResult();
	}

	private async Task RunAsync(
		string dir, string? branch, Func<WindowerUpdater> updater, TimeSpan limit)
	{
		try
		{
			// Linked to this instance's own token, so that Stop ends the check, and
			// bounded by the limit it was started with.
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(_ending.Token);
			cts.CancelAfter(limit);
			var checked_ = await updater().CheckAsync(cts.Token);
			// With no answer, whatever was held before stays held.
			if (checked_ is null) return;

			lock (_gate) _held = new Held(Key(dir), branch, checked_, Clock());
		}
		catch (OperationCanceledException)
		{
			// Cancelled or out of time: there is no answer to hold.
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Windower's update check failed");
		}
	}

	/// <summary>
	/// The answer of the latest check for this install, or null if there is none. A
	/// check announced but not yet begun is waited for up to five seconds, one in flight
	/// is waited for, and only then is the answer read. Every wait honours the
	/// cancellation it is handed.
	/// </summary>
	internal WindowerChecked? Take(string dir, string? branch, CancellationToken ct)
	{
		Task? starting;
		lock (_gate) starting = _starting;
		// Just long enough for a begin that has just happened to reach the slot; a
		// begin that never comes is not waited out past this.
		if (starting is { IsCompleted: false }) starting.Wait(TimeSpan.FromSeconds(5), ct);

		Task? running;
		lock (_gate) running = _running;
		// There is no timeout here; the wait lasts only as long as the check's own limit allows.
		if (running is { IsCompleted: false }) running.Wait(ct);

		lock (_gate) return Fresh(dir, branch);
	}

	/// <summary>
	/// Take a verdict that was reached outside a check run here and hold it the same
	/// way, for this install and the branch it was asked on.
	/// </summary>
	internal void Record(string dir, string? branch, WindowerChecked answer)
	{
		// A failure is not held from here.
		if (answer is null || answer.Failed != null) return;

		lock (_gate) _held = new Held(Key(dir), branch, answer, Clock());
	}

	private WindowerChecked? Fresh(string dir, string? branch)
	{
		var held = _held;
		// The branch must match exactly, and null matches only null. The folder is compared
		// ignoring case.
		if (held is null || held.Branch != branch ||
			!held.Dir.Equals(Key(dir), StringComparison.OrdinalIgnoreCase)) return null;

		var age = Clock() - held.At;
		var limit = (held.Answer.Failed is null ? GoodFor : FailedFor).TotalMilliseconds;
		// An age equal to the limit is already stale. For example, a good answer held at 1,000 and
		// read at 301,000 is 300,000 ms old, which is not below 300,000, so it is dropped.
		return age >= limit ? null : held.Answer;
	}

	/// <summary>
	/// End any running check and wait up to the given time for it to finish.
	/// </summary>
	internal void Stop(TimeSpan wait)
	{
		// This source is never reset, so any check started on this instance afterwards begins with
		// its token already cancelled.
		_ending.Cancel();
		Task? running;
		lock (_gate) running = _running;
		// RunAsync catches every exception, so this only waits. A timeout returns false and leaves
		// the check running.
		running?.Wait(wait);
	}

	/// <summary>A failed check is held this long, so it can be retried soon after.</summary>
	internal TimeSpan FailedFor { get; init; } = TimeSpan.FromSeconds(30);

	/// <summary>A successful check is held this long.</summary>
	internal TimeSpan GoodFor { get; init; } = TimeSpan.FromMinutes(5);

	/// <summary>Milliseconds of session age, so the answer's lifetime does not shift when the wall clock does.</summary>
	internal Func<long> Clock { get; init; } = () => Environment.TickCount64;

	/// <summary>An updater for an install, kept behind a seam so a check can be stood up without talking to one.</summary>
	internal Func<string, string?, WindowerUpdater> NewUpdater { get; init; } =
		static (dir, branch) => new WindowerUpdater(dir, branch);

	private static string Key(string dir) =>
		Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));

	private sealed record Held(
		string Dir,
		string? Branch,
		WindowerChecked Answer,
		long At);
}
