using System.Diagnostics;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Provenance.Common;
using Provenance.Common.Credentials;
using Provenance.Common.Game;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Patcher;
using Provenance.Common.Progress;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.ViewModels.Main;

// The Start all accounts button of the main window. The run itself lives in
// MultiAccountRunner: enabled accounts in the order Settings has them, and an account
// already in the game is left there.
// This class supplies the per-account login and play the runner asks for and the
// run's lifecycle in the window.
public partial class MultiRunViewModel : ObservableObject, Provenance.Common.Login.IMultiRunHost
{
	// What the window says when every enabled account is already playing.
	public const string AllInGameText = "Every account enabled for Multi-account login is already in the game. Nothing was started.";

	// How long one account's journey may make no progress at all before Provenance
	// steps away and moves on. The account's guard token is cancelled after it, which
	// turns the step away into a failed account.
	private static readonly TimeSpan NoProgressLimit = TimeSpan.FromMinutes(10);

	private readonly IDialogs _dialogs;
	private readonly ISettingsService _settings;
	private readonly ICredentialService _credentials;
	private readonly Provenance.Common.Login.PolSession _pol;
	private readonly UiThread _ui;
	private readonly AccountsViewModel _accounts;
	private readonly SessionState _session;
	private readonly Provenance.Common.Login.GameLaunch _launch;
	private readonly MultiRunLinks _links;
	// The last Running and Stopping values broadcast, so a phase change that changes
	// neither broadcasts nothing.
	private LastRaised _runningShown;
	private LastRaised _stoppingShown;

	// The run's progress line.
	[ObservableProperty] private string _status = "";
	private CancellationTokenSource? _cts;
	private bool _exitAfterStop;
	// The platform this run is using, captured from _pol.Platform when the run starts.
	private ThirdPartyHook _runPlatform = ThirdPartyHook.None;
	// The run's game settings are backed up once per run.
	private bool _runBackedUp;
	// Set when the main menu started the run, so its result is told in the window
	// already on screen.
	private bool _atOpen;
	// The accounts and their chosen hook profiles, fixed at the run's start.
	private IReadOnlyList<MultiRunAccount> _runAccounts = [];
	private Dictionary<string, string> _runHookProfiles = [];
	// Games that ended badly while the run was still going, told with the run's failures.
	private readonly List<string> _lateGameFailures = [];

	// Asks the window to show itself, and to close itself with a reason.
	public event Action? RequestShow;
	public event Action<string>? RequestExit;

	// Testable seams: whether an update is busy, and the game-window wait.
	internal Func<bool> UpdateBusy { get; set; } = () => false;
	internal Func<int, TimeSpan, CancellationToken, Task<bool>> GameUp { get; set; } = Provenance.Common.Game.GameWindow.WaitUntilUpAsync;

	internal MultiRunViewModel(
		IDialogs dialogs,
		ISettingsService settings,
		ICredentialService credentials,
		Provenance.Common.Login.PolSession pol,
		UiThread ui,
		AccountsViewModel accounts,
		SessionState session,
		GameLaunch launch,
		MultiRunLinks links)
	{
		_dialogs = dialogs;
		_settings = settings;
		_credentials = credentials;
		_pol = pol;
		_ui = ui;
		_accounts = accounts;
		_session = session;
		_launch = launch;
		_links = links;
		session.PhaseChanged += OnPhaseChanged;
	}

	private List<MultiAccountEntry> MultiEntries() =>
		MultiAccountRules.RunEntries(_settings.Current.MultiAccounts, _accounts.Profiles.Select(p => p.Id));

	public int AccountCount => MultiEntries().Count;
	/// <summary>
	/// Running keeps the button shown during a run, so it can be stopped even if the count or
	/// platform changes.
	/// </summary>
	public bool HasAccounts => Running || (AccountCount > 0 && MultiPlatformChosen());

	public string StartAllText => Stopping ? "STOPPING..."
		: (Running ? "STOP ALL ACCOUNTS" : $"START ALL ACCOUNTS ({AccountCount})");

