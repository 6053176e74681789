/*
 * Runs the launcher's main window: it wires one PolSession, the settings and the child view models
 * together, moves the session through its phases, and turns social events into notices and
 * attention requests. SetPhase starts and stops the poll timers and closes session windows, while
 * OnPhaseChanged redraws the cards and re-queries the commands from SessionState. A log-in goes
 * from LogInAsync into ConnectSocialAsync, which reads credentials, opens a cancellable progress
 * card, calls ConnectProfileAsync and settles the phase in a finally block; a restart target can
 * make it wait, retry and call itself again. Snapshots are moved onto the UI thread and offered to
 * the account check, the multi-run, the game feed, the lean start and the social lists in that
 * order.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using global::Provenance.Common;
using global::Provenance.Common.Credentials;
using global::Provenance.Common.Feeds;
using global::Provenance.Common.Game;
using global::Provenance.Common.Hook;
using global::Provenance.Common.Install;
using global::Provenance.Common.Login;
using global::Provenance.Common.Logging;
using global::Provenance.Common.Patcher;
using global::Provenance.Common.PolFormat;
using global::Provenance.Common.Settings;
using global::Provenance.Common.Social;
using global::Provenance.Wpf.Services;
using global::Provenance.Wpf.ViewModels.Install;
using global::Provenance.Wpf.ViewModels.Settings;
using global::Provenance.Wpf.ViewModels.Shared;
using global::Provenance.Wpf.ViewModels.Social;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Moves work onto the UI thread: Post queues an action, and Run is used both for actions and,
    /// in PromptHandleName, for a value computed there and handed back.
    /// </summary>
    private readonly UiThread _ui;
    private readonly IDialogs _dialogs;
    private readonly IWindowManager _windows;
    private readonly ISettingsService _settings;
    private readonly PolSession _pol;
    private readonly AvatarService _avatars;
    private readonly FeedService _feeds;
    /// <summary>
    /// Created in the constructor over the same session and settings and shared with GameStart, the
    /// multi-run and the lean start, so every log-in path here works through this one GameLaunch
    /// and releases its pending start with DropAhead when it gives up or finishes.
    /// </summary>
    private readonly GameLaunch _launch;

    // What the session screens were last drawn as.
    private LastRaised _loggedInShown;
    /// <summary>
    /// Each field pairs with one value read in OnPhaseChanged; Changed is asked with the current
    /// value, and its answer decides whether the matching property notifications go out.
    /// </summary>
    private LastRaised _launchingShown;
    private LastRaised _inGameShown;

    /// <summary>
    /// The host window subscribes to these; the model itself only invokes them.
    /// </summary>
    public event Action? RequestHide;
    public event Action? RequestShow;
    public event Action? RequestRestart;
    public event Action? RequestUpdateRestart;
    public event Action<string>? RequestExit;
    /// <summary>
    /// The first flag says a notice was shown, the second that the window should flash, as Alert
    /// and OnGroupChatLine pass them.
    /// </summary>
    public event Action<bool, bool>? RequestAttention;
    /// <summary>
    /// Invoked by ClearAttention once WantsAttention has become false.
    /// </summary>
    public event Action? AttentionCleared;

    /// <summary>
    /// Builds the main window's parts over one PolSession and sets them going: the session's phase, the
    /// snapshots and the session's end reach this model, the social events become notices, and the polls
    /// tick while their phases last. The last four stand in for the UI thread, the viewer's resources
    /// and a restart's wait and online check; null takes the real ones.
    /// </summary>
    public MainViewModel(IDialogs dialogs, IWindowManager windows, ICredentialService credentials, ISettingsService settings,
        FeedService feeds, PolSession pol, AvatarService avatars, UiThread? ui, ViewerResources? viewer,
        Func<TimeSpan, CancellationToken, Task>? restartWait, Func<Task<bool>>? restartOnline)
    {
        _dialogs = dialogs;
        _windows = windows;
        _settings = settings;
        _feeds = feeds;
        _pol = pol;
        _avatars = avatars;
        // A null argument falls back here: a new UiThread, resources read from the settings,
        // Task.Delay as the restart wait and a name lookup as the online check.
        _ui = ui ?? new UiThread();
        Viewer = viewer ?? new ViewerResources(settings);
        RestartWait = restartWait ?? Task.Delay;
        RestartOnline = restartOnline ?? PlayOnlineResolvesAsync;
        // Built before the child view models because the game start, the multi-run, the lean start
        // and the account check all take it.
        _launch = new GameLaunch(pol, settings);
        _refused = new RefusedPasswords(settings);
        _progressLog = new ProgressLog();
        // The estimate reaches the window through this callback into TimeLeftText, an ordinary
        // observable property the progress card can bind to.
        _timeLeft = new PhaseTimeLeft(text => TimeLeftText = text);
        // Wraps the same PolSession and is passed to Social, Handles, Multi and Repair, so they
        // all read the phase this model sets.
        Session = new SessionState(pol);
        Notice = new NoticeBanner();
        News = new NewsViewModel(feeds, _ui, url => OpenLink(url));
        Accounts = new AccountsViewModel(dialogs, credentials, settings, avatars);
        Social = new SocialViewModel(dialogs, windows, pol, avatars, settings, Session, Viewer) { PostToUi = _ui.Post };
        // The lambdas read the current pid and the latest social snapshot each time they are
        // called, not once at construction.
        Handles = new HandlesViewModel(dialogs, () => _pol.Pid, avatars.ProfilePicture, Session, () => Social.Last, null, Viewer.Text);
        Setup = new SetupViewModel(dialogs, settings);
        PlayPlatform = new PlayPlatform(pol, settings);
        // Repair gets RefreshInstallState so it can have the install state read again here.
        Repair = new RepairButtonViewModel(dialogs, windows, settings, pol, Session, () => News.WindowShown, RefreshInstallState);
        // Given RestartBlocked, which names the busy work that refuses a restart, and a callback
        // that raises RequestUpdateRestart for the host window.
        _updateRestart = new UpdateRestart(dialogs, SelfUpdate.PrepareRestartAsync, () => RequestUpdateRestart?.Invoke(), RestartBlocked);
        UpdateNotice = new UpdateBanner(_updateRestart);
        // The links hand GameStart this model's phase and progress methods, so a game start drives
        // the same progress card and the same phase as a log-in.
        GameStart = new GameStart(dialogs, windows, settings, pol, _launch, this, new GameStartLinks(SetPhase, BeginCancellable,
            EndCancellable, ResetProgress, OnProgress, ShowHandles, () => RequestHide?.Invoke(), () => RequestShow?.Invoke(), RaiseExit));
        Multi = new MultiRunViewModel(dialogs, settings, credentials, pol, _ui, Accounts, Session, _launch, new MultiRunLinks(SetPhase,
            EnsureMemberAgreement, PromptHandleName, GameStart.BackUpGameSettingsAsync, text => Notice.Show(text, "InformationOutline")));
        // The last link lets the lean start mark the game as up, which hides the launch card and
        // shows the friends card through GameUp's notifications.
        Lean = new LeanStartViewModel(dialogs, windows, settings, pol, _ui, Accounts, _launch, this, new LeanStartLinks(() => GameInstalled,
            SetPhase, OnProgress, ResetProgress, EndCancellable, GameStart.BackUpGameSettingsAsync, id => StartSocial(id), OnSnapshot,
            GameStart.PlayWithAsync, () => RequestShow?.Invoke(), RaiseExit, () => GameUp = true));
        // The check may run only when no launch, multi-run or self-update is under way; CanLogin
        // in turn refuses while the check runs, so the Log in command is off for as long as it
        // lasts.
        _accountCheck = new AccountCheck(dialogs, pol, _launch, _refused, () => !IsLaunching && !Multi.Running && !UpdatingNow,
            EnsureMemberAgreement, Accounts.AskOtp);
        Accounts.Check = _accountCheck;
        // A profile's messages stop being kept through Social when Accounts says they are ending.
        Accounts.MessagesEnding = Social.StopKeeping;

        // Each poll runs only in its phases (SetPhase starts and stops them).
        _socialPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Started on entering LoggedIn or InGame and stopped on entering UpdatingGame, LoggingOut
        // or MultiRun, or on leaving a game; each tick polls the session and ticks the social
        // zones.
        _socialPoll.Tick += (_, _) => { _pol.Poll(); Social.TickZones(); };
        _listPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Enabled exactly while the phase is InGame or MultiRun, as SetPhase sets it on every
        // call; each tick polls the session and checks the game feed.
        _listPoll.Tick += (_, _) => { _pol.Poll(); Social.CheckGameFeed(); };
        _playSwitchPoll = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Enabled only in LoggedIn; the handler awaits CheckPlaySwitchAsync, which logs its own
        // failures, so a failed read doesn't escape the timer.
        _playSwitchPoll.Tick += async (_, _) => await CheckPlaySwitchAsync();
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The text is recomputed from _launchStarted on each tick, so a late tick still shows the
        // true elapsed time rather than a count of ticks.
        _elapsedTimer.Tick += (_, _) => ElapsedText = TextBits.Seconds(DateTime.UtcNow - _launchStarted);

        Session.PhaseChanged += OnPhaseChanged;
        pol.SnapshotUpdated += OnSnapshot;
        // A session that ends under a logged-in window is ended here as dropped; a game's end is the game start's.
        pol.SessionEnded += why => _ui.Post(() =>
        {
            // Read on the UI thread after the post, so the phase tested is the one current when
            // the post runs, not when the event fired.
            if (Session.Phase != SessionPhase.LoggedIn) return;
            EndSession(SessionEnd.Dropped);
            // The last argument keeps the notice up, so the reason for the drop stays until the
            // user acts on it.
            Notice.Show(why, "AlertCircleOutline", NoticeTarget.None, null, 0, true);
        });
        // The settings file's problems are worded for the user: a file that couldn't be used at start, and each
        // stretch of saves that failed.
        if (settings.LoadProblem is { } loadProblem) { Notice.Show(loadProblem, "AlertCircleOutline", NoticeTarget.None, null, 0, true); }
        // Posted to the UI thread, as the session's events are, before the banner is touched.
        settings.SaveFailed += why => _ui.Post(() =>
            Notice.Show("Provenance couldn't save your settings: " + why, "AlertCircleOutline", NoticeTarget.None, null, 0, true));
        Setup.Finished += OnSetupFinished;
        Multi.RequestShow += () => RequestShow?.Invoke();
        Multi.RequestExit += RaiseExit;
        // Each time the account check starts or stops, the Log in command asks CanLogin again.
        _accountCheck.RunningChanged += LogInCommand.NotifyCanExecuteChanged;
        // A busy self-update turns off both Play and Log in, so both are re-evaluated whenever it
        // changes.
        _updateRestart.BusyChanged += () => { OnPropertyChanged(nameof(PlayEnabled)); LogInCommand.NotifyCanExecuteChanged(); };
        // Only a change in HasProfile matters, since it is one of the three inputs to
        // SetupCardWaits.
        Accounts.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AccountsViewModel.HasProfile)) RefreshSetupCard(); };
        Social.OpenChatRequested += OpenChatWith;
        Social.GroupChatRequested += OpenGroupChat;
        Social.GroupChat.LineArrived += OnGroupChatLine;
        Social.SnapshotApplied += _ => Notice.DropIfAnswered(Social.IsWaiting);
        // Messages and answers carry a sender, so Alert aims their notices at that friend's chat;
        // the request and invite alerts below pass no sender and aim at the Friends window.
        Social.MessageReceived += (who, text) => Alert(NoticeKind.Message, who, $"{who}: {TextBits.Preview(text, 60)}");
        Social.NoticeReceived += (who, text) => Alert(NoticeKind.Answer, who, $"{who}: {TextBits.Preview(text, 60)}");
        // Requests and invites stay up and carry the message id as the notice's request, which
        // OpenNotice reads as a reason to open the requests.
        Social.FriendRequestReceived += (who, mid) => Alert(NoticeKind.FriendRequest, null, $"{who} wants to be your friend", "AccountPlus", true, mid);
        Social.GroupInviteReceived += (who, mid) => Alert(NoticeKind.GroupInvite, null, $"{who} invited you to a friend group", "AccountGroup", true, mid);
        Social.FriendCameOnline += who => Alert(NoticeKind.FriendOnline, who, $"{who} is online", "AccountCheck");
        // A drop in group chat unread may be the last thing asking for attention.
        Social.GroupChat.UnreadChanged += ClearAttention;
        Social.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Play's label and enabled state both read CanPlay.
                case nameof(SocialViewModel.CanPlay):
                    OnPropertyChanged(nameof(PlayText));
                    OnPropertyChanged(nameof(PlayEnabled));
                    break;
                // Both feed FriendsLocked and FriendsWaiting.
                case nameof(SocialViewModel.FriendsLocked) or nameof(SocialViewModel.GameFeedFault):
                    RaiseGameFriends();
                    break;
                // A lower unseen count may end the attention request, through ClearAttention's
                // check.
                case nameof(SocialViewModel.UnseenCount):
                    ClearAttention();
                    break;
            }
        };
        // Run last, once Repair exists, since it sets GameInstalled and hands the region to
        // Repair; the change to GameInstalled also refreshes the setup card, which reads Setup and
        // Accounts.
        RefreshInstallState();
    }

    // The flash and the badge's ask end once nothing calls for attention.
    private void ClearAttention()
    {
        // Checked on each call, so an unread count falling from 3 to 2 leaves the attention
        // request in place.
        if (!WantsAttention) { AttentionCleared?.Invoke(); }
    }

    public SessionState Session { get; }
    public bool LoggedIn => Session.LoggedIn;
    public bool IsLaunching => Session.Launching;

    private readonly DispatcherTimer _socialPoll;
    private readonly DispatcherTimer _elapsedTimer;
    private readonly DispatcherTimer _listPoll;
    private readonly DispatcherTimer _playSwitchPoll;
    private DateTime _launchStarted;

    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private double _progressFraction;
    [ObservableProperty] private string _elapsedText = "";
    [ObservableProperty] private string _timeLeftText = "";
    [ObservableProperty] private string _progressTitle = "";
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CancelLaunchCommand))] private bool _canCancel;

    private CancellationTokenSource? _launchCts;

    private readonly PhaseTimeLeft _timeLeft;
    private bool _updatedFirst;
    private readonly ProgressLog _progressLog;
    private readonly AccountCheck _accountCheck;
    private readonly RefusedPasswords _refused;
    private readonly UpdateRestart _updateRestart;

    /// <summary>
    /// Expose the timers' state; setting SocialPolling or ClockRunning starts or stops the timer
    /// directly, outside SetPhase.
    /// </summary>
    internal bool SocialPolling { get => _socialPoll.IsEnabled; set => _socialPoll.IsEnabled = value; }
    internal bool ListPolling => _listPoll.IsEnabled;
    internal bool ClockRunning { get => _elapsedTimer.IsEnabled; set => _elapsedTimer.IsEnabled = value; }

    internal async Task CheckPlaySwitchAsync()
    {
        // Reads the Play switch with no cancellation and hands the answer to Social; any failure
        // is logged and swallowed, which matters because SetPhase calls this without awaiting it.
        try { Social.ApplyPlaySwitch(await _launch.PlaySwitchAsync(default)); }
        catch (Exception ex) { Log.Warning(ex, "Couldn't check whether Play is switched on"); }
    }

    internal void SetPhase(SessionPhase next)
    {
        // A move the session table doesn't allow is only logged; the phase still changes.
        if (!SessionState.IsAllowed(Session.Phase, next))
        {
            Log.Warning("Session phase: {From} to {To} isn't a move the app makes", Session.Phase, next);
        }
        // Taken before Session.Set so the branches below can tell which edge this call is.
        var from = Session.Phase;
        // These stops and closes run while the old phase is still current, before Session.Set.
        if (next is SessionPhase.UpdatingGame or SessionPhase.LoggingOut or SessionPhase.MultiRun)
        {
            _socialPoll.Stop();
        }
        if (next is SessionPhase.LoggingOut or SessionPhase.MultiRun)
        {
            // False here; entering InGame passes the snapshot's GameFriends flag to the same call
            // instead.
            _windows.CloseSessionWindows(false);
        }
        if (next is SessionPhase.LoggingOut)
        {
            Social.GroupChat.CloseQuietly();
        }
        // Everything above ran under the old phase; everything from here on sees the new one.
        Session.Set(next);
        PlayPlatform.Changed();
        // Both are assigned from the new phase on every call, so leaving InGame, MultiRun or
        // LoggedIn switches them off with no separate branch.
        _listPoll.IsEnabled = next is SessionPhase.InGame or SessionPhase.MultiRun;
        _playSwitchPoll.IsEnabled = next is SessionPhase.LoggedIn;
        // Entering LoggedIn from another phase is the fresh-login edge, so the Play switch is read here for every path that gets there.
        if (next is SessionPhase.LoggedIn && from != SessionPhase.LoggedIn)
        {
            // Started without being awaited; its own catch logs any failure.
            CheckPlaySwitchAsync();
        }
        switch (next)
        {
            case SessionPhase.LoggedIn:
                _socialPoll.Start();
                // The log-in's elapsed clock stops once the session is logged in.
                _elapsedTimer.Stop();
                break;
            case SessionPhase.InGame:
                // Pending message sends are settled as ended by Play before the windows close.
                Social.Messages.SettleSends(SessionEnd.Play);
                var gameFriends = Social.Last.GameFriends;
                _windows.CloseSessionWindows(gameFriends);
                Social.GameBegan(gameFriends);
                // The session is told to watch the game, and polling restarts after the
                // UpdatingGame stop.
                _pol.WatchGame();
                _socialPoll.Start();
                // A notice that opens something is taken off the banner as the game starts.
                if (Notice.Current is { Opens: true })
                {
                    Notice.Take();
                }
                TrayIcon.Warm();
                break;
            case SessionPhase.LoggedOut:
                // Only a game's end stops polling and closes the windows here; a logout already
                // did both on entering LoggingOut.
                if (from == SessionPhase.InGame)
                {
                    Social.Messages.SettleSends(SessionEnd.Game);
                    _socialPoll.Stop();
                    _windows.CloseSessionWindows(false);
                }
                _elapsedTimer.Stop();
                if (from is SessionPhase.MultiRun or SessionPhase.MultiStopping)
                {
                    // After a multi-run the install is probed again, without waiting for the
                    // probe.
                    Repair.ProbeAsync();
                }
                break;
        }
    }

    // Redraws what each screen is from the session.
    private void OnPhaseChanged()
    {
        // The three values are read once and compared with what was last drawn, so a phase move
        // that changes none of them sends only the command and banner refreshes below.
        var loggedIn = Session.LoggedIn;
        var launching = Session.Launching;
        var loggedInChanged = _loggedInShown.Changed(loggedIn);
        var launchingChanged = _launchingShown.Changed(launching);
        var inGameChanged = _inGameShown.Changed(GameOpen);
        if (inGameChanged || loggedInChanged) { CloseChanged(); }
        // Any phase but InGame clears GameUp, which raises ShowLaunchCard and ShowFriendsCard
        // through its attributes.
        if (!GameOpen) { GameUp = false; }
        if (loggedInChanged)
        {
            // The tray icon is warmed on log-in only when one of the two tray options is on.
            if (loggedIn && (_settings.Current.KeepSignedInInTray || _settings.Current.MinimizeToTray)) { TrayIcon.Warm(); }
            // A pending request notice is dropped once logged out.
            if (!loggedIn) { Notice.DropRequest(); }
        }
        // Commands are re-queried on every phase change, edge or not, since CanLogin, CanSignOut
        // and the others read the phase directly.
        Multi.StartAllAccountsCommand.NotifyCanExecuteChanged();
        LogInCommand.NotifyCanExecuteChanged();
        SignOutCommand.NotifyCanExecuteChanged();
        OpenAccountsCommand.NotifyCanExecuteChanged();
        UpdateNotice.Refresh();
        // Kept in step with Handles on every phase change.
        Social.HandleSwitching = Handles.Switching;
        if (launchingChanged) { OnPropertyChanged(nameof(IsLaunching)); }
        if (loggedInChanged) { OnPropertyChanged(nameof(LoggedIn)); }
        if (loggedInChanged || launchingChanged)
        {
            OnPropertyChanged(nameof(ShowInstallCard));
            RefreshSetupCard();
            OnPropertyChanged(nameof(ShowFriendsCard));
            OnPropertyChanged(nameof(ShowLaunchCard));
        }
        if (inGameChanged)
        {
            // Each of these reads GameOpen, so all are raised when the in-game value flips.
            foreach (var name in new[] { nameof(GameOpen), nameof(PlayText), nameof(PlayName), nameof(PlayEnabled), nameof(ChatRoomsTip), nameof(GroupsTip) })
            {
                OnPropertyChanged(name);
            }
            RaiseGameFriends();
        }
    }

    private void ResetProgress(string title, string text)
    {
        // The elapsed clock counts from here, and ElapsedText shows 0s before the first tick.
        _launchStarted = DateTime.UtcNow;
        ElapsedText = "0s";
        ProgressTitle = title;
        ProgressText = text;
        // Starts at 0.01, and since OnProgress only ever raises the fraction, a later report of
        // 0.01 or less leaves the bar where it is.
        ProgressFraction = 0.01;
        // Cleared so a new run's first report without a patch isn't folded into the upper half.
        _updatedFirst = false;
        TrackTimeLeft(null);
        _elapsedTimer.Start();
    }

    /// <summary>
    /// ResetProgress runs first, then a new token source is made; EndCancellable has to follow to
    /// dispose it and clear CanCancel.
    /// </summary>
    private CancellationToken BeginCancellable(string title, string text)
    {
        ResetProgress(title, text);
        // Replaces the field, so LoggingIn and CancelLaunch see this run's source.
        _launchCts = new CancellationTokenSource();
        CanCancel = true;
        return _launchCts.Token;
    }

    /// <summary>
    /// Stops the clock, clears the estimate, turns off Cancel and disposes the source; the field is
    /// nulled so LoggingIn reads false and CancelLaunch does nothing afterwards.
    /// </summary>
    private void EndCancellable()
    {
        _elapsedTimer.Stop();
        TrackTimeLeft(null);
        CanCancel = false;
        _launchCts?.Dispose();
        _launchCts = null;
    }

    private void OnProgress(LaunchProgress p)
    {
        // A notice returns before the bar, the estimate or the progress log are touched.
        if (p.Kind == LaunchProgressKind.Notice)
        {
            Log.Information("progress: notice: {Detail}", p.Detail);
            Notice.Show(p.Detail, "InformationOutline", NoticeTarget.None, null, 0, false);
            return;
        }
        // Blank detail keeps the previous text.
        if (!string.IsNullOrWhiteSpace(p.Detail)) { ProgressText = p.Detail; }
        // A negative fraction carries no amount, so only the text and the estimate change.
        if (p.Fraction >= 0)
        {
            if (p.Patch is not null) { _updatedFirst = true; }
            // Fold the before-the-patch fraction beneath the patch's own one and never let the shown value fall.
            var overall = _updatedFirst && p.Patch is null ? 0.5 + 0.5 * p.Fraction : p.Fraction;
            // After 0.7 is shown, a report of 0.6 changes nothing, and a report of 1.3 shows as 1.
            if (overall > ProgressFraction) { ProgressFraction = Math.Min(overall, 1); }
        }
        // Called for every non-notice report, so a report with no patch clears the estimate.
        TrackTimeLeft(p.Patch);
        _progressLog.Write(p);
        // A failure freezes the elapsed clock but leaves the last text and fraction shown.
        if (p.Kind is LaunchProgressKind.Failed)
        {
            _elapsedTimer.Stop();
        }
    }

    // Feeds the ETA from the patch's own fraction.
    private void TrackTimeLeft(PatchProgress? patch)
    {
        // A patch fraction below zero leaves the estimate as it was rather than clearing it.
        if (patch is null) { _timeLeft.Clear(); return; }
        if (patch.Fraction >= 0) { _timeLeft.Update(patch.Fraction, patch.Phase); }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelLaunch()
    {
        // A press with no source, or after the source was already cancelled, does nothing.
        var cts = _launchCts;
        if (cts is null || cts.IsCancellationRequested) { return; }
        // Cancel is turned off and the text changed before the token fires, so the button can't be
        // pressed twice.
        CanCancel = false;
        ProgressText = "Cancelling...";
        cts.Cancel();
    }

    // Minimize-to-tray applies to every screen but with the game open.
    public bool MinimizeGoesToTray => _settings.Current.MinimizeToTray && !GameOpen;

    // Whether the close button sends the window to the tray rather than closing. Logged in only.
    public bool KeepInTrayOnClose => LoggedIn && _settings.Current.KeepSignedInInTray;

    // The close button's tooltip; null when the plain close applies.
    public string? CloseTooltip => KeepInTrayOnClose ? "Close to the tray (you'll stay logged in to PlayOnline)"
        : LoggedIn && Session.Phase != SessionPhase.InGame ? "Close and log out of PlayOnline"
        : null;

    /// <summary>
    /// Falls back to "Close" when the tooltip is null.
    /// </summary>
    public string CloseName => CloseTooltip ?? "Close";

    private void CloseChanged()
    {
        // Both read LoggedIn, the phase and the tray setting, so they are raised together.
        OnPropertyChanged(nameof(CloseTooltip));
        OnPropertyChanged(nameof(CloseName));
    }

    public bool TrayTipShown => _settings.Current.TrayTipShown;

    public void MarkTrayTipShown()
    {
        // Saved once; TrayTipShown reads it from the current settings.
        _settings.SaveChange(s => s.TrayTipShown = true);
    }

    // Shown is whether the notice appears, flashed is whether the window also asks for attention.
    private void Alert(NoticeKind kind, string? sender, string text, string icon = "mail", bool stays = false, int request = 0)
    {
        // Shows and flashes are decided apart per kind, so a kind can flash without a notice or
        // show without a flash; with both off, nothing happens.
        var shown = NoticeRules.Shows(_settings.Current, kind);
        var flashed = NoticeRules.Flashes(_settings.Current, kind);
        // A null sender aims the notice at the Friends window, otherwise at that sender's chat.
        if (shown) { Notice.Show(text, icon, sender is null ? NoticeTarget.Friends : NoticeTarget.Chat, sender, request, stays); }
        if (shown || flashed) { RequestAttention?.Invoke(shown, flashed); }
    }

    // Whether there is anything for the window to call out.
    public bool WantsAttention => Social.UnseenCount > 0 || (NoticeRules.Flashes(_settings.Current, NoticeKind.GroupChat) && Social.GroupChatUnread > 0);

    // A group chat line takes the group chat notice rule.
    private void OnGroupChatLine(string group, string who, string text, int count)
    {
        // Follows the same show and flash rule as Alert, under the group chat kind.
        var shown = NoticeRules.Shows(_settings.Current, NoticeKind.GroupChat);
        var flashed = NoticeRules.Flashes(_settings.Current, NoticeKind.GroupChat);
        if (shown)
        {
            // A count of one shows the line itself; otherwise only the count, so 3 reads as three
            // new lines in the group.
            Notice.Show(count == 1 ? $"{who} in {group}: {TextBits.Preview(text, 60)}" : $"{count} new lines in {group}", "Forum", NoticeTarget.GroupChat, null, 0, false);
        }
        if (shown || flashed) { RequestAttention?.Invoke(shown, flashed); }
    }

    // A clicked group's chat: shown if already open for that group, otherwise joined.
    private void OpenGroupChat(GroupsViewModel.GroupItem g)
    {
        // Group chats are refused during a multi-run and while the game is open.
        if (Multi.Running || GameOpen) { return; }
        // When the group has dropped off the list, nothing is opened.
        var group = Social.Last.GroupList.FirstOrDefault(x => x.Id == g.Id);
        if (group is null) { return; }
        // Group ids compare without regard to case.
        if (Social.GroupChat.Open && string.Equals(Social.GroupChat.GroupId, group.Id, StringComparison.OrdinalIgnoreCase))
        {
            _windows.ShowGroupChat(Social.GroupChat);
            return;
        }
        // Handles are refreshed before Handles.OpenGroup runs the join as its callback.
        ShowHandles();
        Handles.OpenGroup(group, () =>
        {
            // A failed join is reported in a dialog, with no retry.
            if (Social.GroupChat.Join(group))
            {
                _windows.ShowGroupChat(Social.GroupChat);
            }
            else
            {
                _dialogs.Info("Group Chat", "Unable to join Group Chat.");
            }
        });
    }

    /// <summary>
    /// Builds the log-in request from the profile, its credentials and one-time password; a
    /// non-null stillLean marks the request lean and is also passed on as its check. Only the
    /// result's Code comes back, read by the callers as zero for success.
    /// </summary>
    internal async Task<int> ConnectProfileAsync(Account profile, PolAccount pol, SquareEnixAccount squareEnix, string? otp, IProgress<LaunchProgress> progress, CancellationToken token, Func<bool>? stillLean = null, CommandLineTarget? commandLine = null)
    {
        // The command-line target's own launch choices apply to its own account only.
        var mine = commandLine?.Account.Id == profile.Id ? commandLine : null;
        // EnsureHomeSlot is called for the profile on each log-in.
        return (await _launch.LogInAsync(new(profile, pol, squareEnix, otp, Accounts.EnsureHomeSlot(profile), stillLean is not null,
            mine?.Profile, progress, PromptHandleName, stillLean, Platform: mine?.Platform, Character: mine?.Character, World: mine?.World), token)).Code;
    }

    /// <summary>
    /// Log in is off during a launch, a multi-run, a self-update or an account check.
    /// </summary>
    private bool CanLogin() => !IsLaunching && !Multi.Running && !UpdatingNow && !_accountCheck.Running;

    // Keeps the count of refused passwords up to date after a log-in the server answered.
    private void NoteLogin(string polId, int code)
    {
        try
        {
            // The code and the session's last refusal reason are judged together; other verdicts
            // leave the count alone.
            switch (AccountCheckRules.Judge(code, _pol.LastRefusalReason))
            {
                case AccountCheckVerdict.Accepted: _refused.Clear(polId); break;
                case AccountCheckVerdict.Refused: _refused.Add(polId); break;
                case AccountCheckVerdict.Locked: _refused.MarkLocked(polId); break;
            }
        }
        catch (Exception ex)
        {
            // The refused-attempt count isn't load-bearing: log in regardless.
            Log.Warning(ex, "Could not update the count of refused passwords");
        }
    }

    // The login in progress, which Cancel launch and sign-out wait on.
    private Task? _connectTask;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private Task LogInAsync() => _connectTask = ConnectSocialAsync();

    /// <summary>
    /// Lets another flow register its own source and task, so LoggingIn and CancelLogInAsync cover
    /// that log-in too.
    /// </summary>
    internal void HoldLogIn(CancellationTokenSource cts, Task done)
    {
        _launchCts = cts;
        _connectTask = done;
    }

    /// <summary>
    /// Passed into the child flows so they can close the app with a reason.
    /// </summary>
    internal void RaiseExit(string why) => RequestExit?.Invoke(why);

    // True while a login started through a cancellable source is still running.
    public bool LoggingIn => _launchCts is not null && _connectTask is { IsCompleted: false };

    // Cancels the login and waits for it to unwind, at most fifteen seconds.
    public async Task CancelLogInAsync()
    {
        // The wait ends at whichever finishes first; a log-in still running after fifteen seconds
        // is left running and this returns.
        _launchCts?.Cancel();
        var task = _connectTask;
        if (task is not null) { await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(15))); }
    }

    public NewsViewModel News { get; }
    public AccountsViewModel Accounts { get; }
    public MultiRunViewModel Multi { get; }
    internal LeanStartViewModel Lean { get; }
    public bool LeanTipShown => Lean.TipShown;
    public string LeanTipText => "Tip: Hold shift whilst starting the app to disable automatic log in!";
    public NoticeBanner Notice { get; }
    public UpdateBanner UpdateNotice { get; }

    // Refuses a restart while a login, update, game start or session teardown is running.
    private string? RestartBlocked()
    {
        // LoggingIn also covers a log-in registered through HoldLogIn, even while the phase
        // doesn't say LoggingIn.
        var busy = LoggingIn || Session.Phase is SessionPhase.LoggingIn or SessionPhase.UpdatingGame or SessionPhase.StartingGame or SessionPhase.LoggingOut or SessionPhase.MultiRun or SessionPhase.MultiStopping;
        return busy ? RestartBlockedText : null;
    }

    internal const string RestartBlockedText = "Provenance is busy logging in, logging out, updating the game or starting and stopping games, so it can't restart to update yet. Try again once that's finished.";

    /// <summary>
    /// True while the self-update restart is busy; Play, Log in and the account check all read it.
    /// </summary>
    public bool UpdatingNow => _updateRestart.Busy;

    internal void RestartCancelled()
    {
        // The update hand-over is dropped before the restart is told it was cancelled.
        SelfUpdate.DropHandOver();
        _updateRestart.Cancelled();
    }

    /// <summary>
    /// Built from this build's own version text and the tag of any pending self-update.
    /// </summary>
    public string TitleBarText => VersionTag.TitleBarText(VersionTag.OwnText(), SelfUpdate.Tag);

    /// <summary>
    /// Raised from outside when the self-update tag changes.
    /// </summary>
    internal void TitleChanged() => OnPropertyChanged(nameof(TitleBarText));
    public RepairButtonViewModel Repair { get; }
    public SocialViewModel Social { get; }

    /// <summary>
    /// A change also refreshes the setup and log-in cards through OnGameInstalledChanged.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowInstallCard))] private bool _gameInstalled;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowLaunchCard), nameof(ShowFriendsCard))] private bool _gameUp;
    /// <summary>
    /// Logged out and not launching, the cards go: install when the game is missing, setup when
    /// SetupCardWaits holds, log-in otherwise.
    /// </summary>
    public bool ShowInstallCard => !GameInstalled && !IsLaunching && !LoggedIn;
    public bool ShowSetupCard => SetupCardWaits(Setup.Pending, GameInstalled, Accounts.HasProfile) && !IsLaunching && !LoggedIn;
    public bool ShowLogInCard => GameInstalled && !IsLaunching && !LoggedIn && !ShowSetupCard;
    /// <summary>
    /// While launching, friends show only once the game is up, and the launch card hides at the
    /// same moment; the two swap on GameUp.
    /// </summary>
    public bool ShowFriendsCard => LoggedIn && (!IsLaunching || GameUp);
    public bool ShowLaunchCard => IsLaunching && !GameUp;

    public bool GameOpen => Session.Phase == SessionPhase.InGame;
    public bool FriendsLocked => Social.FriendsLocked;
    public bool FriendsWaiting => FriendsLocked && !Social.GameFeedFault;

    public string ChatRoomsTip => GameOpen ? "You cannot access chat rooms whilst FINAL FANTASY XI is running." : "Access PlayOnline's chat rooms";
    public string GroupsTip => GameOpen ? "You cannot access group chats whilst FINAL FANTASY XI is running." : "Displays your PlayOnline group chats";

    private void RaiseGameFriends()
    {
        OnPropertyChanged(nameof(FriendsLocked));
        OnPropertyChanged(nameof(FriendsWaiting));
    }

    /// <summary>
    /// An open game wins over update-only, which wins over the plain label.
    /// </summary>
    public string PlayText => GameOpen ? "GAME OPEN" : Social.UpdateOnly ? "UPDATE" : "PLAY";
    public string PlayName => GameOpen ? "Game open" : "Play";
    /// <summary>
    /// Enabled only when Social allows play, the game isn't open and no self-update is busy.
    /// </summary>
    public bool PlayEnabled => Social.CanPlay && !GameOpen && !UpdatingNow;

    public SetupViewModel Setup { get; }

    partial void OnGameInstalledChanged(bool value) => RefreshSetupCard();

    private void RefreshSetupCard()
    {
        // The log-in card reads ShowSetupCard, so both are raised together.
        OnPropertyChanged(nameof(ShowSetupCard));
        OnPropertyChanged(nameof(ShowLogInCard));
        // Setup looks again each time its card is shown.
        if (ShowSetupCard) { Setup.Look(); }
    }

    private void OnSetupFinished(bool platformChanged)
    {
        PlayPlatform.Changed();
        Multi.Refresh();
        RefreshSetupCard();
        // A changed platform restarts the pre-start only with no session up and no launch running.
        if (platformChanged && !LoggedIn && !IsLaunching) { RestartPrestart(); }
    }

    // Lets a pre-start restart complete before starting a game.
    internal Task PrestartRestarted { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Passed to the settings window as its stop action, run on the thread pool, with failures only
    /// logged.
    /// </summary>
    private void StopPrestartLogged()
    {
        try
        {
            _pol.Prestarter.StopPrestart();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Stopping the pre-start failed");
        }
    }

    /// <summary>
    /// Runs on the thread pool, and each call replaces the stored task; the catch keeps that task
    /// from faulting, so awaiting it never throws.
    /// </summary>
    private void RestartPrestart()
        => PrestartRestarted = Task.Run(() =>
        {
            try
            {
                _pol.Prestarter.StopPrestart();
                _pol.Prestarter.Prestart();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Restarting the pre-start failed");
            }
        });

    private void RefreshInstallState()
    {
        // Read from the settings each time, so a redetected region is picked up.
        var region = _settings.DetectedRegion;
        GameInstalled = GameInstalledIn(region);
        Repair.SetRegion(region);
    }

    // The game counts as installed when the region's install folder holds the game's key file.
    internal static bool GameInstalledIn(PolRegion? region)
        => region is { } nonNull
            && PolPaths.TryGetInstallFolder(nonNull, GameProduct.Game) is { } folder
            && File.Exists(Path.Combine(folder, GameProduct.Game.KeyFile));

    [RelayCommand]
    private void LocateInstall()
    {
        // A cancelled picker ends the command with nothing changed.
        var folder = _dialogs.PickFolder("Find your FINAL FANTASY XI or PlayOnline folder");
        if (folder is null) { return; }
        var region = _settings.RegionOrDefault;
        // The folder is checked against the current region; a failure to record it is only logged,
        // and a returned problem is shown to the user.
        var problem = GameInstaller.LocateExisting(folder, region,
            ex => Log.Warning(ex, "Could not record the install folder {Folder}", folder));
        if (problem is not null)
        {
            _dialogs.Error("Couldn't use that folder", problem);
            return;
        }
        // The region is redetected before the install state is read again, so a folder that
        // changes the region is seen.
        _settings.RedetectRegion();
        RefreshInstallState();
        // The dialog follows GameInstalled as read again, not whether the folder was accepted.
        if (GameInstalled) { _dialogs.Info("Install found", "FINAL FANTASY XI is now set up in Provenance."); }
        else { _dialogs.Error("Game not found", "Provenance still can't find FINAL FANTASY XI in that folder. Choose the folder FINAL FANTASY XI is in, or install the game."); }
    }

    [RelayCommand]
    private void DownloadInstall()
    {
        // The installer holds pre-starts through the session's prestarter while it runs.
        var install = new InstallViewModel(_dialogs, _settings.DetectedRegion, _pol.Prestarter.HoldPrestarts);
        // The install's completion is handled on the UI thread: redetect the region, save the
        // new-install options, read the install state, then apply the address switch on the thread
        // pool.
        install.Installed += () => _ui.Run(() =>
        {
            _settings.RedetectRegion();
            _settings.SaveChange((Action<LauncherSettings>)PolOptions.NewInstall);
            RefreshInstallState();
            Task.Run(ApplyLargeAddressAware);
        });
        _windows.ShowInstall(install);
    }

    /// <summary>
    /// Passes the session's block so the switch isn't applied while the session forbids it.
    /// </summary>
    private void ApplyLargeAddressAware()
        => LargeAddressAwareSwitch.Apply(_settings, "after the install", _pol.Prestarter.HoldPrestarts, Session.LargeAddressAwareBlocked);

    /// <summary>
    /// Reads the selected profile's auto-login and saved-credentials state.
    /// </summary>
    private bool LogsInAtStart(bool suppressed)
        => LoginAtStart(Accounts.AutoLogin, suppressed, Accounts.HasSavedCredentials);

    // The profile's own auto-login option, less a suppression, and only with saved credentials.
    internal static bool LoginAtStart(bool autoLogin, bool suppressed, bool hasSavedCredentials)
        => (autoLogin && !suppressed) && hasSavedCredentials;

    /// <summary>
    /// All three must hold: setup pending, the game installed and a profile present.
    /// </summary>
    internal static bool SetupCardWaits(bool pending, bool gameInstalled, bool hasProfile)
        => pending && gameInstalled && hasProfile;

    /// <summary>
    /// A start-all is never run while the setup card is waiting.
    /// </summary>
    private bool StartsAllAtOpen(bool suppressed)
        => !ShowSetupCard && MultiAccountRules.StartsAtOpen(_settings.Current, suppressed);

    // Whether this start runs the lean log-in.
    internal bool StartsLean(bool suppressed)
    {
        // Without a command line, a lean start needs no start-all, an auto log-in, a selected
        // profile, no setup card and the lean start wanting it; with one, only Lean.Ready counts.
        if (CommandLine is null)
        {
            return !StartsAllAtOpen(suppressed) && LogsInAtStart(suppressed) && Accounts.SelectedProfile is not null && !ShowSetupCard && Lean.Wanted;
        }
        return Lean.Ready;
    }

    // Set before the window opens, when launched with arguments.
    public CommandLineTarget? CommandLine { get; set; }

    public const string CommandLineTitle = "Provenance";
    public const string CommandLineNotInstalled = "FINAL FANTASY XI isn't installed yet. Open Provenance to install it.";
    public const string CommandLineSetupFirst = "Provenance needs setting up first. Open it and finish the setup, then try again.";
    /// <summary>
    /// The reason RaiseExit passes when a command-line or restart log-in ends without getting in.
    /// </summary>
    private const string CommandLineDidntGetIn = "the command-line login didn't get in";

    // Why a command-line log-in can't go ahead yet, or null when none applies.
    internal static string? CommandLineNotReady(bool gameInstalled, bool setupPending)
    {
        if (!gameInstalled) { return CommandLineNotInstalled; }
        // A profile is taken as present, so with the game installed only a pending setup blocks a
        // command-line log-in.
        return SetupCardWaits(setupPending, gameInstalled, hasProfile: true) ? CommandLineSetupFirst : null;
    }

    // Set before the window opens only when the process started as a restart.
    internal RestartTarget? Restarting { get; set; }

    /// <summary>
    /// Set in the constructor from the arguments or their defaults, and read with the
    /// null-forgiving operator in RestartGoAsync.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? RestartWait { get; set; }
    internal Func<Task<bool>>? RestartOnline { get; set; }

    internal const string RestartWaitTitle = "Logging back in";
    /// <summary>
    /// Counts failed online checks and failed retries in one restart; reset when a log-in run ends
    /// without a retry.
    /// </summary>
    private int _restartFailures;

    // Whether PlayOnline's login address resolves.
    private static async Task<bool> PlayOnlineResolvesAsync()
    {
        try
        {
            // Any address counts as online; a socket or argument failure counts as offline, and
            // other exceptions reach the caller.
            return (await Dns.GetHostAddressesAsync("wh000.pol.com")).Length > 0;
        }
        catch (Exception error) when (error is System.Net.Sockets.SocketException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// DateTime.Now is passed, so a wait ending at 14:05 local time reads as trying again at 14:05.
    /// </summary>
    internal static string RestartWaitText(DateTime when) => $"Trying again at {when:HH:mm}.";

    /// <summary>
    /// Does nothing outside a restart; otherwise tells RestartStart the restart's pol.exe pid is
    /// done with.
    /// </summary>
    private void RestartDone()
    {
        var target = Restarting;
        if (target is null) { return; }
        RestartStart.Done(target.PolPid);
    }

    private async Task<bool> RestartGoAsync(RestartTarget restart)
    {
        // The target's drop count is handed to the session, and the intro movie is skipped for
        // every restarted log-in.
        _pol.QuickDrops = restart.QuickDrops;
        _pol.SkipMovie = true;
        while (true)
        {
            // The first pass uses the target's drop count; once anything has failed, the failure
            // count sets the delay instead. A zero delay goes straight to the online check.
            var wait = Restart.Delay(_restartFailures > 0 ? _restartFailures : restart.QuickDrops);
            if (wait > TimeSpan.Zero)
            {
                // The restart record is closed before the wait starts.
                RestartDone();
                Log.Information("Logging account {Account} back in after a wait of {Minutes} minute(s)", restart.Target.Account.Id, wait.TotalMinutes);
                var token = BeginCancellable(RestartWaitTitle, RestartWaitText(DateTime.Now + wait));
                try
                {
                    // The wait shows on the progress card, and its Cancel ends the restart with
                    // false.
                    await RestartWait!(wait, token);
                }
                catch (OperationCanceledException)
                {
                    // The finally runs EndCancellable before this return completes.
                    return false;
                }
                finally
                {
                    EndCancellable();
                }
                // Whatever changed during the wait is read again here, once.
                var why = RestartStart.StillWanted(_settings.Current, restart.Target.Account.Id, SessionRecords.GameRunningFor);
                if (why is not null)
                {
                    Log.Information("Nothing to log back in for pol.exe {Pid} any more: {Why:l}", restart.PolPid, why);
                    return false;
                }
            }
            // Each pass that finds the service unreachable adds a failure and loops, so the next
            // wait is based on the new count.
            if (await RestartOnline!()) { return true; }
            _restartFailures++;
            Log.Information("PlayOnline can't be reached, so the login waits");
        }
    }

    private static void StopRestarts(string profileId)
    {
        try
        {
            // Failures to write the stop are logged, and the log-in carries on.
            Restart.Stop(profileId);
            Log.Information("Account {Account} won't be logged back in again until it's been logged in by hand", profileId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warning(error, "Could not stop the restarts for account {Account}", profileId);
        }
    }

    // Logs in to the account the command line named, through the same command the card's button runs.
    internal void StartFromCommandLine()
    {
        // The pending start is dropped before the target is read, even when there is none.
        _launch.DropAhead();
        var launched = CommandLine;
        if (launched is null) { return; }
        Log.Information("Logging in to {Account} from the command line", launched.Account.Id);
        Accounts.SelectForLaunch(launched.Account);
        // Runs through the command so CanLogin still applies.
        LogInCommand.Execute(null);
    }

    public void Startup(bool autoLoginSuppressed)
    {
        // Orphaned session records are ended before any start.
        _pol.Records.EndOrphans();
        if (CommandLine is not null)
        {
            StartFromCommandLine();
            return;
        }
        // The pre-start runs only without a command line.
        _pol.Prestarter.Prestart();
        if (StartsAllAtOpen(autoLoginSuppressed))
        {
            _launch.DropAhead();
            // A start-all with no installed game does nothing more.
            if (!GameInstalled) { return; }
            Log.Information("Starting all accounts automatically");
            Multi.StartAtOpen();
        }
        else if (!LogsInAtStart(autoLoginSuppressed))
        {
            _launch.DropAhead();
        }
        else
        {
            Log.Information("Logging in to {Account} automatically", Accounts.SelectedProfile?.Id);
            // AtOpen is set only while Execute runs, so only the part of the log-in before its
            // first await sees it.
            Lean.AtOpen = true;
            try { LogInCommand.Execute(null); }
            finally { Lean.AtOpen = false; }
        }
    }

    internal void OnSnapshot(PolSocialSnapshot snap)
    {
        // Timed only for the first load, while Social still holds the empty snapshot.
        var timer = Social.Last == PolSocialSnapshot.Empty ? new StepTimer("First friends and messages load") : null;
        _ui.Run(() =>
        {
            timer?.Lap("wait for the UI thread");
            // Each branch returns, so a snapshot goes to one taker: the account check first, then
            // nothing without a pid, then the multi-run, then the game feed, then the lean start,
            // then the lists.
            if (_accountCheck.Capture(snap)) { return; }
            if (_pol.Pid is null) { return; }
            if (Multi.Running) { Multi.RunSnapshot = snap; return; }
            // A snapshot with sampler data is treated as the game's feed.
            if (snap.Sampler.Length > 0)
            {
                try { Social.ApplyGame(snap); }
                catch (Exception ex) { Log.Error(ex, "Updating friends in the game failed"); }
                return;
            }
            if (Lean.Hold(snap)) { return; }
            try
            {
                Social.AccountName = Accounts.SelectedProfile?.DisplayName ?? "PlayOnline";
                // The account name is set before the snapshot is applied; with no selected profile
                // it falls back to a fixed name.
                Social.Apply(snap);
                timer?.Lap("apply");
                // After the lists apply, so the matching name is shown before anything goes back to disk.
                Accounts.LearnIdentity(snap);
                timer?.Lap("learn identity");
            }
            catch (Exception ex) { Log.Error(ex, "Updating friends and messages failed"); }
        });
    }

    // Starts a message to a friend.
    public void OpenChatWith(FriendItem friend)
    {
        // Refused during a multi-run or while friends are locked.
        if (Multi.Running || FriendsLocked) { return; }
        Social.OpenConversation(friend);
    }

    // Opens what the current notice points at.
    public void OpenNotice()
    {
        // The notice is taken off the banner before it is checked, so even one that opens nothing
        // is cleared.
        var notice = Notice.Take();
        if (notice is null || !notice.Opens) { return; }
        if (notice.Target == NoticeTarget.GroupChat)
        {
            // A group chat notice shows the window only if the chat is still open.
            if (Social.GroupChat.Open) { _windows.ShowGroupChat(Social.GroupChat); }
            return;
        }
        // A request, or any notice aimed at the Friends window, opens the requests view in the
        // Friends window.
        if (notice.Request > 0 || notice.Target == NoticeTarget.Friends)
        {
            if (Multi.Running || FriendsLocked) { return; }
            Social.ShowRequests();
            OpenSocial();
            return;
        }
        if (FriendsLocked) { return; }
        // The friend named on the notice may no longer be on the list: the Friends window opens instead.
        if (notice.Sender is { } who && Social.Friends.FirstOrDefault(f => f.Name == who) is { } friend)
        {
            OpenChatWith(friend);
        }
        else
        {
            OpenSocial();
        }
    }

    internal string FriendsWindowTitle => "Friends";

    internal void OpenSocial()
    {
        // Waiting friends, locked with no game feed fault, keep the window shut.
        if (Multi.Running || FriendsWaiting) { return; }
        _windows.ShowFriends(Social);
    }

    internal void OpenGroups()
    {
        if (Multi.Running || GameOpen) { return; }
        _windows.ShowGroups(Social);
    }

    [RelayCommand]
    private void ToggleFriends()
    {
        if (Multi.Running || FriendsWaiting) { return; }
        // A press closes the window when it is shown and opens it otherwise.
        if (!_windows.CloseIfShown(SecondWindow.Friends)) { OpenSocial(); }
    }

    [RelayCommand]
    private void ToggleGroups()
    {
        if (Multi.Running || GameOpen) { return; }
        if (!_windows.CloseIfShown(SecondWindow.Groups)) { OpenGroups(); }
    }

    [RelayCommand]
    private void ToggleChatRooms()
    {
        if (Multi.Running || GameOpen) { return; }
        if (!_windows.CloseIfShown(SecondWindow.ChatRooms)) { OpenChatRooms(); }
    }

    // Set while the PlayOnline chat rooms window is open.
    [ObservableProperty] private bool _chatRoomsOpen;

    internal void OpenChatRooms()
    {
        if (Multi.Running || GameOpen) { return; }
        // The chat password save and drop come from the session's credentials; the close callback
        // clears ChatRoomsOpen.
        _windows.ShowChatRooms(Social, _pol.Credentials.SaveChatPassword, _pol.Credentials.DropChatPassword, SvgIcons.Emote, () => ChatRoomsOpen = false);
        ChatRoomsOpen = true;
    }

    // Saves the messages and flushes the group chat log.
    internal void SaveMessages()
    {
        // A failure is logged and not rethrown, so leaving the app carries on.
        try
        {
            Social.SaveChat();
            Social.GroupChat.FlushLog();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The message log wasn't saved on the way out");
        }
    }

    internal bool ConfirmExit() => _windows.ConfirmDropProfileEditor("Exit");

    internal void CloseProfileEditor() => _windows.CloseProfileEditor();

    /// <summary>
    /// Sign out is available only in LoggedIn.
    /// </summary>
    private bool CanSignOut() => Session.Phase == SessionPhase.LoggedIn;

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private void SignOut()
    {
        if (Multi.Running || IsLaunching) { return; }
        // An open profile editor has to be given up first, or sign-out stops.
        if (!_windows.ConfirmDropProfileEditor("Log out", false)) { return; }
        EndSession(SessionEnd.LogOut);
    }

    // Settles the session's sends, releases the held session, restarts the pre-start and then ends the session either way.
    private void EndSession(SessionEnd end)
    {
        // Sends are settled before LoggingOut stops polling and closes the windows.
        Social.Messages.SettleSends(end);
        SetPhase(SessionPhase.LoggingOut);
        // The release and pre-start run on the thread pool; the finally always posts the move to
        // LoggedOut.
        Task.Run(() =>
        {
            try
            {
                // If StopHold throws, it is logged and the pre-start is still asked for (it refuses
                // while the session is held), and the finally still ends the phase.
                try { _pol.StopHold(); }
                catch (Exception ex) { Log.Warning(ex, "Releasing the held PlayOnline session failed"); }
                _pol.Prestarter.Prestart();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Restarting the pre-start failed");
            }
            finally
            {
                // Moves to LoggedOut only if nothing else changed the phase meanwhile.
                _ui.Post(() => { if (Session.Phase == SessionPhase.LoggingOut) { SetPhase(SessionPhase.LoggedOut); } });
            }
        });
    }

    /// <summary>
    /// Unlike EndSession this has no catch, so a failure reaches whoever awaits it.
    /// </summary>
    private Task ReleaseHeldSessionAsync() => Task.Run(() =>
    {
        _pol.StopHold();
        _pol.Prestarter.Prestart();
    });

    private async Task ConnectSocialAsync()
    {
        Log.Information("Log in pressed");
        // Taken and cleared at once, so a later press runs as a plain log-in; a retry puts it back
        // before calling itself.
        var commandLine = CommandLine;
        CommandLine = null;
        // With no selected profile, the user may add an account; declining ends the log-in.
        if (Accounts.SelectedProfile is null && !Accounts.TryAddAccount())
        {
            _launch.DropAhead();
            return;
        }
        if (ShowSetupCard)
        {
            _launch.DropAhead();
            return;
        }
        var profile = Accounts.SelectedProfile;
        if (profile is null)
        {
            _launch.DropAhead();
            return;
        }
        // Opened before the restart wait, and finished on each path that ends.
        var lean = Lean.Open(commandLine is not null);
        var restart = Restarting;
        if (restart is not null)
        {
            // A failed or cancelled restart wait closes the lean start and exits the app.
            if (!await RestartGoAsync(restart))
            {
                Lean.Finish(false);
                _launch.DropAhead();
                RaiseExit(CommandLineDidntGetIn);
                return;
            }
            // A profile using one-time passwords, with no saved credentials or with the agreement
            // not yet accepted closes the restart record before the log-in goes on.
            if (profile.UseOtp || !Accounts.HasSavedCredentials || !_settings.Current.AcceptedMemberAgreement) { RestartDone(); }
        }
        (PolAccount Pol, SquareEnixAccount SquareEnix, string? Otp)? details = null;
        try
        {
            // The finally closes the lean start and drops the pending start when no details come
            // back, including when the read throws.
            details = LogInDetails(profile, commandLine);
        }
        finally
        {
            if (details is null) { Lean.Finish(commandLine is null); _launch.DropAhead(); }
        }

        if (details is not { } read)
        {
            if (commandLine is not null) { RaiseExit(CommandLineDidntGetIn); }
            return;
        }

        Log.Information("Login details read for account {Profile}", profile.Id);
        // A lean log-in drops the handle notice only; a normal one starts the social side for the
        // profile first.
        if (lean) { DropHandleNotice(); }
        else { StartSocial(profile.Id); }
        Accounts.SessionProfileId = profile.Id;
        SetPhase(SessionPhase.LoggingIn);
        // A placeholder profile title gives the generic title.
        var token = BeginCancellable(AccountRules.IsPlaceholderName(Accounts.ProfileTitle) ? "Logging in to PlayOnline" : "Logging in to " + Accounts.ProfileTitle, "Starting PlayOnline...");
        var startAfter = false;
        var loggedIn = false;
        var gameRan = false;
        var again = false;
        string? lastFailure = null;
        // Progress captures the UI thread's context when created there, so its reports run there;
        // the last failure's detail is kept for judging the result.
        var progress = new Progress<LaunchProgress>(p =>
        {
            OnProgress(p);
            if (p.Kind is LaunchProgressKind.Failed) { lastFailure = p.Detail; }
        });
        try
        {
            try
            {
                // The lean start's check runs before the log-in reaches the service.
                var code = await ConnectProfileAsync(profile, read.Pol, read.SquareEnix, read.Otp, progress, token, Lean.BeforePol(profile.Id, token), commandLine);
                NoteLogin(read.Pol.PolId, code);
                // The restart's work is done once a plain login gets through.
                if (code == 0 && Restarting is null && HookFiles.Dir is not null) { Restart.Clear(profile.Id); }
                // Work queued on the UI thread during the log-in runs before the results are acted
                // on.
                await _ui.Flush();
                if (code == 0 && Lean.Running)
                {
                    (code, lastFailure, gameRan) = await Lean.AfterLogInAsync(profile.Id, token);
                }
                // A game that ran leaves the phase to the game start: the finally skips SetPhase.
                if (gameRan)
                {
                    return;
                }
                if (code == 0)
                {
                    ProgressFraction = 1;
                    loggedIn = true;
                    // Only a non-lean log-in with start-immediately set goes on to Play.
                    startAfter = !lean && Accounts.StartGameImmediately;
                }
                else if (Restarting is not null && !token.IsCancellationRequested && Restart.Judge(code, _pol.LastRefusalReason, lastFailure) == RestartEnd.TryAgain)
                {
                    CanCancel = false;
                    await ReleaseHeldSessionAsync();
                    _restartFailures++;
                    again = true;
                    Log.Information("The login didn't get in ({Code}), so it's tried again after a wait", code);
                }
                else
                {
                    CanCancel = false;
                    Lean.Finish(commandLine is null);
                    await ReleaseHeldSessionAsync();
                    // A failure judged final stops further restarts for this profile until a
                    // log-in by hand.
                    if (Restarting is not null && Restart.Judge(code, _pol.LastRefusalReason, lastFailure) == RestartEnd.GiveAndStop)
                    {
                        StopRestarts(profile.Id);
                    }
                    RestartDone();
                    // A pinned start naming another account leaves the start preference alone.
                    var atStart = commandLine is null || AccountsViewModel.ProfileAtStart(_settings.Current)?.Id == profile.Id;
                    // Auto-login is turned off only when the failure asks for it and this start is
                    // the one the settings log in at start.
                    var (what, howToFix, turnOff, edit) = AccountRules.LoginFailure(code, lastFailure, Accounts.AutoLogin && atStart);
                    if (turnOff) { Accounts.AutoLogin = false; }
                    // A code of -8 gets no dialog.
                    if (code != -8) { _dialogs.Error(what, howToFix, edit); }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled log-in only releases the session; the finally sets LoggedOut.
                await ReleaseHeldSessionAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The login failed");
                await ReleaseHeldSessionAsync();
                Lean.Finish(commandLine is null);
                RestartDone();
                _dialogs.Error("Couldn't log in", ErrorText.Of(ex, "Provenance ran into a problem while logging in. Try again, and if it keeps happening, press Open logs to see what went wrong."), true);
            }
        }
        finally
        {
            EndCancellable();
            // Every path but a game that ran ends in LoggedIn or LoggedOut.
            if (!gameRan) { SetPhase(loggedIn ? SessionPhase.LoggedIn : SessionPhase.LoggedOut); }
            if (!again) { Lean.Finish(commandLine is null || loggedIn); }
            _launch.DropAhead();
            // A retry keeps the restart state so RestartGoAsync continues from the failure count.
            if (!again)
            {
                RestartDone();
                Restarting = null;
                _restartFailures = 0;
            }
        }
        // The retry restores the command line and runs the whole log-in again, restart wait
        // included.
        if (again) { CommandLine = commandLine; await ConnectSocialAsync(); return; }
        // A command line start that didn't get in closes the app.
        if (commandLine is not null && !loggedIn) { RaiseExit(CommandLineDidntGetIn); return; }
        // Play runs only if its command allows it by now.
        if (startAfter && PlayCommand.CanExecute(null)) { await PlayCommand.ExecuteAsync(null); }
        // A lean log-in that got in finishes with its follow-up.
        if (lean && loggedIn) { await Lean.FollowUpAsync(); }
    }

    // Reads the credentials and one-time password a log-in needs, or null when the log-in can't go ahead.
    private (PolAccount Pol, SquareEnixAccount SquareEnix, string? Otp)? LogInDetails(Account profile, CommandLineTarget? commandLine)
    {
        // An account with no saved login gets its settings window first.
        if (!Accounts.HasSavedCredentials && !Accounts.EditAccount(profile, true))
        {
            return null;
        }

        PolAccount pol;
        SquareEnixAccount squareEnix;
        // The agreement is asked before the account is loaded; either failing ends the read with
        // null.
        if (EnsureMemberAgreement() && Accounts.LoadForLogIn(profile) is var accountFields && accountFields is not null)
        {
            (pol, squareEnix) = accountFields.Value;
        }
        else
        {
            return null;
        }

        var mine = commandLine?.Account.Id == profile.Id ? commandLine : null;
        // Claim is given a way to ask for the one-time password and a way to start ahead, with the
        // command line's platform and profile only when it names this account.
        var drag = _launch.Claim(profile, () => Accounts.AskOtp(profile, squareEnix), () => _launch.StartAhead(profile, mine?.Platform, mine?.Profile));
        if (drag.InUse is { } inUse)
        {
            // A restart reports an account in use to the log only.
            if (Restarting is null) { _dialogs.Error("Account in use", inUse); }
            else { Log.Information("Nothing to log back in any more: {Why:l}", inUse); }
        }
        var otp = drag.Otp;
        // A null password or an account in use ends the log-in, so Claim has to return a non-null
        // value even for an account without one-time passwords.
        if (otp is null || drag.InUse is not null) { return null; }
        return (pol, squareEnix, otp);
    }

    // Whether the login may start: the PlayOnline Member Agreement has to be accepted first.
    internal bool EnsureMemberAgreement()
    {
        // A declined agreement leaves a notice saying why nothing logged in.
        if (AcceptsMemberAgreement()) { return true; }
        Notice.Show("You're not logged in, because you didn't accept the PlayOnline Member Agreement.", "InformationOutline", NoticeTarget.None, null, 0, false);
        return false;
    }

    private bool AcceptsMemberAgreement()
    {
        if (_settings.Current.AcceptedMemberAgreement) { return true; }
        // An unsupported region counts as accepted, with no dialog.
        if (!PolPaths.Supported(_settings.DetectedRegion)) { return true; }
        if (!_dialogs.AskAgreement(Viewer.Strings())) { Log.Information("Member Agreement declined: not logging in"); return false; }
        // Saved once accepted, so later log-ins skip the dialog.
        _settings.SaveChange((LauncherSettings s) => s.AcceptedMemberAgreement = true);
        return true;
    }

    // Asks for a handle name when a new account has none.
    private string? PromptHandleName() => _ui.Run(() =>
    {
        // Runs on the UI thread and returns the name to the log-in that asked; the lean start is
        // told a handle was asked for.
        Lean.HandleAsked();
        var name = _dialogs.Ask("Create PlayOnline handle",
            "This PlayOnline account doesn't have a handle yet, and FINAL FANTASY XI needs one to log in.\n\nA handle is your name on PlayOnline, and other players can see it. You can rename it later.\n\nEnter 1 to 15 English letters, numbers or symbols:", "", 15, false, HandleList.NameProblem);
        // Cancelling either the entry or the confirmation returns null.
        if (name is null) { return null; }
        if (!_dialogs.Confirm("Create PlayOnline handle", $"Create the handle {name}? Other players will see it, and you can rename it later by editing your profile.", "CREATE")) { return null; }
        return name;
    });

    /// <summary>
    /// A busy self-update makes Play do nothing.
    /// </summary>
    [RelayCommand]
    private Task PlayAsync() => UpdatingNow ? Task.CompletedTask : GameStart.PlayAsync();

    internal GameStart GameStart { get; }

    internal void StartSocial(string profileId, string? storeRoot = null)
    {
        // The social side starts for the profile, handles are reset for a new log-in and any
        // handle notice is dropped.
        Social.Start(profileId, storeRoot);
        Handles.NewLogin();
        DropHandleNotice();
    }

    internal HandlesViewModel Handles { get; }

    internal ViewerResources Viewer { get; }

    private void ShowHandles()
    {
        Handles.Refresh();
        // Social's switching flag follows Handles after each refresh.
        Social.HandleSwitching = Handles.Switching;
    }

    private bool CanOpenAccounts() => !Multi.Running;

    [RelayCommand(CanExecute = nameof(CanOpenAccounts))]
    private void OpenAccounts()
    {
        _windows.ShowAccounts(Accounts);
        // The multi-run list is refreshed after the accounts window is shown.
        Multi.Refresh();
    }

    [RelayCommand]
    private void OpenSettings() => OpenSettingsAt(SettingsTab.General);

    private void OpenSettingsAt(SettingsTab tab)
    {
        // Kept to compare after the window closes.
        var platformBefore = _settings.Current.ThirdPartyHookPlatform;

        ShowHandles();
        var settings = new SettingsViewModel(_dialogs, _settings, _feeds, Session, _pol.Prestarter.HoldPrestarts, null, () => Task.Run(StopPrestartLogged), Handles, null, null);
        var platformPicked = false;
        // Picking a hook marks the platform picked and updates Play's platform at once.
        settings.Hooks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SettingsViewModel.Hooks.Hook)) { return; }
            platformPicked = true;
            PlayPlatform.Changed();
        };
        Handles.Opened();
        // The view model is disposed and Handles told it closed as soon as ShowSettings returns,
        // even if it throws.
        try { _windows.ShowSettings(settings, tab); }
        finally { settings.Dispose(); Handles.Closed(); }

        // A picked platform completes the setup step.
        if (platformPicked) { Setup.Done(); }
        if (settings.Hooks.RestartWanted)
        {
            // A wanted restart ends the method here, skipping the refreshes below.
            RequestRestart?.Invoke();
            return;
        }
        CloseChanged();
        Multi.Refresh();
        // The pre-start is restarted for a new platform only with no session up.
        if (_settings.Current.ThirdPartyHookPlatform != platformBefore && !LoggedIn && !IsLaunching) { RestartPrestart(); }
    }

    public PlayPlatform PlayPlatform { get; }

    public IReadOnlyList<MenuAction> HandleMenu()
    {
        ShowHandles();
        // The two callbacks show the handle notice kept up or not.
        return Handles.SwitchMenu(text => ShowHandleNotice(text, true), text => ShowHandleNotice(text, false));
    }

    internal const string HandleSwitchingText = "Switching your handle, please wait...";

    // The notice shown while a handle switch runs.
    private Notice? _handleNotice;

    private void ShowHandleNotice(string text, bool stays)
    {
        Notice.Show(text, "AlertCircleOutline", NoticeTarget.None, null, 0, stays);
        // The notice just shown is remembered so DropHandleNotice removes that one only.
        _handleNotice = Notice.Current;
    }

    private void DropHandleNotice()
    {
        Notice.Drop(_handleNotice);
        // Cleared so a later drop doesn't remove it twice.
        _handleNotice = null;
    }

    // Opens a web link in the player's browser. Only http and https links are opened.
    [RelayCommand]
    private void OpenLink(string? url)
    {
        // Only an absolute http or https address is opened; anything else is dropped, and is
        // logged unless it was blank.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            if (!string.IsNullOrWhiteSpace(url)) { Log.Warning("Not opening a link that is not a web link: {Url}", url); }
            return;
        }
        try
        {
            Explorer.OpenLink(uri);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Url}", uri.AbsoluteUri);
            // A failure to open shows the full address so the user can copy it.
            _dialogs.Error("Couldn't open the link", $"Windows didn't open the link. You can copy it from here: {uri.AbsoluteUri}");
        }
    }
}
