/*
 * Runs the whole Play sequence, from the first checks to the game's exit. PlayAsync refuses early
 * on a running multi start, an account block, an open profile editor or a play switch with both
 * Play and Patch off. It then updates the game, links the Content ID, confirms a pending handle
 * change, signals PlayOnline and waits for the game to end. Window, progress and phase changes go
 * through the GameStartLinks callbacks. A failure after the update begins puts the phase back to
 * LoggedIn, and one after InGame puts it to LoggedOut. PlayWithAsync leaves a known GameCheck in
 * _knownCheck, and UpdateGameAsync uses it once and clears it.
 */
using Provenance.Common;
using Provenance.Common.Game;
using Provenance.Common.Login;
using Provenance.Common.Patcher;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Provenance.Wpf.ViewModels.Main;

// Play, all of it, down to the dialogs.
internal sealed record GameStartLinks(
    Action<SessionPhase> SetPhase,
    Func<string, string, System.Threading.CancellationToken> BeginCancellable,
    Action EndCancellable,
    Action<string, string> NewProgress,
    Action<LaunchProgress> Report,
    Action ShowHandles,
    Action Hide,
    Action Show,
    Action<string> Exit);

/// <summary>
/// Holds no state of its own across Play runs except _knownCheck, which lives only for one
/// PlayWithAsync call.
/// </summary>
internal sealed class GameStart
{
    private readonly IDialogs _dialogs;
    private readonly IWindowManager _windows;
    private readonly ISettingsService _settings;
    private readonly Provenance.Common.Login.PolSession _pol;
    private readonly GameLaunch _launch;
    private readonly MainViewModel _main;
    private readonly GameStartLinks _links;
    /// <summary>
    /// Set by PlayWithAsync and taken by UpdateGameAsync, which clears it at once, so a verdict is
    /// used for one update check at most.
    /// </summary>
    private GameCheck? _knownCheck;

    public GameStart(IDialogs dialogs, IWindowManager windows, ISettingsService settings,
        Provenance.Common.Login.PolSession pol, GameLaunch launch, MainViewModel main,
        GameStartLinks links)
    {
        _dialogs = dialogs; _windows = windows; _settings = settings; _pol = pol;
        _launch = launch; _main = main; _links = links;
    }

    // Play with a verdict the caller already asked for, so the update check doesn't ask its own.
    internal async Task PlayWithAsync(GameCheck known)
    {
        _knownCheck = known;
        try
        {
            // If the command can't run now, nothing starts and the verdict is dropped in the
            // finally.
            if (_main.PlayCommand.CanExecute(null)) await _main.PlayCommand.ExecuteAsync(null);
        }
        finally
        {
            // Cleared even when Play throws or never ran, so a later plain Play doesn't reuse an
            // old verdict.
            _knownCheck = null;
        }
    }