	// A run is held in SessionState's phase.
	public bool Running => _session.InMultiRun;
	public bool Stopping => _session.Phase == SessionPhase.MultiStopping;

	// Broadcasts only what a phase change actually changed.
	private void OnPhaseChanged()
	{
		// Both Changed calls run before the test so both remembered values are updated; folding
		// them into one || would skip the second update whenever the first changed.
		var runningChanged = _runningShown.Changed(Running);
		var stoppingChanged = _stoppingShown.Changed(Stopping);
		if (!runningChanged && !stoppingChanged) return;
		if (runningChanged) OnPropertyChanged(nameof(Running));
		if (stoppingChanged) OnPropertyChanged(nameof(Stopping));
		OnPropertyChanged(nameof(StartAllText));
		OnPropertyChanged(nameof(HasAccounts));
		StartAllAccountsCommand.NotifyCanExecuteChanged();
	}

	// The run's social snapshot.
	internal PolSocialSnapshot? RunSnapshot { get; set; }

	// Recomputed for every display of the screen, because nothing else tells the screen
	// that the underlying state changed - the enabled flags, the platform and the
	// accounts feed the visible counts here.
	internal void Refresh()
	{
		OnPropertyChanged(nameof(AccountCount));
		OnPropertyChanged(nameof(HasAccounts));
		OnPropertyChanged(nameof(StartAllText));
	}

	// Whether the chosen platform is one a worker login can use: Windower or Ashita.
	private bool MultiPlatformChosen()
	{
		var hook = _pol.Platform;
		return hook == ThirdPartyHook.Windower || hook == ThirdPartyHook.Ashita;
	}

	// A running run can be stopped unless it is already stopping; a new one needs no
	// other launch, login or game going.
	private bool CanStartOrStop() => Running
		? !Stopping
		: !_session.Launching && !_session.LoggedIn && _pol.Pid is null;

	// The main menu's start: its result is told in the window already on screen.
	internal void StartAtOpen()
	{
		_atOpen = true;
		StartAllAccountsCommand.Execute(null);
	}

