using Provenance.Common.Game;
using Provenance.Common.Login;
using Provenance.Common.Patcher;
using Provenance.Common.Progress;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>The little bits of the wiring the lean window needs, handed in once.</summary>
internal sealed record LeanStartLinks(
	Func<bool> GameInstalled,
	Action<SessionPhase> SetPhase,
	Action<LaunchProgress> Report,
	Action<string, string> NewProgress, Action EndCancellable,
	Func<string?, Action<string>, Task> BackUpGameSettings,
	Action<string> StartSocial,
	Action<PolSocialSnapshot> ApplySnapshot,
	Func<GameCheck, Task> Play,
	Action ShowFull,
	Action<string> Exit,
	Action GameUp);

/// <summary>How the lean start ended: the failure code and text, and whether it was already handled here.</summary>
internal sealed record LeanEnd(int Code, string? Failure, bool Handled);

/// <summary>The lean login path: the small window stays up while the login and the game check run, and the full window is only put up when something needs it.</summary>
internal sealed partial class LeanStartViewModel
{
	private const string CantStart = "Can't start FINAL FANTASY XI";
	private const string NoticeTitle = "PlayOnline Notification";
	internal const string AutoLoginTip = "Tip: Hold shift whilst starting the app to disable automatic log in!";
	private readonly IDialogs dialogs;
	private readonly IWindowManager windows;
	private readonly ISettingsService settings;
	private readonly PolSession pol;
	private readonly UiThread ui;
	private readonly AccountsViewModel accounts;
	private readonly GameLaunch launch;
	private readonly MainViewModel main;
	private readonly LeanStartLinks links;

	private bool _lean;
	private bool _shown;
	private bool _madeHandle;
	private GameCheck? _check;
	private PolSocialSnapshot? _held;
	private Func<Task>? _next;

	public LeanStartViewModel(IDialogs dialogs, IWindowManager windows, ISettingsService settings, PolSession pol, UiThread ui, AccountsViewModel accounts, GameLaunch launch, MainViewModel main, LeanStartLinks links)
	{
		this.dialogs = dialogs;
		this.windows = windows;
		this.settings = settings;
		this.pol = pol;
		this.ui = ui;
		this.accounts = accounts;
		this.launch = launch;
		this.main = main;
		this.links = links;
	}

	/// <summary>The lean start is on and could happen (see <c>Ready</c>).</summary>
	internal bool Wanted
		=> accounts.StartGameImmediately && Ready;

	/// <summary>The lean start could happen: the game is installed and the account's login details are saved.</summary>
	internal bool Ready
		=> links.GameInstalled() && accounts.HasSavedCredentials;

	/// <summary>The lean start is in progress.</summary>
	internal bool Running
		=> _lean;

	internal bool AtOpen { get; set; }

	/// <summary>The lean window opened at start-up, so the auto login tip is shown.</summary>
	internal bool TipShown { get; set; }

	/// <summary>Opens the lean window when the lean start is wanted; <paramref name="force"/> opens it whenever it could happen, whatever the preference says.</summary>
	internal bool Open(bool force = false)
	{
		// Clears what an earlier lean start left, so its check, held snapshot or follow-up can't
		// leak into this one.
		_madeHandle = false;
		_check = null;
		_held = null;
		_next = null;
		// Both flags start from the same value: the lean start runs only while the lean window is
		// up, and force skips only the preference, never Ready.
		_lean = _shown = force ? Ready : Wanted;
		TipShown = _shown && AtOpen;
		if (!_shown)
			return false;
		var current = main.Notice.Current;
		// A notice that doesn't stay is dropped rather than shown over the lean window.
		if (current is {Stays: false}) main.Notice.Take();
		windows.ShowLeanStart(main);
		return true;
	}

	/// <summary>Closes the lean window and puts the full one up.</summary>
	internal void ShowFull()
	{
		// Makes repeat calls harmless, since several paths can end the lean start.
		if (!_shown)
			return;
		_shown = false;
		windows.CloseLeanStart();
		links.ShowFull();
	}