    internal async Task PlayAsync()
    {
        // While a multi start is running, Play does nothing and shows nothing.
        if (_main.Multi.Running) return;
        string? hold = _main.Social.AccountBlock;
        if (hold is not null)
        {
            _dialogs.Error("Can't start FINAL FANTASY XI", hold);
            return;
        }
        if (!_windows.ConfirmDropProfileEditor("Play")) return;
        // Checked now rather than left to PlayOnline's refusal, so an account that can't play says
        // which part is the problem.
        Provenance.Common.Login.PlaySwitchState? playSwitch = await _launch.PlaySwitchAsync(CancellationToken.None, true);
        _main.Social.ApplyPlaySwitch(playSwitch);
        // Both switches off means even the update can't help, so this refuses before updating. A
        // null switch, one that couldn't be read, lets Play go on.
        if (playSwitch is not null && !playSwitch.PlayOn && !playSwitch.PatchOn)
        {
            _dialogs.Error("Can't start FINAL FANTASY XI", PlaySwitch.Text(playSwitch));
            return;
        }
        _links.SetPhase(SessionPhase.UpdatingGame);
        // A false result means the update was stopped or failed, and UpdateGameAsync has already
        // told the user which.
        if (!await UpdateGameAsync()) { _links.SetPhase(SessionPhase.LoggedIn); return; }
        // Here Patch was on but Play is off, so the update ran first and only then does Play
        // refuse.
        if (playSwitch is not null && !playSwitch.PlayOn)
        {
            _links.SetPhase(SessionPhase.LoggedIn);
            _dialogs.Error("Can't start FINAL FANTASY XI", PlaySwitch.Text(playSwitch));
            return;
        }
        _links.SetPhase(SessionPhase.StartingGame);
        PreLaunchResult linked = await LinkBeforePlayAsync();
        // Any result other than Play stops here. Only ShowList also opens the handle list.
        if (linked != PreLaunchResult.Play)
        {
            _links.SetPhase(SessionPhase.LoggedIn);
            if (linked == PreLaunchResult.ShowList) _links.ShowHandles();
            return;
        }
        // Read again because the first read came before the update and link awaits.
        string? blockNow = _main.Social.AccountBlock;
        if (blockNow is not null)
        {
            _links.SetPhase(SessionPhase.LoggedIn);
            _dialogs.Error("Can't start FINAL FANTASY XI", blockNow);
            return;
        }
        // A handle change the server hasn't confirmed is lost once the game starts.
        if (_main.Handles.ListEditGoing
            && !_dialogs.Confirm("Start FINAL FANTASY XI",
                "Your handle change was not confirmed on the server, "
                + "starting FINAL FANTASY XI will discard it. Continue?", "CONTINUE"))
        {
            _links.SetPhase(SessionPhase.LoggedIn);
            return;
        }

        await FinishWindowerUpdateAsync();
        _launch.WriteOptions(_main.Accounts.SessionProfileId);
        _links.NewProgress("Starting FINAL FANTASY XI", "Starting FINAL FANTASY XI...");
        // Passing null as the account boot backs up without one, writing progress into the main
        // text.
        await BackUpGameSettingsAsync(null, text => _main.ProgressText = text);
        // Marks the halfway point of the start's progress bar.
        _links.Report(new LaunchProgress("Starting game", "Starting FINAL FANTASY XI...", 0.5));
        PlaySignal signal = _launch.SignalPlay();
        if (!signal.Sent)
        {
            Log.Error(signal.Error, "Could not signal Play");
            _links.SetPhase(SessionPhase.LoggedIn);
            // KeyProblem, when given, replaces the general text.
            _dialogs.Error("Can't start FINAL FANTASY XI",
                signal.KeyProblem ?? "Provenance couldn't tell PlayOnline to start the game. Try again.",
                offerLogs: true);
            return;
        }
        // InGame is set before PlayOnline answers, and a refusal below moves it straight to
        // LoggedOut.
        _links.SetPhase(SessionPhase.InGame);
        // PlayOnline's own words when it refuses. Null most of the time.
        string? error = await _launch.WaitForPlayAnswerAsync();
        if (error is not null)
        {
            _links.SetPhase(SessionPhase.LoggedOut);
            // Each path that leaves the game not running prestarts PlayOnline again for the next
            // Play.
            _pol.Prestarter.Prestart();
            _dialogs.Error("Can't start FINAL FANTASY XI", error);
            return;
        }
        bool up = false;
        try
        {
            // Without a known process id the window isn't brought forward, so up stays false and
            // Handles.GameStarted isn't called, though GameUp is still set.
            if (_pol.Pid is int pid)
                up = await GameWindow.BringForwardWhenUpAsync(pid);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not bring the game window to the front");
        }
        if (up) _main.Handles.GameStarted();
        _main.GameUp = true;
        _links.Hide();
        _main.ClockRunning = false;
        int? exit = await _pol.WaitForExitAsync();
        _pol.GameExited();
        string? endText = HookExitText.GameEndedText(exit);
        // A non-null endText means the game didn't really start, so the exit choices below are
        // skipped and the error is shown after the window comes back.
        if (endText is not null) Log.Error("FINAL FANTASY XI didn't start (pol.exe exit code {Code})", exit);
        else
        {
            // The game was ended so that another copy logs it back in.
            if (exit == 21)
            {
                _links.Exit("the game was ended to log it back in, and another copy does that");
                return;
            }
            // Read at exit time, so a change made during play counts.
            if (_settings.Current.ExitAfterGameExits)
            {
                _links.Exit("the game ended and Close Provenance when the game exits is on");
                return;
            }
        }
        _links.SetPhase(SessionPhase.LoggedOut);
        // The window is shown before the dialog so the error appears over a visible launcher.
        _links.Show();
        _pol.Prestarter.Prestart();
        if (endText is not null) _dialogs.Error("Can't start FINAL FANTASY XI", endText, offerLogs: true);
    }