	/// <summary>
	/// AllowConcurrentExecutions keeps the command executable while the run is awaited, so a second
	/// press reaches the Stop branch below instead of being disabled by the running command.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanStartOrStop), AllowConcurrentExecutions = true)]
	private async Task StartAllAccountsAsync()
	{
		// The flag is read and reset before any return, so it never rides along with
		// a later press.
		var atOpen = _atOpen;
		_atOpen = false;
		if (Running)
		{
			StopAllAccounts();
			return;
		}
		if (UpdateBusy()) return;

		// The checks of CanStartOrStop are repeated so a direct Execute, as StartAtOpen makes,
		// cannot start a run beside another launch, login or game.
		if (_session.Launching || _session.LoggedIn || _pol.Pid is not null) return;
		// A platform both worker kinds can log in with - the dashboard keeps HasAccounts
		// false without one, this is the same condition.
		if (!MultiPlatformChosen())
		{
			Log.Warning("Multi-account mode: not started, Windower or Ashita is not chosen");
			return;
		}
		if (!_links.EnsureMemberAgreement())
			return;

		var enabled = MultiEntries();
		if (enabled.Count == 0) return;
		var accounts = enabled
			.Select(e => _accounts.Profiles.First(p => p.Id == e.ProfileId))
			.Select(p => new MultiRunAccount(p.Id, _accounts.NameOf(p)))
			.ToList();

		// Accounts without a Windower profile or Ashita boot configuration are named and
		// the run does not start.
		var fixNeeded = MultiAccountRules.WithoutProfile(enabled);
		if (fixNeeded is { Count: > 0 })
		{
			Log.Warning("Multi-account mode: not started, {Count} account(s) have no Windower profile or Ashita boot configuration picked", fixNeeded.Count);
			var names = fixNeeded
				.Select(e => accounts.First(a => a.ProfileId == e.ProfileId).Name)
				.ToList();
			_dialogs.Error("Multi-account mode",
				MultiAccountRules.NoProfileText(_pol.Platform, names), false);
			return;
		}
		// The accounts, their hook profiles and the platform are fixed for the run.
		_runAccounts = accounts;
		// Each ProfileId may appear once in enabled; a duplicate throws here, before the run's
		// phase is taken.
		_runHookProfiles = enabled.ToDictionary(e => e.ProfileId, e => e.ThirdPartyHookProfile);
		_runPlatform = _pol.Platform;
		_exitAfterStop = false;
		_runBackedUp = false;
		_lateGameFailures.Clear();
		// The run's hold is taken at its start and released in the finally below.
		_links.SetPhase(SessionPhase.MultiRun);
		_cts = new CancellationTokenSource();
		var options = new MultiRunOptions(_settings.Current.MultiContinueOnError,
			_settings.Current.MultiCloseWhenFinished);
		// The journey lines, posted from the runner's threads.
		var progress = new Progress<string>(SetRunStatus);

		Log.Information("Multi-account mode: starting {Count} account(s)", accounts.Count);
		MultiRunResult? result = null;
		string? unexpected = null;
		try
		{
			result = await MultiAccountRunner.RunAsync(accounts, options, this, progress, _cts.Token);
		}
		// The runner says every per-account failure in its results; this catch is for a
		// crash in the code between them, so the run's own state below still ends and
		// a restart is possible.
		catch (Exception e)
		{
			Log.Error(e, "Multi-account mode: the run ended with an error");
			unexpected = ErrorText.Of(e, "Provenance stopped starting your accounts because of a problem it didn't expect.");
		}
		finally
		{
			// The phase goes back first, so Running is false before Status is cleared and any
			// progress post still queued is ignored by SetRunStatus.
			_links.SetPhase(SessionPhase.LoggedOut);
			Status = "";
			// _cts is nulled with the dispose, so StopAllAccounts returns early instead of
			// cancelling a disposed source.
			_cts.Dispose();
			_cts = null;
			RunSnapshot = null;
			_runAccounts = [];
			_runHookProfiles = [];
			_runPlatform = ThirdPartyHook.None;
			_session.NoteRunChanged();
		}

		var failures = result?.Failures ?? [];
		Log.Information("Multi-account mode: finished, {Started} started, {Already} already in the game, {Failures} failure(s), stopped {Stopped}",
			result?.Started, result?.AlreadyInGame, failures.Count, result?.Stopped);

		// A run stopped by closing Provenance closes the window and says nothing else.
		if (_exitAfterStop)
		{
			RequestExit?.Invoke("the multi-account run was stopped by closing Provenance");
			return;
		}
		// Failures are shown ahead of Close when finished, so a run with any failure, early or
		// late, does not close Provenance.
		if (failures.Count > 0 || unexpected != null || _lateGameFailures.Count > 0)
		{
			var lines = failures.Select(f => f.Account.Name + ": " + f.Failure.Text).Concat(_lateGameFailures).ToList();
			_lateGameFailures.Clear();
			if (unexpected != null) lines.Add(unexpected);
			RequestShow?.Invoke();
			_dialogs.Error("Multi-account mode", string.Join("\n", lines), true);
		}
		else if (result?.CloseApp == true)
		{
			RequestExit?.Invoke("the multi-account run finished and Close Provenance when finished is on");
		}
		else if (result is { Started: 0, AlreadyInGame: > 0, Stopped: false })
		{
			var text = AllInGameText;
			// A run started by the main menu tells it in the window already open instead of a
			// dialog.
			if (atOpen) _links.Notice(text);
			else _dialogs.Info("Multi-account mode", text);
		}
	}