	/// <summary>The lean start is over. <c>showFull</c>: the full window takes over; off: the lean window just closes.</summary>
	internal void Finish(bool showFull = true)
	{
		_lean = false;
		if (showFull)
		{
			ShowFull();
			return;
		}
		if (_shown)
		{
			_shown = false;
			windows.CloseLeanStart();
		}
	}

	/// <summary>Keeps the social snapshot for the lean start instead of applying it.</summary>
	internal bool Hold(PolSocialSnapshot snap)
	{
		if (!_lean)
			return false;
		_held = snap;
		// The identity is learnt even when the snapshot is held, not applied.
		accounts.LearnIdentity(snap);
		return true;
	}

	/// <summary>The login asked for a handle, which needs the full window.</summary>
	internal void HandleAsked()
	{
		if (!_lean)
			return;
		_madeHandle = true;
		ShowFull();
	}

	/// <summary>The game check run before PlayOnline starts; false hands the login over to the full window.</summary>
	internal Func<bool>? BeforePol(string profileId, CancellationToken ct)
	{
		if (!_lean)
			return null;
		return () =>
		{
			var progress = new InlineProgress<PatchProgress>(p =>
				ui.Post(() => links.Report(new LaunchProgress("Checking", p.Text, -1, null, LaunchProgressKind.Progress))));
			var check = launch.CheckGame(progress, ct);
			// No check result lets the login carry on as if up to date.
			if (check == null)
				return true;
			_check = check;
			if (check.UpToDate)
				return true;
			Log.Information("The game needs an update or couldn't be checked, so the login carries on in the full window");
			// The check runs off the UI thread, so the window switch and the follow-up are set on
			// it; false stops the lean login here.
			ui.Run(() =>
			{
				Finish(true);
				links.StartSocial(profileId);
				_next = PlayAsync;
			});
			return false;
		};
	}

	private GameCheck? TakeCheck()
	{
		var check = _check;
		_check = null;
		return check;
	}

	private Task PlayAsync()
	{
		var notice = main.Social.AccountNotice;
		if (notice == null)
			return links.Play(TakeCheck()!);
		dialogs.Info(NoticeTitle, notice);
		return Task.CompletedTask;
	}

	/// <summary>Runs what the lean start left for the full window.</summary>
	internal async Task FollowUpAsync()
	{
		var next = _next;
		_next = null;
		if (next != null)
			await next();
		// Cleared even when nothing ran, so a stale check is never used for a later play.
		_check = null;
	}

	internal async Task<LeanEnd> AfterLogInAsync(string profileId, CancellationToken ct)
	{
		if (ct.IsCancellationRequested)
			return new LeanEnd(-8, null, false);
		var snap = _held ?? (pol.Pid is int pid ? SocialSnapshotFiles.TryRead(pid) : null);
		// Order matters: missing snapshot, account notice, play gate, then a handle need; each
		// leaves work for the full window instead of starting the game.
		_next = Fallback(snap);
		if (_next == null)
		{
			var off = await launch.PlaySwitchAsync(ct, true);
			if (off is {PlayOn: false})
				_next = Told(() => dialogs.Error(CantStart, PlaySwitch.Text(off), false));
		}
		if (_next == null)
		{
			var end = await StartGameAsync(profileId);
			if (end != null)
				return end;
			// Reached only when Play couldn't be signalled; the cancellable part has already
			// ended, so going full no longer listens to the login token.
			ct = CancellationToken.None;
		}
		links.Report(new LaunchProgress("Logged in", "Loading your friends and profile...", -1, null, LaunchProgressKind.Progress));
		var full = await launch.GoFullAsync(ct);
		if (full.Code != 0)
		{
			// A failed switch drops any follow-up the lean start left.
			_next = null;
			return new LeanEnd(full.Code, full.Text, false);
		}
		// Cleared before StartSocial so Hold refuses from now on and later snapshots are applied
		// instead of kept.
		_lean = false;
		links.StartSocial(profileId);
		if (full.Snapshot is { } snapshot)
			links.ApplySnapshot(snapshot);
		return new LeanEnd(0, null, false);
	}