    private async Task FinishWindowerUpdateAsync()
    {
        // Each text the Windower step reports opens a fresh progress under the same title. A
        // non-null result is shown as a notice and doesn't stop Play.
        string? stopped = await _launch.FinishWindowerUpdateAsync(text => _links.NewProgress("Starting FINAL FANTASY XI", text));
        if (stopped is not null)
        {
            _links.Report(LaunchProgress.Notice(stopped));
        }
    }

    /// <summary>
    /// Passed unchanged to LinkAsync.
    /// </summary>
    internal Func<int, bool>? SessionAliveForTest { get; set; }

    internal Task<PreLaunchResult> LinkBeforePlayAsync()
    {
        _links.NewProgress("Starting FINAL FANTASY XI", "Starting FINAL FANTASY XI...");
        // The callbacks give LinkAsync a yes/no question, an error dialog, progress text, the
        // handle list's note while it is busy or null otherwise, and the last social state.
        return _launch.LinkAsync(
            text => _dialogs.YesNo("Link Content ID", text),
            text => _dialogs.Error("Link Content ID", text),
            text => _main.ProgressText = text,
            () => _main.Handles.Busy ? _main.Handles.Note.Text : null,
            SessionAliveForTest,
            _ => _main.Social.Last);
    }

    internal Func<LauncherSettings, string, BackupSources>? GameBackupSourcesForTest { get; set; }

    internal async Task BackUpGameSettingsAsync(string? accountBoot, Action<string>? saying = null)
    {
        string? problem = await _launch.BackUpAsync(accountBoot, saying, GameBackupSourcesForTest);
        if (problem is not null)
        {
            // A backup problem is only noticed, and the start goes on.
            _main.Notice.Show(problem, "AlertCircleOutline", NoticeTarget.None, null, 0, true);
        }
    }

    internal async Task<bool> UpdateGameAsync()
    {
        // With no game folders there is nothing to update, and true lets Play continue.
        if (!_launch.GameFolders().HasValue) return true;
        GameCheck? detection = _knownCheck;
        _knownCheck = null;
        CancellationToken cancel = _links.BeginCancellable("Updating FINAL FANTASY XI", "Checking for FINAL FANTASY XI updates...");
        // Patch progress is mapped into the 0.01 to 0.99 span of the bar.
        var progress = new Progress<PatchProgress>(p =>
            _links.Report(LaunchProgress.Updating("Updating", p, 0.01, 0.99)));
        try
        {
            Provenance.Common.Login.GameUpdateResult result = await _launch.UpdateGameAsync(progress, cancel, detection);
            if (result.Done) return true;
            if (result.Cancelled)
            {
                _main.Notice.Show("The FINAL FANTASY XI update was stopped. Press Play to continue it.",
                    "InformationOutline", NoticeTarget.None, null, 0, false);
                return false;
            }
            // Neither done nor cancelled leaves only the failure case, where Error is expected to
            // be set.
            Exception error = result.Error!;
            Log.Error(error, "FINAL FANTASY XI update failed");
            // A file that is locked or in use by another process.
            bool alreadyRunning = error is UnauthorizedAccessException
                || error.HResult is -2147024863 or -2147024864; // a file that won't let go
            _dialogs.Error("Couldn't update FINAL FANTASY XI",
                alreadyRunning
                    ? "One of the FINAL FANTASY XI files is in use, so it couldn't be updated. Close every FINAL FANTASY XI window, then press Play again."
                    : ErrorText.Of(error, "The FINAL FANTASY XI update didn't finish. Press Play to try again, and if it keeps happening, press Open logs to see what went wrong."),
                offerLogs: !ErrorText.Ours(error));
            return false;
        }
        finally
        {
            // Runs on every path, throws included, so each BeginCancellable is matched.
            _links.EndCancellable();
        }
    }
}