	// An account whose credentials were refused, or that was blocked, is turned off in
	// Settings with its problem recorded.
	private void ApplyFailure(MultiRunAccount account, AccountFailure failure)
	{
		Log.Information("Multi-account mode: {Account} failed ({Kind}): {Text}",
			account.ProfileId, failure.Kind, failure.Text);
		// Only these two kinds turn the account off; every other failure leaves it enabled for the
		// next run.
		if (failure.Kind is not (AccountFailureKind.Credential or AccountFailureKind.AccountBlocked)) return;
		// An account removed from the entries since the run started is left alone.
		if (!_settings.Current.MultiAccounts.Any(e => e.ProfileId == account.ProfileId)) return;
		_settings.SaveChange(s =>
		{
			var entry = s.MultiAccounts.FirstOrDefault(e => e.ProfileId == account.ProfileId);
			// Checked again on the settings copy being saved.
			if (entry is null) return;
			entry.Enabled = false;
			entry.Problem = failure.Text;
			if (failure.Kind == AccountFailureKind.Credential) entry.CredentialsRefused = true;
		});
		Refresh();
		_session.NoteRunChanged();
	}

	// Stops a run: the button becomes Stopping and stays disabled, and the cancel is
	// handed to the runner. An account that was already in the game is left there.
	public void StopAllAccounts()
	{
		// _cts is null outside a run, and a second stop does nothing while the first is under way.
		if (!Running || Stopping || _cts is null) return;
		Log.Warning("Multi-account mode: stop");
		_links.SetPhase(SessionPhase.MultiStopping);
		Status = "Stopping...";
		_cts.Cancel();
	}

	internal void HoldRun(CancellationTokenSource cts) => _cts = cts;

	internal bool ExitsAfterStop => _exitAfterStop;

	internal void RaiseExit(string why) => RequestExit?.Invoke(why);

	// Asked when the window is closed while a run is going.
	internal bool ConfirmStopAccounts() => _dialogs.Confirm("Multi-account mode",
		"Your accounts are still starting. Stop them and close Provenance?", "STOP AND CLOSE", ConfirmStyle.Destructive);

	// Stops the run, and the window closes once it has ended.
	public void StopAllAccountsAndExit()
	{
		if (!Running) return;
		// Set before the stop so the flag is in place when the awaited run returns, even when
		// StopAllAccounts returns early because a stop is already under way.
		_exitAfterStop = true;
		StopAllAccounts();
	}

	// A late post after the run's finish cannot overwrite the label.
	internal void SetRunStatus(string text)
	{
		// Also keeps "Stopping..." from being replaced by a journey line posted after Stop.
		if (Running && !Stopping) Status = text;
	}

	bool Provenance.Common.Login.IMultiRunHost.IsInGame(string profileId) =>
		SessionRecords.GameRunningFor(profileId);

	// One account's login and play. A cancellation passes through to a stopped account;
	// everything else that threw becomes a failed account, so one account cannot take
	// the run with it.
	async Task<AccountFailure> Provenance.Common.Login.IMultiRunHost.LogInAndPlayAsync(MultiRunAccount account, CancellationToken ct)
	{
		try
		{
			return await _ui.RunAsync(() => RunAccountAsync(account, ct)).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception e)
		{
			Log.Error(e, "Multi-account mode: {Account} could not run", account.ProfileId);
			// Kind None never turns the account off in Settings.
			return new AccountFailure(AccountFailureKind.None,
				ErrorText.Of(e, "Provenance couldn't start this account."));
		}
	}

	// One account's part of the run; a failure that calls for it turns the account off in Settings.
	private async Task<AccountFailure?> RunAccountAsync(MultiRunAccount account, CancellationToken ct)
	{
		var failure = await RunOneAccountAsync(account, ct);
		if (failure is not null) ApplyFailure(account, failure);
		return failure;
	}