	private Func<Task>? Fallback(PolSocialSnapshot? snap)
	{
		if (snap == null)
			return Told(() => dialogs.Error(CantStart, AccountRules.PlayGateFailure(null).Text, false));
		var notice = PolAccountNotices.For(snap.Notice, settings.RegionOrDefault, snap.NoticeDays);
		if (notice != null)
			return Told(() => dialogs.Info(NoticeTitle, notice.Text + " (" + notice.Code + ")"));
		var gate = AccountRules.PlayGateFailure(snap);
		if (gate != null)
			return Told(() => dialogs.Error(CantStart, gate.Text, false));
		// A game content id with a negative handle, or a handle made during this login, means the
		// full window plays through PlayAsync.
		if (_madeHandle || snap.ContentIds.Any(c => c.Type == ContentIdType.Ffxi && c.Handle < 0))
			return PlayAsync;
		return null;
	}

	private static Func<Task> Told(Action tell)
		=> () =>
		{
			tell();
			return Task.CompletedTask;
		};

	private async Task<LeanEnd?> StartGameAsync(string profileId)
	{
		links.EndCancellable();
		// Not cancellable: the login's cancel ended on the line above.
		var windower = await launch.FinishWindowerUpdateAsync(text => links.NewProgress("Starting FINAL FANTASY XI", text), default);
		if (windower != null)
			links.Report(LaunchProgress.Notice(windower));
		launch.WriteOptions(profileId);
		links.NewProgress("Starting FINAL FANTASY XI", "Starting FINAL FANTASY XI...");
		await links.BackUpGameSettings(null, text => links.Report(new LaunchProgress("Starting game", text, -1, null, LaunchProgressKind.Progress)));
		links.Report(new LaunchProgress("Starting game", "Starting FINAL FANTASY XI...", 0.5, null, LaunchProgressKind.Progress));
		var signal = launch.SignalPlay();
		if (!signal.Sent)
		{
			Log.Error(signal.Error, "Could not signal Play");
			var why = signal.KeyProblem ?? "Provenance couldn't tell PlayOnline to start the game. Try again.";
			_next = Told(() => dialogs.Error(CantStart, why, true));
			return null;
		}
		links.SetPhase(SessionPhase.StartingGame);
		links.SetPhase(SessionPhase.InGame);
		var answer = await launch.WaitForPlayAnswerAsync();
		// An answer means the game didn't start; the error is shown here, so the end counts as
		// handled.
		if (answer != null)
		{
			links.SetPhase(SessionPhase.LoggedOut);
			pol.Prestarter.Prestart(false);
			Finish(true);
			links.GameUp();
			dialogs.Error(CantStart, answer, false);
			return new LeanEnd(0, null, true);
		}
		try
		{
			// Failing to raise the game window is only logged; the launch goes on.
			if (pol.Pid is int pid)
				await GameWindow.BringForwardWhenUpAsync(pid);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Could not bring the game window to the front");
		}
		pol.PutMovieBack();
		_shown = false;
		windows.CloseLeanStart();
		links.EndCancellable();
		links.GameUp();
		var exitCode = await pol.WaitForExitAsync();
		pol.GameExited();
		var ended = HookExitText.GameEndedText(exitCode);
		// No text means a normal game exit, so the whole app exits.
		if (ended == null)
		{
			links.Exit("the game ended, and this copy only ever showed the small login window");
			return new LeanEnd(0, null, true);
		}
		Log.Error("FINAL FANTASY XI didn't start (pol.exe exit code {Code})", exitCode);
		links.SetPhase(SessionPhase.LoggedOut);
		_lean = false;
		// The lean window is already closed and _shown is false, so ShowFull() would return at
		// once; the full window is put up through the link directly.
		links.ShowFull();
		pol.Prestarter.Prestart(false);
		dialogs.Error(CantStart, ended, true);
		return new LeanEnd(0, null, true);
	}
}
