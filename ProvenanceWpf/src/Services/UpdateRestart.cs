namespace Provenance.Wpf.Services;

// Restarting to install an update: asks first, then prepares the update and exits once that succeeded.
public sealed class UpdateRestart
{
	public const string Title = "Restart Provenance";
	public const string Question = "Are you sure you want to restart Provenance to update now? This will close any instances of Provenance or FINAL FANTASY XI currently open!";

	private IDialogs dialogs;

	// What has to succeed before exiting, and how to exit.
	private Func<Task<bool>> prepare;
	private Action exit;

	// Why restarting isn't possible right now, shown instead of the question; null when it is.
	private Func<string?>? blocked;

	public UpdateRestart(IDialogs dialogs, Func<Task<bool>> prepare, Action exit, Func<string?>? blocked = null)
	{
		this.dialogs = dialogs;
		this.prepare = prepare;
		this.exit = exit;
		this.blocked = blocked;
	}

	private bool _busy;

	// True from the question until it is declined or preparing fails.
	public bool Busy
	{
		get => _busy;
		private set
		{
			if (_busy == value) return;
			_busy = value;
			BusyChanged?.Invoke();
		}
	}

	public string? BlockedReason => blocked?.Invoke();

	public event Action? BusyChanged;

	public async Task AskAsync()
	{
		// A second request while asking or preparing is ignored.
		if (Busy) return;
		if (BlockedReason is { } reason)
		{
			dialogs.Info(Title, reason);
			return;
		}

		Busy = true;
		var going = false;
		try
		{
			if (!dialogs.Confirm(Title, Question, "YES", ConfirmStyle.Destructive, "NO")) return;
			going = await prepare();
			if (going) exit();
		}
		finally
		{
			// After a successful prepare Busy stays true while exiting. A decline, a false result
			// or an exception from prepare resets it, and the exception still propagates.
			if (!going) Busy = false;
		}
	}

	// Leaves the chip ready to try again.
	public void Cancelled() => Busy = false;
}