	private async Task<AccountFailure?> RunOneAccountAsync(MultiRunAccount account, CancellationToken ct)
	{
		// A stop before this account's turn leaves before anything is claimed.
		ct.ThrowIfCancellationRequested();
		// Which of the run's accounts this is - N of M.
		var step = $"({Math.Max(1, _runAccounts.ToList().FindIndex(a => a.ProfileId == account.ProfileId) + 1)} of {_runAccounts.Count})";

		if (!MultiPlatformChosen())
			return new AccountFailure(AccountFailureKind.Platform,
				"You must use either Windower or Ashita with Provenance to use multi-account login.");
		// The hook profile fixed at the run's start, read only while the platform is the
		// one the run started with. For Ashita it has to be a boot file name.
		var hookProfile = _pol.Platform == _runPlatform
			? _runHookProfiles.GetValueOrDefault(account.ProfileId) : null;
		if (_pol.Platform == ThirdPartyHook.Ashita && !string.IsNullOrEmpty(hookProfile)
			&& !AshitaBootFiles.IsBootFileName(hookProfile!))
			return new AccountFailure(AccountFailureKind.None,
				"The Ashita boot configuration chosen for this account has to be a file in Ashita's config\\boot folder. Choose it again in Settings, under Multi-account.");
		var profile = _accounts.Profiles.FirstOrDefault(p => p.Id == account.ProfileId);
		if (profile is null) return AccountRules.MissingDetailsFailure(false);
		var details = AccountRules.PrepareLogIn(_credentials, profile.Id);
		if (details.Missing) return AccountRules.MissingDetailsFailure(_credentials.HasEntries(profile.Id));
		if (details.Problem is { } credentialProblem)
			return new AccountFailure(AccountFailureKind.None, credentialProblem);
		var pol = details.Pol;
		var squareEnix = details.SquareEnix;
		string? Otp()
		{
			var code = _accounts.AskOtp(profile, squareEnix);
			// A code entered after Stop is not used.
			return ct.IsCancellationRequested ? null : code;
		}
		var claim = _launch.Claim(profile, Otp, claimed: null);
		if (claim.InUse is { } inUse)
			return new AccountFailure(AccountFailureKind.None, inUse);
		// A cancelled one-time password prompt is this account's alone, unless the run
		// itself was stopped.
		if (claim.OtpCancelled)
		{
			ct.ThrowIfCancellationRequested();
			return new AccountFailure(AccountFailureKind.None, "The one-time password was cancelled.");
		}
		var otp = claim.Otp;
		// The account's no-progress guard, armed again by every sign of progress.
		using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
		void ArmGuard()
		{
			// A progress report or the handle prompt can fire after the method has returned and
			// disposed guard; the exception is dropped so such a late report does nothing.
			try { guard.CancelAfter(NoProgressLimit); }
			catch (ObjectDisposedException) { }
		}
		void DisarmGuard()
		{
			try { guard.CancelAfter(Timeout.InfiniteTimeSpan); }
			catch (ObjectDisposedException) { }
		}
		// Armed before the login, so a login that never reports progress still ends after the
		// limit.
		ArmGuard();
		var token = guard.Token;
		// The account is let go of; a Stop press passes through as a cancellation,
		// otherwise the guard ran out.
		async Task<AccountFailure> StoppedHere()
		{
			await LetGoOfAccountAsync();
			// The account is let go of first, so a stopped account is released too before the
			// cancellation leaves.
			ct.ThrowIfCancellationRequested();
			return new AccountFailure(AccountFailureKind.None,
				"This account made no progress for 10 minutes, so Provenance stopped it.");
		}
		async Task<AccountFailure> FailHere(AccountFailureKind kind, string text)
		{
			await LetGoOfAccountAsync();
			return new AccountFailure(kind, text);
		}
		// The login's last failure detail is kept for the account's report.
		string? lastFailure = null;
		var progressLog = new ProgressLog();
		var progress = new InlineProgress<LaunchProgress>(p =>
		{
			ArmGuard();
			progressLog.Write(p);
			if (p.Kind == LaunchProgressKind.Failed) lastFailure = p.Detail;
		});

		RunSnapshot = null;
		LogInResult logIn;
		try
		{
			logIn = await _launch.LogInAsync(new LaunchLogin(
				profile, pol, squareEnix, otp, _accounts.EnsureHomeSlot(profile), true, hookProfile, progress,
				AskHandleName: () =>
				{
					// The handle prompt is the one place the run asks a question: the
					// guard is paused while it is open and armed again once it is answered.
					DisarmGuard();
					try { return _links.PromptHandleName(); }
					finally { ArmGuard(); }
				}), token);
		}
		catch (Exception) when (token.IsCancellationRequested)
		{
			return await StoppedHere();
		}
		if (logIn.Code == 0 && HookFiles.Dir != null)
			Restart.Clear(profile.Id);
		if (logIn.Code != 0)
		{
			// Every failed login lets go of the account before its failure is classified.
			await LetGoOfAccountAsync();
			// Code -8 with the token cancelled counts as a stop, not as a login failure.
			if (logIn.Code == -8 && token.IsCancellationRequested)
				return await StoppedHere();
			var kind = AccountFailures.Classify(logIn.Code, logIn.Refusal, profile.UseOtp);
			// Without a failure detail the code is shown, as "(code 3)".
			return new AccountFailure(kind, lastFailure ?? $"The login didn't finish (code {logIn.Code}).");
		}
		SetRunStatus($"{account.Name} is logged in. Starting the game {step}...");
		// The account's identity: the snapshot from the worker, else the run's own.
		var snapshot = _pol.Pid is { } workerPid
			? SocialSnapshotFiles.TryRead(workerPid) : null;
		var identity = snapshot ?? RunSnapshot;
		if (identity is not null) _accounts.LearnIdentity(profile.Id, identity);
		if (AccountRules.PlayGateFailure(identity) is { } playBlocked)
			return await FailHere(playBlocked.Kind, playBlocked.Text);
		if (token.IsCancellationRequested) return await StoppedHere();
		var playSwitch = await _launch.PlaySwitchAsync(token);
		// Both switches off fails here, before any update. With only the patch switch on, the
		// update still runs and the account fails at the PlayOn check after it.
		if (playSwitch is { PlayOn: false, PatchOn: false })
			return await FailHere(AccountFailureKind.CantPlay, PlaySwitch.Text(playSwitch));

		// A game update, with its progress on the run's status line.
		if (_launch.GameFolders() is not null)
		{
			var eta = "";
			var left = new PhaseTimeLeft(text => eta = text);
			InlineProgress<PatchProgress> progPatch = new(p =>
			{
				// The guard is armed by every update report, even one with no text.
				ArmGuard();
				if (String.IsNullOrWhiteSpace(p.Text)) return;
				_ui.Post(() =>
				{
					if (p.Fraction >= 0) left.Update(p.Fraction, p.Phase);
					var sep = p.Phase == PatchPhase.Download ? "" : ". " + p.Text.TrimEnd('.');
					// With no time left text the line ends in a full stop, as "Updating FINAL
					// FANTASY XI (2 of 3)."; a time left text already ending in "..." gets no
					// extra stop.
					SetRunStatus($"Updating FINAL FANTASY XI {step}{sep}{(eta.Length == 0 ? "." : eta.EndsWith("...", StringComparison.Ordinal) ? ". " + eta : ". " + eta + ".")}");
				});
			});
			GameUpdateResult update;
			try { update = await _launch.UpdateGameAsync(progPatch, token); }
			finally { left.Clear(); }
			if (!update.Done)
			{
				// A cancelled token is checked before the update error, so a stop or a lapse is
				// not reported as a failed update.
				if (token.IsCancellationRequested) return await StoppedHere();
				Log.Error(update.Error, "Multi-account mode: FINAL FANTASY XI update failed");
				return await FailHere(AccountFailureKind.Platform,
					ErrorText.Of(update.Error, "The FINAL FANTASY XI update didn't finish."));
			}
			SetRunStatus($"{account.Name} is logged in. Starting the game {step}...");
		}

		if (!playSwitch.PlayOn)
			return await FailHere(AccountFailureKind.CantPlay, PlaySwitch.Text(playSwitch));
		if (token.IsCancellationRequested) return await StoppedHere();
		await _launch.FinishWindowerUpdateAsync(s => SetRunStatus("Finishing Windower's update... " + step), token);
		if (token.IsCancellationRequested) return await StoppedHere();

		_launch.WriteOptions(account.ProfileId);
		// The run's game settings are backed up once, before the first start.
		if (await BackUpForRunAsync(hookProfile))
		{
			if (token.IsCancellationRequested) return await StoppedHere();
			SetRunStatus($"{account.Name} is logged in. Starting the game {step}...");
		}
		// The start signal.
		var try_start = _launch.SignalPlay();
		if (!try_start.Sent)
		{
			Log.Error(try_start.Error, "Multi-account mode: could not signal Play for {Account}", account.ProfileId);
			var keyProblem = try_start.KeyProblem;
			return await FailHere(keyProblem is not null ? AccountFailureKind.Platform : AccountFailureKind.None,
				keyProblem ?? "Provenance couldn't tell PlayOnline to start the game.");
		}

		if (await _launch.WaitForPlayAnswerAsync() is { } still)
		{
			Log.Error("Multi-account mode: the game did not start for {Account}: {Why}", account.ProfileId, still);
			return await FailHere(AccountRules.PlayFailureKind(still), still);
		}
		await HoldForGameAsync(account, token);
		// The game's end is watched after the account's part of the run is over.
		var exited = _pol.WaitForExitAsync();
		_pol.ReleasePlayedSession();
		// Not awaited: the account's part ends while its game runs, and NoteGameEndAsync catches
		// and logs its own errors.
		NoteGameEndAsync(account, exited);
		Log.Information("Multi-account mode: {Account} is in the game", account.ProfileId);
		return null;
	}

	// When a later account waits for this one's game, hold until the game's window is
	// up, so it has taken its settings before the next account's start.
	private async Task HoldForGameAsync(MultiRunAccount account, CancellationToken token)
	{
		// The profiles the run fixed at its start, read only while the platform is the
		// one the run started with.
		IReadOnlyDictionary<string, string> hookProfiles = _pol.Platform == _runPlatform ? _runHookProfiles : new Dictionary<string, string>();
		if (_pol.Pid is not { } pid || !MultiAccountRules.NextWaitsForGame(_pol.Platform, _runAccounts, account.ProfileId, hookProfiles,
				SessionRecords.GameRunningFor))
			// No game to wait for, or no later account that needs the wait.
			return;
		var held = Stopwatch.StartNew();
		// The answer is only logged; a window that never comes up does not fail the account.
		var windowed = await GameUp(pid, MultiAccountRules.GameUpLimit, token);
		Log.Information("Multi-account mode: the next account waited {Ms}ms for {Account}'s game to take its Windower settings (window up: {Up})",
			held.ElapsedMilliseconds, account.ProfileId, windowed);
	}

	// The run's game settings backup, done at most once per run; false when it was
	// already done.
	internal async Task<bool> BackUpForRunAsync(string? accountBoot)
	{
		if (_runBackedUp) return false;
		// Set before the await, so a call made while the backup runs returns false, and a backup
		// that throws still counts as done.
		_runBackedUp = true;
		await _links.BackUpGameSettings(accountBoot, SetRunStatus);
		return true;
	}

	// A worker's game that ended badly after its start: told with the run's failures
	// while the run goes, on its own after it.
	private async Task NoteGameEndAsync(MultiRunAccount account, Task<int?> exited)
	{
		try
		{
			var code = await exited;
			if (HookExitText.GameEndedText(code) is not { } game) return;
			Log.Error("Multi-account mode: FINAL FANTASY XI didn't start for {Account} (pol.exe exit code {Code})",
				account.ProfileId, code);
			var text = account.Name + ": " + game;
			// Kept for the run's own report while it goes; after the run, shown on its own.
			if (Running) _lateGameFailures.Add(text);
			else
			{
				RequestShow?.Invoke();
				_dialogs.Error("Multi-account mode", text, true);
			}
		}
		catch (Exception e)
		{
			Log.Warning(e, "Multi-account mode: couldn't tell how {Account}'s game ended", account.ProfileId);
		}
	}

	// Lets go of an account that did not get in, before the next one signs in.
	private async Task LetGoOfAccountAsync()
	{
		try
		{
			// The claim goes first; StopHold and the session release run off the calling thread.
			_pol.Records.ReleaseClaim();
			await Task.Run(() =>
			{
				_pol.StopHold();
				_pol.ReleasePlayedSession();
			});
		}
		catch (Exception e) { Log.Error(e, "Multi-account mode: letting go of the account failed"); }
	}
}
