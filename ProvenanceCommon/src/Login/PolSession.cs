/*
 * Holds at most one pol process for a login and follows it through Play to its end. A login may
 * begin early through StartAhead. ConnectAsync then takes the matching early login or starts
 * fresh: Prepare checks the region, files and key and updates the viewer, possibly starting
 * Windower or Ashita during the update. Finish holds the viewer build and starts or takes pol, and
 * WaitForLogin reads the hook log until a social snapshot appears. Afterwards Poll, GoFull,
 * SignalPlay, WaitForPlayAnswerAsync, StopHold, GameExited and ReleasePlayedSession share Pid,
 * _polStamp, _polProc and _played, mostly under _gate, while early logins live under _aheadGate.
 */
namespace Provenance.Common.Login;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Provenance.Common.Credentials;
using Provenance.Common.Game;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Hook;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Common.Patcher;
using Provenance.Common.Logging;
using Provenance.Common.Progress;
using Serilog;

public sealed partial class PolSession : IDisposable
{
    /// <summary>
    /// Upper bound on how long CloseAhead waits for retired early logins, so Dispose carries on
    /// even if one is slow to stop.
    /// </summary>
    private static readonly TimeSpan AheadCloseWait = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Given to _pol.End in milliseconds by StopHold after the stop file is requested; the warning
    /// there logs it in whole seconds.
    /// </summary>
    internal static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The single early login currently running, if any; read and swapped only under _aheadGate.
    /// </summary>
    private AheadLogin? _ahead;
    /// <summary>
    /// Set by CloseAhead so that StartAhead starts nothing once the session is being disposed.
    /// </summary>
    private bool _aheadClosed;
    private readonly ISettingsService _settings;
    private readonly Watcher _watcher;
    private readonly OurPol _pol;
    private readonly SnapshotWatcher _snapshots;
    /// <summary>
    /// Reader of the current pid's hook log: cleared by ConnectCore, set by WaitForLogin, and
    /// reused by LogOf only while its path is that pid's.
    /// </summary>
    private HookLog? _hookLog;
    /// <summary>
    /// Language from the last ViewerStarted event, passed to HookExitText when turning hook events
    /// into end texts.
    /// </summary>
    private int? _viewerLanguage;
    /// <summary>
    /// True from SignalPlay until the game ends or is let go; while set, StopHold returns without
    /// touching pol and ConnectAsync refuses.
    /// </summary>
    private bool _played;
    private ProcessStamp? _polStamp;
    /// <summary>
    /// Process object of the held pid, opened in AdoptPid so the exit code can still be read after
    /// the pid stops running.
    /// </summary>
    private Process? _polProc;
    private int? _pid;
    private (ThirdPartyHook Platform, string? Profile)? _launched;
    private (string? Name, string? World) _named;

    /// <summary>
    /// Starts a login before the user asks for it, so the viewer update and any Windower or Ashita
    /// start can run early. Nothing starts while a game is played or a pid is held, or after
    /// CloseAhead. A running early login with the same profile, platform and options is kept; a
    /// different one is retired under the lock and dismissed after it.
    /// </summary>
    public void StartAhead(string profileId, SessionOptions options)
    {
        if (Volatile.Read(ref _played) || Pid.HasValue)
        {
            return;
        }
        SessionOptions stamped = ForLaunch(options, profileId);
        ThirdPartyHook platform = PlatformFor(stamped);
        AheadLogin? replaced = null;
        lock (_aheadGate)
        {
            if (_aheadClosed)
            {
                return;
            }
            AheadLogin? current = _ahead;
            if (current != null)
            {
                // Matches compares profile, platform, hook profile, both Windower lists and
                // TakesOver; when all agree the running start is reused as it is.
                if (current.Matches(profileId, platform, stamped))
                {
                    return;
                }
                replaced = current;
                _ahead = null;
                RetireLocked(current);
            }
            var ahead = new AheadLogin(profileId, platform, stamped);
            // The new run first waits on this chain, so it can't begin until every earlier retired
            // early login has fully ended.
            Task before = _aheadGone;
            ahead.Result = Task.Run(() => RunAhead(ahead, before));
            _ahead = ahead;
        }
        // Dismiss cancels token sources, whose registered callbacks run synchronously, so it is
        // called only after _aheadGate is released.
        if (replaced != null)
        {
            Dismiss(replaced);
        }
    }

    public static bool HeldByAnotherCopy(string profileId) => SessionRecords.HeldByAnotherCopy(profileId);

    /// <summary>
    /// Retires and dismisses the early login, if any; the next StartAhead will wait for it to be
    /// gone.
    /// </summary>
    public void DropAhead()
    {
        AheadLogin? ahead;
        lock (_aheadGate)
        {
            ahead = _ahead;
            _ahead = null;
            if (ahead != null)
            {
                RetireLocked(ahead);
            }
        }
        if (ahead != null)
        {
            Dismiss(ahead);
        }
    }

    /// <summary>
    /// True once the early login's Prepare task has completed, whatever its result; false when no
    /// early login exists.
    /// </summary>
    internal bool AheadFinished
    {
        get
        {
            lock (_aheadGate)
            {
                return _ahead?.Result.IsCompleted ?? false;
            }
        }
    }

    internal bool HasAhead
    {
        get
        {
            lock (_aheadGate)
            {
                return _ahead != null;
            }
        }
    }

    /// <summary>
    /// Blocks until every retired early login has completed Gone; the chain is read under the lock
    /// and waited on outside it.
    /// </summary>
    internal void WaitForAheadGone()
    {
        Task gone;
        lock (_aheadGate)
        {
            gone = _aheadGone;
        }
        gone.Wait();
    }

    /// <summary>
    /// Body of an early login on the thread pool. It waits for older ones to be gone, returns -8 if
    /// cancelled meanwhile, and otherwise runs Prepare with ahead set and the early login's own
    /// progress, which FinishAhead later attaches to the real request. A null result means Finish
    /// can continue later. The expiry is armed in finally, so a failed run is also dismissed if no
    /// login takes it.
    /// </summary>
    private int? RunAhead(AheadLogin ahead, Task before)
    {
        try
        {
            before.Wait();
            if (ahead.Cts.IsCancellationRequested)
            {
                return -8;
            }
            return Prepare(ahead.Request with { Progress = ahead.Progress }, ahead.Cts.Token, ahead.Stage, ahead: true);
        }
        finally
        {
            ArmExpiry(ahead);
        }
    }

    /// <summary>
    /// After AheadLimit (three minutes by default) without a TakeAhead, ExpireAhead ends the early
    /// login. Cancelling Expiry makes the delay end as cancelled, and OnlyOnRanToCompletion then
    /// skips the continuation. An infinite limit arms nothing.
    /// </summary>
    private void ArmExpiry(AheadLogin ahead)
    {
        if (AheadLimit == Timeout.InfiniteTimeSpan)
        {
            return;
        }
        Task.Delay(AheadLimit, ahead.Expiry.Token).ContinueWith(
            _ => ExpireAhead(ahead),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
    }

    private void ExpireAhead(AheadLogin ahead)
    {
        lock (_aheadGate)
        {
            // The reference check keeps a late timer from ending an early login that was already
            // taken, or one that replaced it.
            if (!ReferenceEquals(_ahead, ahead))
            {
                return;
            }
            _ahead = null;
            RetireLocked(ahead);
        }
        Log.Information("No login used the early start, so it was ended");
        Dismiss(ahead);
    }

    /// <summary>
    /// Caller holds _aheadGate. Chains the retired login's Gone onto _aheadGone and returns the new
    /// chain so a caller can wait on exactly that.
    /// </summary>
    private Task RetireLocked(AheadLogin ahead)
    {
        return _aheadGone = Task.WhenAll(_aheadGone, ahead.Gone.Task);
    }

    /// <summary>
    /// Cancels the early login, then, once its Prepare task finishes, disposes its stage and token
    /// sources and completes Gone, which is what lets _aheadGone and the next early login move on.
    /// </summary>
    private static void Dismiss(AheadLogin ahead)
    {
        Cancel(ahead);
        ahead.Result.ContinueWith(
            result =>
            {
                ahead.Clear(result);
                ahead.Gone.SetResult();
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private static void Cancel(AheadLogin ahead)
    {
        ahead.Expiry.Cancel();
        ahead.Cts.Cancel();
    }

    /// <summary>
    /// Removes the early login in every case. A matching one is returned with its expiry cancelled,
    /// for FinishAhead. Otherwise any stale one is dismissed and the call blocks until all retired
    /// ones are gone before returning null, so a fresh Prepare never overlaps them.
    /// </summary>
    private AheadLogin? TakeAhead(string profileId, SessionOptions options)
    {
        AheadLogin? taken = null;
        AheadLogin? stale = null;
        Task gone;
        lock (_aheadGate)
        {
            AheadLogin? current = _ahead;
            _ahead = null;
            // Matching uses PlatformFor on the request's options, the same rule StartAhead used
            // when the early login was made.
            if (current != null && current.Matches(profileId, PlatformFor(options), options))
            {
                taken = current;
            }
            else
            {
                stale = current;
            }
            gone = stale == null ? _aheadGone : RetireLocked(stale);
        }
        if (stale != null)
        {
            Dismiss(stale);
        }
        if (taken == null)
        {
            gone.Wait();
            return null;
        }
        taken.Expiry.Cancel();
        return taken;
    }

    /// <summary>
    /// Finishes a login that Prepare began early. Registering the request's token cancels the early
    /// token source, so cancelling the request also stops an unfinished Prepare; attaching the
    /// request's progress passes the held reports on. Blocks on Result: a value is Prepare's
    /// failure or cancel code, and null goes on to Finish with the early stage, which the using
    /// disposes at the end.
    /// </summary>
    private int FinishAhead(AheadLogin ahead, LoginRequest request, CancellationToken ct)
    {
        using LoginStage stage = ahead.Stage;
        try
        {
            using (ct.Register(ahead.Cts.Cancel))
            {
                ahead.Progress.Attach(request.Progress);
                int? prepared = ahead.Result.GetAwaiter().GetResult();
                if (prepared.HasValue)
                {
                    return prepared.Value;
                }
                return Finish(request, ct, stage);
            }
        }
        finally
        {
            // A taken early login is never passed to Dismiss, so its token sources are disposed
            // here.
            ahead.Cts.Dispose();
            ahead.Expiry.Dispose();
        }
    }

    /// <summary>
    /// Stops early logins for good during Dispose: marks the gate closed, retires and dismisses the
    /// current one, then waits for the chain.
    /// </summary>
    private void CloseAhead()
    {
        AheadLogin? ahead;
        Task gone;
        lock (_aheadGate)
        {
            _aheadClosed = true;
            ahead = _ahead;
            _ahead = null;
            if (ahead != null)
            {
                RetireLocked(ahead);
            }
            gone = _aheadGone;
        }
        if (ahead != null)
        {
            Dismiss(ahead);
        }
        // Waits at most AheadCloseWait; if retired logins take longer, Dispose goes on without
        // them.
        gone.Wait(AheadCloseWait);
    }

    public PolSession(ISettingsService settings)
        : this(settings, new LaunchCredentials())
    {
    }

    private readonly object _aheadGate = new();

    /// <summary>
    /// Chain of Gone tasks of retired early logins; it starts completed so the first early login
    /// need not wait.
    /// </summary>
    private Task _aheadGone = Task.CompletedTask;

    internal TimeSpan AheadLimit { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Lock taken around changes to Pid, _polStamp, _polProc, _played and launch ids; Prestarter
    /// receives the same object.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Hook-log relays by pid, behind their own lock because Watch can run through the Pid setter
    /// while _gate is held.
    /// </summary>
    private readonly Dictionary<int, Watched> _games = new();

    /// <summary>
    /// Defaults here and in the following init-only members call the real services; they can be
    /// replaced only where the session is built.
    /// </summary>
    internal HoldViewerFiles HoldViewer { get; init; } = SignedBuilds.Hold;

    internal Action<string, CancellationToken> FindBuild { get; init; } = SignedBuilds.FetchIfUnknown;

    internal Action ScreenSaverBack { get; init; } = ScreenSaver.PutBack;

    internal Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

    /// <summary>
    /// WaitForLogin fails with -6 when no hook log line and no handle answer has arrived for this
    /// long.
    /// </summary>
    internal TimeSpan StallLimit { get; init; } = TimeSpan.FromSeconds(260);

    internal ThirdPartyHookTracker HookTracker { get; } = new();

    /// <summary>
    /// Called by WatchForDrop with the pid once the restart record is written.
    /// </summary>
    internal Action<int> StartDropWatch { get; set; } = Watcher.WatchForDrop;

    internal Func<string, bool> BuildSupported { get; init; } =
        dir => SignedBuilds.Check(dir) == ViewerBuild.State.Supported;

    internal Func<string, bool> QueuePending { get; init; } = ViewerQueue.QueuedWorkPending;

    /// <summary>
    /// Passed to each EarlyStart that EarlyLogin.Begin creates.
    /// </summary>
    internal TimeSpan EarlyEndGrace { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Optional parts default to new instances. Prestarter shares _watcher, _pol and _gate with the
    /// session and uses SessionHeld to learn whether a pid is held. The snapshot watcher reads Pid
    /// through a delegate each time, so it follows whatever game is current.
    /// </summary>
    internal PolSession(
        ISettingsService settings,
        LaunchCredentials credentials,
        Watcher? watcher = null,
        Prestarter.Seams? prestart = null,
        WindowerSetup? windowerSetup = null,
        OurPol? pol = null)
    {
        _settings = settings;
        Credentials = credentials;
        _watcher = watcher ?? new Watcher(settings);
        _pol = pol ?? new OurPol();
        Prestarter = new Prestarter(settings, _watcher, _pol, SessionHeld, _gate, prestart);
        // The region is read when the update runs, not when the session is built.
        UpdateViewer = (dir, progress, freeFiles, ct, afterQueued) =>
            PolUpdates.UpdateViewer(dir, _settings.RegionOrDefault, progress, freeFiles, ct, afterQueued);
        Windower = new WindowerStart(settings, _watcher, windowerSetup);
        _snapshots = new SnapshotWatcher(() => Pid, snap => SnapshotUpdated?.Invoke(snap));
        Records = new SessionRecords(_pol);
    }

    /// <summary>
    /// Setting the same value does nothing. A new pid starts its log relay through Watch, and every
    /// change raises PidChanged, a change to null included.
    /// </summary>
    public int? Pid
    {
        get => _pid;
        internal set
        {
            if (_pid == value)
            {
                return;
            }
            _pid = value;
            if (value is int pid)
            {
                Watch(pid);
            }
            PidChanged?.Invoke();
        }
    }

    public event Action? PidChanged;

    /// <summary>Whether this session holds a pol.exe, logged in or played: no pre-start then.</summary>
    private bool SessionHeld() => Pid.HasValue;

    /// <summary>
    /// Replaces an older entry for the same pid, disposing its relay first. Without a hook
    /// directory no relay follows the log, but the pid is still recorded so LogGameEnd can log and
    /// time it.
    /// </summary>
    private void Watch(int pid)
    {
        lock (_games)
        {
            if (_games.Remove(pid, out Watched? old))
            {
                old.HookLog?.Dispose();
            }
            string? dir = HookFiles.Dir;
            _games[pid] = new Watched(dir != null
                ? HookLogRelay.Follow(dir, pid, StillRunning(pid), TimeSpan.FromSeconds(2), null)
                : null);
        }
    }

    /// <summary>
    /// Uses the stamp's MightBeRunning when a stamp can be taken for the pid, otherwise a check of
    /// the bare pid.
    /// </summary>
    private static Func<bool> StillRunning(int pid)
    {
        if (ProcessStamp.Of(pid) is ProcessStamp stamp)
        {
            return stamp.MightBeRunning;
        }
        return () => ProcessStamp.PidRunning(pid);
    }

    /// <summary>
    /// Runs once per watched pid: the first caller removes the entry and later callers return. It
    /// relays any last hook lines, then logs the exit with the time since Play; with PlayedAt still
    /// null the duration is null.
    /// </summary>
    private void LogGameEnd(int pid, int? code)
    {
        Watched? watched;
        lock (_games)
        {
            if (!_games.Remove(pid, out watched))
            {
                return;
            }
        }
        watched.HookLog?.Dispose();
        string? dir = HookFiles.Dir;
        if (dir != null)
        {
            HookLogRelay.RelayNew(dir, pid, null);
        }
        GameExit.Log(pid, code, DateTime.UtcNow - watched.PlayedAt);
    }

    public SessionRecords Records { get; }

    public LaunchCredentials Credentials { get; }

    public Prestarter Prestarter { get; }

    internal Func<string, IProgress<PatchProgress>, Action, CancellationToken, Action<bool>, PatchResult> UpdateViewer { get; init; }

    internal WindowerStart Windower { get; }

    public event Action<PolSocialSnapshot>? SnapshotUpdated;

    public event Action<string>? SessionEnded;

    public int? LastRefusalReason { get; internal set; }

    /// <summary>
    /// Builds the options one launch uses: the given options or an all-default set, overlaid with
    /// the named character and world, this session's SkipMovie, a snapshot of the Windower addon
    /// lists and a copy of the shared extras. AutoLogin then applies the profile matching
    /// profileId, or null when none matches.
    /// </summary>
    internal SessionOptions ForLaunch(SessionOptions? options, string? profileId = null)
    {
        SessionOptions start = options ?? new SessionOptions(
            false, null, 0, null, null, null, false, null, null, false, null, null, false, null, null, false);
        return AutoLogin.Apply(
            start with
            {
                CharacterOverride = _named.Name,
                WorldOverride = _named.World,
                SkipMovie = SkipMovie,
                WindowerLists = WindowerLauncher.Snapshot(_settings.Current.WindowerAddonLists),
                WindowerShared = _settings.Current.WindowerSharedExtras?.Copy(),
            },
            _settings.Current.Profiles.FirstOrDefault(a => a.Id == profileId),
            _settings.Current);
    }

    /// <summary>
    /// Resets per-login state, then takes any matching early login before anything can fail, so it
    /// is out of _ahead by the time it might be abandoned.
    /// </summary>
    private int ConnectCore(LoginRequest request, CancellationToken ct)
    {
        _hookLog = null;
        _viewerLanguage = null;
        _played = false;
        AheadLogin? ahead = TakeAhead(request.ProfileId, request.Options);
        // Over 16 characters: any taken early login is abandoned, which cancels it and waits for
        // it, and -11 is returned.
        if (request.Pol.Password.Length > 16)
        {
            ahead?.Abandon();
            request.Progress?.Report(LaunchProgress.Failed(
                "Your saved PlayOnline password is longer than 16 characters, which PlayOnline doesn't allow. Press Manage Accounts, edit this account and enter it again."));
            return -11;
        }
        if (ahead != null)
        {
            return FinishAhead(ahead, request, ct);
        }
        using var stage = new LoginStage();
        int? prepared = Prepare(request, ct, stage);
        // Prepare returns a code only when it stopped; null means Finish continues with the same
        // stage, disposed by the using.
        return prepared ?? Finish(request, ct, stage);
    }

    /// <summary>
    /// First half of a login, used by both early and normal logins. It checks the region, the pol
    /// files and the login key, then updates the viewer, during which an EarlyLogin may start
    /// Windower or Ashita once the update has its lock. It returns a failure code, -8 on cancel, or
    /// null when Finish may run.
    /// </summary>
    private int? Prepare(LoginRequest request, CancellationToken ct, LoginStage stage, bool ahead = false)
    {
        IProgress<LaunchProgress>? progress = request.Progress;

        // Drops held progress and ends any early start before reporting, so a failed login leaves
        // no waiting pol behind.
        int Fail(string text, int code = -5)
        {
            stage.Early?.Drop();
            stage.Early?.End();
            progress?.Report(LaunchProgress.Failed(text));
            return code;
        }

        PolRegion? region = _settings.DetectedRegion;
        if (!PolPaths.Supported(region))
        {
            return Fail(region is null
                ? "PlayOnline isn't installed."
                : "Provenance doesn't support the " + PolPaths.VersionName(region.Value) + " version of PlayOnline yet.");
        }
        var (viewerDir, polExe, launcherExe) = _watcher.FindFiles();
        if (polExe == null)
        {
            return Fail("Some of the files needed to start PlayOnline are missing. Check FINAL FANTASY XI is installed, and if it is, reinstall Provenance.");
        }
        string? keyProblem = Credentials.KeyForLogIn();
        if (keyProblem != null)
        {
            return Fail(keyProblem);
        }
        // The stage carries the paths and the early start to Finish, which may run later in
        // FinishAhead.
        EarlyLogin launch = stage.Early = new EarlyLogin(this, request, viewerDir, polExe, launcherExe, ct, ahead);
        stage.ViewerDir = viewerDir;
        stage.PolExe = polExe;
        stage.LauncherExe = launcherExe;
        // Lets the watcher prepare the viewer for a third-party start before the update takes its
        // lock.
        launch.BeforeLock();
        try
        {
            // The callback third in the argument list ends the early start and has the prestarter
            // free the viewer files; OnLocked may begin the early start once the update is locked.
            UpdateViewer(
                viewerDir,
                new InlineProgress<PatchProgress>(p => progress?.Report(LaunchProgress.Updating("Starting", p, 0.02, 0.5))),
                () =>
                {
                    launch.End();
                    Prestarter.FreeViewerFiles();
                },
                ct,
                launch.OnLocked);
        }
        catch (OperationCanceledException)
        {
            progress?.Report(LaunchProgress.Cancelled(launch.End()));
            return -8;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PlayOnline Viewer update failed");
            // IsOffline picks -13 when an IO, HTTP or socket error is anywhere in the exception
            // chain, else -5.
            return Fail(
                ErrorText.Of(ex, "The PlayOnline Viewer couldn't be updated. Try logging in again in a moment."),
                IsOffline(ex) ? -13 : -5);
        }
        // The early start can fail during an update that itself succeeded; that failure ends the
        // login the same way.
        string? failed = launch.Failed;
        if (failed != null)
        {
            return Fail(failed);
        }
        // Releases held progress, passing whether the early start is still active.
        launch.Release(launch.Active);
        return null;
    }

    /// <summary>
    /// Second half of a login. A Lean request becomes a full one when BeforePol exists and returns
    /// false. The viewer build is then held, a launch id chosen (the active early start's, else a
    /// new one), and ConnectHeld starts or takes pol. One-shot keys gathered into keys are cleaned
    /// up whatever the outcome.
    /// </summary>
    private int Finish(LoginRequest request, CancellationToken ct, LoginStage stage)
    {
        IProgress<LaunchProgress>? progress = request.Progress;
        EarlyLogin launch = stage.Early!;

        int Fail(string text, int code = -5)
        {
            launch.Drop();
            launch.End();
            progress?.Report(LaunchProgress.Failed(text));
            return code;
        }

        int Cancelled()
        {
            progress?.Report(LaunchProgress.Cancelled(launch.End()));
            return -8;
        }

        if (request.Options.Lean)
        {
            Func<bool>? beforePol = request.BeforePol;
            if (beforePol != null && !beforePol())
            {
                request = request with { Options = request.Options with { Lean = false } };
            }
        }
        if (ct.IsCancellationRequested)
        {
            return Cancelled();
        }
        // Checked again afterwards because HoldBuild may stop on the token and return no hold.
        stage.ViewerHold = HoldForLogin(stage.ViewerDir, launch, ct, out string? problem);
        if (ct.IsCancellationRequested)
        {
            return Cancelled();
        }
        if (problem != null)
        {
            Log.Warning("PlayOnline Viewer build not supported: {Problem}", problem);
            return Fail(problem);
        }
        string launchId;
        lock (_gate)
        {
            // The early start already ran with its own launch id, so the login must use that one
            // rather than a new id.
            launchId = launch.Active ? launch.LaunchId! : Credentials.NewLaunchId();
        }
        var keys = new List<string>();
        try
        {
            return ConnectHeld(request, stage.PolExe, stage.LauncherExe, launchId, keys, launch, ct);
        }
        finally
        {
            Credentials.CleanupOneShots(keys);
        }
    }

    /// <summary>
    /// With an active early start the build was already checked in OnLocked, so the viewer is
    /// simply held. If that hold reports a problem, the early start is ended and the normal route
    /// runs: BeforeStart, then HoldBuild, which may fetch a build.
    /// </summary>
    private IDisposable? HoldForLogin(string viewerDir, EarlyLogin early, CancellationToken ct, out string? problem)
    {
        if (early.Active)
        {
            IDisposable? hold = HoldViewer(viewerDir, out problem);
            if (problem == null)
            {
                return hold;
            }
            hold?.Dispose();
            early.End();
        }
        _watcher.BeforeStart(viewerDir, "before the login");
        return HoldBuild(viewerDir, ct, out problem);
    }

    /// <summary>
    /// Tries to hold the viewer; on a problem it fetches the build, reapplies large-address-aware
    /// and tries once more. When cancelled after the fetch it returns null and problem keeps the
    /// first attempt's text.
    /// </summary>
    private IDisposable? HoldBuild(string viewerDir, CancellationToken ct, out string? problem)
    {
        IDisposable? hold = HoldViewer(viewerDir, out problem);
        if (problem == null)
        {
            return hold;
        }
        hold?.Dispose();
        FindBuild(viewerDir, ct);
        if (ct.IsCancellationRequested)
        {
            return null;
        }
        _watcher.ApplyLargeAddressAware(viewerDir, "before the login");
        return HoldViewer(viewerDir, out problem);
    }

    /// <summary>
    /// Builds the launch environment, then takes the pid from the early start or starts pol itself.
    /// With no pid the result is -8 if cancelled, else -5. Once a pid is adopted, that pid's old
    /// hook files are cleared, including stop and ended, and the chat password dropped before
    /// waiting for the login.
    /// </summary>
    private int ConnectHeld(
        LoginRequest request,
        string polExe,
        string launcherExe,
        string launchId,
        List<string> keys,
        EarlyLogin early,
        CancellationToken ct)
    {
        IProgress<LaunchProgress>? progress = request.Progress;
        ProcessStartInfo psi = BuildEnvironment(request, polExe, launcherExe, keys);
        if (ct.IsCancellationRequested)
        {
            return Stopped(progress, early.End());
        }
        progress?.Report(new LaunchProgress("Starting", "Starting PlayOnline...", 0.02, null, LaunchProgressKind.Progress));
        int? started;
        if (early.Active)
        {
            started = early.Take(psi, ct);
        }
        else
        {
            // Only this route calls Forget here; the early route already did in Begin.
            Windower.Forget();
            started = StartPol(request, psi, polExe, launchId, early.Answers, ct);
        }
        if (started is not int pid)
        {
            return ct.IsCancellationRequested ? -8 : -5;
        }
        AdoptPid(pid, request.ProfileId);
        progress?.Report(new LaunchProgress("Starting", "Starting PlayOnline...", 0.04, null, LaunchProgressKind.Progress));
        HookFiles.ClearFor(pid);
        Credentials.DropChatPassword();
        HookFiles.Delete(pid, "stop");
        HookFiles.Delete(pid, "ended");
        return WaitForLogin(request, pid, ct);
    }

    private static int Stopped(IProgress<LaunchProgress>? progress, bool polClosed = false)
    {
        progress?.Report(LaunchProgress.Cancelled(polClosed));
        return -8;
    }

    /// <summary>
    /// keys collects the one-shot credentials TargetsFor creates, which Finish cleans up
    /// afterwards.
    /// </summary>
    private ProcessStartInfo BuildEnvironment(LoginRequest request, string polExe, string launcherExe, List<string> keys)
    {
        HookEnvironment.Targets targets = Credentials.TargetsFor(request, keys);
        ProcessStartInfo psi = Watcher.LauncherStart(launcherExe, polExe);
        HookEnvironment.SetLogin(psi.Environment, targets, _settings.Current.PlayOnlineStatus, request.Options);
        return psi;
    }

    /// <summary>
    /// Chooses by platform: Ashita and Windower start their own way; otherwise a prestarted pol is
    /// taken if one is ready, else the watcher starts one with its standard time limit. Null means
    /// nothing started.
    /// </summary>
    private int? StartPol(
        LoginRequest request,
        ProcessStartInfo psi,
        string polExe,
        string launchId,
        WindowerUpdateAnswers answers,
        CancellationToken ct)
    {
        IProgress<LaunchProgress>? progress = request.Progress;
        SessionOptions options = request.Options;
        ThirdPartyHook platform = PlatformFor(options);
        if (platform == ThirdPartyHook.Ashita)
        {
            return AshitaLauncher.StartViaAshita(
                _settings, _watcher, psi, polExe, launchId, options.ThirdPartyHookProfile, progress, ct,
                HookTracker.Track, null, null, options.AshitaLeaveOut, options.SkipMovie);
        }
        if (platform == ThirdPartyHook.Windower)
        {
            return Windower.Start(psi, polExe, launchId, options, progress, ct, answers);
        }
        int? prestarted = Prestarter.TakePrestarted(psi, ct);
        if (prestarted.HasValue)
        {
            return prestarted;
        }
        if (ct.IsCancellationRequested)
        {
            progress?.Report(LaunchProgress.Cancelled(false));
            return null;
        }
        return _watcher.Start(psi, progress, ct, Watcher.Limit, "PlayOnline didn't start. Try again in a moment.");
    }

    /// <summary>
    /// Makes pid the held game: sets Pid, which starts its relay, replaces the Process object and
    /// takes a stamp. Reading Handle opens the process now; if it is gone or can't be opened, both
    /// stay null and SaveSession then saves nothing.
    /// </summary>
    internal void AdoptPid(int pid, string profileId)
    {
        lock (_gate)
        {
            Pid = pid;
            _polProc?.Dispose();
            try
            {
                _polProc = Process.GetProcessById(pid);
                _ = _polProc.Handle;
                _polStamp = ProcessStamp.Of(pid);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
                _polProc = null;
                _polStamp = null;
            }
        }
        SaveSession(profileId);
        Log.Information("Hold session: pol.exe pid {Pid}", pid);
    }

    /// <summary>
    /// Follows the hook log until the login ends, waking on log or snapshot file changes or every
    /// 250 ms. Each line may advance progress, end the login, or ask for a handle. Success is the
    /// first social snapshot: it goes to listeners, the snapshot watcher starts, the session is
    /// saved and 0 is returned. StallLimit without news fails with -6, and cancellation returns -8.
    /// </summary>
    private int WaitForLogin(LoginRequest request, int pid, CancellationToken ct)
    {
        IProgress<LaunchProgress>? progress = request.Progress;

        // A -11 end also drops the stored login key before the failure is reported.
        int Fail(int code, string detail)
        {
            if (code == -11)
            {
                Credentials.DropKey();
            }
            progress?.Report(LaunchProgress.Failed(detail));
            return code;
        }

        // Records the viewer language and refusal reason as they pass; returns a code only when
        // HookExitText treats the event as ending the login.
        int? LoginEnded(HookEvent hookEvent)
        {
            if (hookEvent is ViewerStarted { Language: int language })
            {
                _viewerLanguage = language;
            }
            if (hookEvent is AuthRefused refused)
            {
                LastRefusalReason = refused.Reason;
            }
            var end = HookExitText.LoginEnd(hookEvent, _settings.RegionOrDefault, _viewerLanguage);
            if (end is not { } found)
            {
                return null;
            }
            return Fail(found.Item1, found.Item2);
        }

        string logPath = HookFiles.PathFor(pid, "log");
        HookLog log = _hookLog = HookLog.OfThisRun(logPath);
        using HookWake wake = HookWake.Of(new[] { logPath, SocialSnapshotFiles.PathForPid(pid) });
        var steps = new HookProgress(request.Options.Lean);
        DateTime lastHeard = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            foreach (string line in log.ReadNewLines())
            {
                lastHeard = DateTime.UtcNow;
                HookEvent hookEvent = HookLog.Parse(line);
                LaunchProgress? step = steps.Step(hookEvent);
                if (step != null)
                {
                    progress?.Report(step);
                }
                if (LoginEnded(hookEvent) is int ended)
                {
                    return ended;
                }
                if (hookEvent is HandleWanted)
                {
                    progress?.Report(new LaunchProgress("PlayOnline handle", "This account needs a PlayOnline handle.", -1, null, LaunchProgressKind.Progress));
                    string? handle = request.AskHandleName?.Invoke();
                    Credentials.SaveHandle(handle);
                    // Time spent waiting for the user's handle doesn't count toward StallLimit.
                    lastHeard = DateTime.UtcNow;
                }
            }
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // Times each step of the first snapshot hand-off; it is created every pass but laps
            // only when a snapshot exists.
            var timer = new StepTimer("First friends and messages load in");
            PolSocialSnapshot? snapshot = SocialSnapshotFiles.TryRead(pid);
            if (snapshot != null)
            {
                timer.Lap("read");
                PolStoredLines? stored = SocialSnapshotFiles.TryReadStore(pid);
                timer.Lap("store read");
                SnapshotUpdated?.Invoke(snapshot with { Stored = stored });
                timer.Lap("handed to the window");
                _snapshots.Start(pid);
                timer.Lap("watcher start");
                SaveSession(request.ProfileId);
                timer.Lap("session saved");
                progress?.Report(new LaunchProgress("Connected", "You're logged in.", 1, null, LaunchProgressKind.Progress));
                return 0;
            }
            // Remaining lines are read first, so a reason the hook wrote just before exiting wins
            // over the bare exit code.
            if (!ProcessStamp.PidRunning(pid))
            {
                foreach (string line in log.ReadRemainingLines())
                {
                    if (LoginEnded(HookLog.Parse(line)) is int ended)
                    {
                        return ended;
                    }
                }
                // The exit code comes only from the held Process; if it is missing, not exited or
                // unreadable, exit stays null.
                int? exit = null;
                try
                {
                    Process? proc = _polProc;
                    if (proc != null && proc.HasExited)
                    {
                        exit = proc.ExitCode;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
                ScreenSaver.PutBack();
                LogEarlyExit(pid, exit, logPath);
                (int code, string detail) = HookExitText.EndedBeforeLogIn(exit);
                return Fail(code, detail);
            }
            if (DateTime.UtcNow - lastHeard > StallLimit)
            {
                return Fail(-6, "PlayOnline stopped responding during the login. Try again in a moment.");
            }
            wake.Wait(TimeSpan.FromMilliseconds(250), ct);
        }
        return Stopped(progress, true);
    }

    /// <summary>
    /// Logs the exit code in hex, for example 255 as 0x000000FF, or unknown, then at most 16 crash
    /// lines from this run's hook log; an unreadable log is ignored.
    /// </summary>
    private static void LogEarlyExit(int pid, int? exit, string hookLog)
    {
        Log.Warning(
            "pol.exe {Pid} ended before the login finished, exit code {Exit}",
            pid,
            exit is int code ? $"0x{code:X8}" : "unknown");
        try
        {
            foreach (Crashed crash in HookLog.EventsOfThisRun(hookLog).OfType<Crashed>().Take(16))
            {
                Log.Warning("pol_hook: {Line}", crash.Line.Trim());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Saves only when both a pid and a stamp exist, so a pid adopted without a stamp leaves
    /// Records alone.
    /// </summary>
    private void SaveSession(string profileId)
    {
        if (Pid.HasValue && _polStamp is ProcessStamp stamp)
        {
            Records.Save(stamp, profileId);
        }
    }

    /// <summary>
    /// Called again and again. While played or while pol runs, it only queues a snapshot read when
    /// the watcher isn't running. Once pol is gone it uses TryEnter, so a busy _gate skips this
    /// round, and rechecks Pid so a pid changed meanwhile is left alone. It then clears the session
    /// and raises SessionEnded with the ended-file notice, else the exit text.
    /// </summary>
    public void Poll()
    {
        if (Pid is not int pid)
        {
            return;
        }
        if (_played || ProcessStamp.PidRunning(pid))
        {
            if (!_snapshots.Watching)
            {
                ThreadPool.QueueUserWorkItem(_ => _snapshots.Read());
            }
            return;
        }
        if (!Monitor.TryEnter(_gate))
        {
            return;
        }
        int? exit;
        try
        {
            if (Pid != pid)
            {
                return;
            }
            exit = ForgetEndedPol(pid);
        }
        finally
        {
            Monitor.Exit(_gate);
        }
        ForgetEndedSession();
        SessionEnded?.Invoke(LostSessionText(pid) ?? HookExitText.SessionClosedText(exit));
    }

    /// <summary>
    /// Caller holds _gate. The exit code is read only when the held Process is this pid and has
    /// exited. Hook files, the chat password, Pid and the stamp are cleared, while _polProc is
    /// kept.
    /// </summary>
    private int? ForgetEndedPol(int pid)
    {
        int? exit = null;
        try
        {
            Process? proc = _polProc;
            if (proc != null && proc.HasExited && proc.Id == pid)
            {
                exit = proc.ExitCode;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        Log.Warning("Held PlayOnline session (pid {Pid}) ended on its own (exit code {Exit})", pid, exit);
        ScreenSaver.PutBack();
        HookFiles.ClearFor(pid);
        Credentials.DropChatPassword();
        Pid = null;
        _polStamp = null;
        return exit;
    }

    /// <summary>
    /// The tracked hook is ended on the thread pool so the caller doesn't wait for it.
    /// </summary>
    private void ForgetEndedSession()
    {
        _snapshots.Stop();
        Records.Clear();
        ProcessStamp? hook = HookTracker.Take();
        Task.Run(() => ThirdPartyHookTracker.End(hook));
    }

    public Task<GoFullResult> GoFullAsync(CancellationToken ct) => Task.Run(() => GoFull(ct));

    /// <summary>
    /// Sends the GoFull request for the held pid, then waits for a snapshot with Lean and
    /// StatusBusy both false, polling every 150 ms. A missing pid or a refused request stops the
    /// hold with -12. The first login-end line is kept and used if pol exits; cancellation or the
    /// HookLimits.GoFull limit stops the hold.
    /// </summary>
    private GoFullResult GoFull(CancellationToken ct)
    {
        if (Pid is not int pid || !SocialRequests.GoFull(pid))
        {
            StopHold();
            return new GoFullResult(-12, "The PlayOnline login didn't finish. Try again.", null);
        }
        HookLog log = LogOf(pid);
        var watch = new HookJobWatch();
        watch.Begin(HookLimits.GoFull, Now());
        (int, string)? end = null;
        while (true)
        {
            if (ct.IsCancellationRequested)
            {
                StopHold();
                return new GoFullResult(-8, null, null);
            }
            bool running = ProcessStamp.PidRunning(pid);
            // After pol exits, the remaining lines are read so an end reason written at the last
            // moment is still seen.
            foreach (string line in running ? log.ReadNewLines() : log.ReadRemainingLines())
            {
                if (!end.HasValue)
                {
                    end = HookExitText.LoginEnd(HookLog.Parse(line), _settings.RegionOrDefault, _viewerLanguage);
                }
            }
            if (!running)
            {
                int? exit;
                lock (_gate)
                {
                    exit = Pid == pid ? ForgetEndedPol(pid) : null;
                }
                ForgetEndedSession();
                (int code, string text) = end ?? HookExitText.EndedBeforeLogIn(exit);
                return new GoFullResult(code, text, null);
            }
            // Once an end line is seen, snapshots are ignored and the loop waits for pol to exit
            // or the limit to pass.
            if (!end.HasValue)
            {
                PolSocialSnapshot? snapshot = SocialSnapshotFiles.TryRead(pid);
                if (snapshot != null && !snapshot.Lean && !snapshot.StatusBusy)
                {
                    return new GoFullResult(0, null, snapshot with { Stored = SocialSnapshotFiles.TryReadStore(pid) });
                }
            }
            if (watch.Reached(Now()))
            {
                StopHold();
                return new GoFullResult(-6, "PlayOnline stopped responding during the login. Try again in a moment.", null);
            }
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// Turns the number the hook wrote to the pid's ended file into a notice; the file is deleted
    /// each time so it isn't read twice. A missing or unparsable file gives null.
    /// </summary>
    private string? LostSessionText(int pid)
    {
        string? text = null;
        string path = HookFiles.PathFor(pid, "ended");
        try
        {
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out int reason))
            {
                text = PolAccountNotices.SessionLost(reason, _settings.RegionOrDefault);
            }
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return text;
    }

    public void WatchGame()
    {
        if (Volatile.Read(ref _played) && Pid is int pid)
        {
            _snapshots.Start(pid);
        }
    }

    /// <summary>
    /// Hands the held session to the game. It needs a launch id. Pending log lines are read first,
    /// so WaitForPlayAnswerAsync, which gets the same reader through LogOf, sees only lines after
    /// Play. Pid is read again before each step, so a pol that ends midway only skips the later
    /// steps for it.
    /// </summary>
    public void SignalPlay()
    {
        if (Credentials.LaunchId == null)
        {
            return;
        }
        if (Pid is int readPid)
        {
            try
            {
                LogOf(readPid).ReadNewLines();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the hook log before Play");
            }
        }
        Windower.PutValuesBack(SkipMovie);
        if (Pid is int lobbyPid)
        {
            WriteLobbyFile(lobbyPid);
        }
        Credentials.SavePlay();
        if (Pid is int nudgePid)
        {
            NudgeHold(nudgePid);
        }
        // From here StopHold leaves the session running and Poll treats it as alive.
        _played = true;
        if (Pid is int playedPid)
        {
            lock (_games)
            {
                if (_games.TryGetValue(playedPid, out Watched? watched))
                {
                    watched.PlayedAt = DateTime.UtcNow;
                }
            }
        }
        _snapshots.Stop();
        if (Pid.HasValue)
        {
            Records.MarkPlayed();
        }
    }

    /// <summary>
    /// Writes lobby choices built from current settings for the session's profile, with Restart
    /// from RestartsOnDrop; on failure the choices from the login stay in use.
    /// </summary>
    private void WriteLobbyFile(int pid)
    {
        try
        {
            HookFiles.Transient(
                HookFiles.PathFor(pid, "lobby"),
                HookEnvironment.LobbyFile(ForLaunch(null, Records.Profile) with { Restart = RestartsOnDrop() }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warning(ex, "Could not write the lobby choices for Play, the ones from the login are used");
        }
    }

    /// <summary>
    /// Sets the named event for this pid if it exists; any failure is only logged at debug level.
    /// </summary>
    private static void NudgeHold(int pid)
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(
                    string.Format(CultureInfo.InvariantCulture, "provenance_play.{0}", pid),
                    out EventWaitHandle? handle))
            {
                using (handle)
                {
                    handle.Set();
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentException)
        {
            Log.Debug(ex, "Couldn't nudge the hold for Play, it'll find it on its own beat");
        }
    }

    /// <summary>
    /// Ends a held session that wasn't played: stops snapshots, clears records, requests a stop
    /// through the hook file and, with a stamp, lets _pol end pol if it outlasts StopGrace. A
    /// played session only has its snapshots stopped.
    /// </summary>
    public void StopHold()
    {
        _snapshots.Stop();
        lock (_gate)
        {
            if (_played)
            {
                return;
            }
            Records.Clear();
            if (Pid is int pid)
            {
                ProcessStamp? stamp = _polStamp;
                HookFiles.TryRequestStop(pid);
                if (stamp is ProcessStamp running && _pol.End(running, (int)StopGrace.TotalMilliseconds, 2000))
                {
                    Log.Warning(
                        "pol.exe {Pid} hadn't logged out {Seconds}s after its stop file, so it was ended",
                        pid,
                        (int)StopGrace.TotalSeconds);
                }
                HookFiles.ClearFor(pid);
                Credentials.DropChatPassword();
                Log.Information("Stopped held PlayOnline session (pid {Pid})", pid);
                Pid = null;
                _polStamp = null;
            }
            // Runs even when no pid is held, ending any tracked third-party hook.
            HookTracker.EndNow();
        }
    }

    /// <summary>
    /// Relays are disposed, the prestarter closed, early logins closed with a bounded wait, the
    /// movie setting restored and credential sweeps stopped. The prestart is then stopped and
    /// StopHold runs even if that throws, and launch credentials are deleted last in every case.
    /// </summary>
    public void Dispose()
    {
        lock (_games)
        {
            foreach (Watched watched in _games.Values)
            {
                watched.HookLog?.Dispose();
            }
            _games.Clear();
        }
        Prestarter.Close();
        CloseAhead();
        PutMovieBack();
        Credentials.StopSweeps();
        try
        {
            try
            {
                Prestarter.StopPrestart();
            }
            finally
            {
                StopHold();
            }
        }
        finally
        {
            Credentials.DeleteLaunches();
        }
    }

    /// <summary>
    /// Movie and screen saver settings are restored in every case; only a played session clears
    /// Pid, stamp and records, and its hook is forgotten rather than ended.
    /// </summary>
    public void GameExited()
    {
        _snapshots.Stop();
        PutMovieBack();
        ScreenSaver.PutBack();
        lock (_gate)
        {
            if (!_played)
            {
                return;
            }
            Pid = null;
            _polStamp = null;
            _played = false;
        }
        Records.Clear();
        HookTracker.Forget();
    }

    /// <summary>
    /// Lets go of a played game without ending it: the pid, launch and records are forgotten, and
    /// the Process passes to a continuation that, once the game exits, logs its end, disposes it
    /// and restores the screen saver. Does nothing unless played.
    /// </summary>
    public void ReleasePlayedSession()
    {
        lock (_gate)
        {
            if (!_played)
            {
                return;
            }
            _snapshots.Stop();
            Log.Information("Let go of the played session (pid {Pid}); the game keeps running", Pid);
            Pid = null;
            _polStamp = null;
            Credentials.ForgetLaunch();
            _played = false;
            Records.Forget();
            Process? game = _polProc;
            if (game != null)
            {
                game.WaitForExitAsync().ContinueWith(
                    _ =>
                    {
                        LogLetGoEnd(game);
                        game.Dispose();
                        ScreenSaverBack();
                    },
                    TaskScheduler.Default);
            }
            _polProc = null;
            HookTracker.Forget();
        }
    }

    /// <summary>
    /// ExitCode can throw when it can't be read, and the end then goes unlogged.
    /// </summary>
    private void LogLetGoEnd(Process game)
    {
        try
        {
            LogGameEnd(game.Id, game.ExitCode);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Waits up to timeout, polling every 150 ms, for the hook's answer to Play. PlayStarted arms
    /// the drop watch and returns null. PlayUnreadable and PlayRefused end the unstarted play with
    /// a message, and PlayUnreadable also drops the key. If pol exits first, the ended-file notice
    /// is preferred to the general text.
    /// </summary>
    public Task<string?> WaitForPlayAnswerAsync(TimeSpan timeout)
    {
        return Task.Run<string?>(() =>
        {
            if (Pid is not int pid)
            {
                EndUnstartedPlay();
                return "Your PlayOnline session closed before the game could start. Log in again and try once more.";
            }
            HookLog log = LogOf(pid);
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                bool running = ProcessStamp.PidRunning(pid);
                foreach (string line in running ? log.ReadNewLines() : log.ReadRemainingLines())
                {
                    switch (HookLog.Parse(line))
                    {
                        case PlayStarted:
                            WatchForDrop(pid);
                            return null;
                        case PlayUnreadable:
                            Log.Error("The hook could not read the Play entry (pol.exe {Pid}): the game did not start; ending the session", pid);
                            Credentials.DropKey();
                            EndUnstartedPlay();
                            return "Provenance couldn't start the game. Close Provenance and open it again.";
                        case PlayRefused:
                            Log.Warning("The hook refused Play (pol.exe {Pid}): {Line}; the game did not start, ending the session", pid, line.Trim());
                            EndUnstartedPlay();
                            return "PlayOnline didn't let the game start. Log in again and try once more.";
                    }
                }
                if (!running)
                {
                    Log.Warning("pol.exe {Pid} ended before the game started, the PlayOnline session was lost", pid);
                    string text = LostSessionText(pid)
                        ?? "Your PlayOnline session closed before the game could start. Log in again and try once more.";
                    ScreenSaver.PutBack();
                    EndUnstartedPlay();
                    HookFiles.Delete(pid, "stop");
                    return text;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    Log.Error("No answer from the hook to Play within {Seconds}s (pol.exe {Pid}): the game did not start; ending the session", timeout.TotalSeconds, pid);
                    EndUnstartedPlay();
                    return "Provenance couldn't start the game. Close Provenance and open it again.";
                }
                Thread.Sleep(150);
            }
        });
    }

    /// <summary>
    /// Copied into the restart record by WatchForDrop.
    /// </summary>
    public int QuickDrops { get; set; }

    public bool SkipMovie { get; set; }

    public void PutMovieBack()
    {
        Windower.PutMovieBack();
    }

    /// <summary>
    /// Walks the InnerException chain; an HttpRequestException wrapping a SocketException counts as
    /// offline on the first step.
    /// </summary>
    internal static bool IsOffline(Exception? e)
    {
        for (; e != null; e = e.InnerException)
        {
            if (e is IOException or System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only when this session used a platform other than None, the account asks to restart on
    /// drop, and Restart.IsId accepts its id.
    /// </summary>
    private bool RestartsOnDrop()
    {
        if (SessionPlatform != ThirdPartyHook.None)
        {
            Account? account = _settings.Current.Profiles.FirstOrDefault(a => a.Id == Records.Profile);
            if (account != null && account.RestartOnDrop)
            {
                return Restart.IsId(account.Id);
            }
        }
        return false;
    }

    /// <summary>
    /// For accounts with RestartOnDrop and a platform that allows it: removes any old dropped file,
    /// writes a restart record with platform, hook profile, pid, start ticks (0 without a stamp)
    /// and QuickDrops, then starts the drop watch. On failure the restart file is deleted and the
    /// error logged.
    /// </summary>
    internal void WatchForDrop(int pid)
    {
        Account? account = _settings.Current.Profiles.FirstOrDefault(a => a.Id == Records.Profile);
        if (account == null || !account.RestartOnDrop)
        {
            return;
        }
        if (!RestartsOnDrop())
        {
            Log.Information("Logging back in after a lost connection needs Windower or Ashita, so pol.exe {Pid} isn't watched for account {Account}", pid, account.Id);
            return;
        }
        try
        {
            HookFiles.Delete(pid, "dropped");
            Restart.Write(new RestartRecord(
                account.Id,
                SessionPlatform,
                SessionHookProfile,
                pid,
                ProcessStamp.Of(pid)?.StartUtcTicks ?? 0L,
                QuickDrops));
            StartDropWatch(pid);
            Log.Information("pol.exe {Pid} is watched for a lost connection, to log account {Account} back in", pid, account.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            HookFiles.Delete(pid, "restart");
            Log.Warning(ex, "Could not set up logging back in for pol.exe {Pid}", pid);
        }
    }

    /// <summary>
    /// _played is cleared before StopHold, since StopHold leaves a played session running.
    /// </summary>
    private void EndUnstartedPlay()
    {
        Credentials.DeletePlay();
        lock (_gate)
        {
            _played = false;
        }
        StopHold();
    }

    /// <summary>
    /// Null when no pid is held; otherwise waits for exit and logs the end with its code.
    /// </summary>
    public async Task<int?> WaitForExitAsync()
    {
        if (Pid is not int pid)
        {
            return null;
        }
        int? exit = await ExitCodeAsync(pid).ConfigureAwait(false);
        LogGameEnd(pid, exit);
        return exit;
    }

    /// <summary>
    /// Opens the pid afresh; if that fails because it is gone, falls back to the held Process when
    /// it is the same pid and has exited.
    /// </summary>
    private async Task<int?> ExitCodeAsync(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }
        Process? held = _polProc;
        try
        {
            return held == null || !held.HasExited || held.Id != pid ? null : held.ExitCode;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the reader and its position while it follows this pid; otherwise starts a new reader
    /// at 0, which reads the log from its start.
    /// </summary>
    private HookLog LogOf(int pid)
    {
        string path = HookFiles.PathFor(pid, "log");
        HookLog? current = _hookLog;
        if (current == null || current.Path != path)
        {
            return _hookLog = new HookLog(path, 0);
        }
        return current;
    }

    internal EarlyStart.Chain? EarlyChain { get; init; }

    /// <summary>
    /// Early starts are only wanted for Ashita or Windower.
    /// </summary>
    private bool ThirdPartyLogin(SessionOptions options)
    {
        ThirdPartyHook platform = PlatformFor(options);
        return platform == ThirdPartyHook.Ashita || platform == ThirdPartyHook.Windower;
    }

    /// <summary>
    /// State of one early login: its own progress sink, a request carrying only the stamped
    /// options, a token source for cancelling, one for the expiry timer, Gone completed once
    /// disposed, and the stage Prepare fills.
    /// </summary>
    private sealed class AheadLogin
    {
        private string _profileId;
        private ThirdPartyHook _platform;

        public AheadLogin(string profileId, ThirdPartyHook platform, SessionOptions options)
        {
            _profileId = profileId;
            _platform = platform;
            Progress = new AheadProgress();
            Request = new LoginRequest(new PolAccount("", ""), new SquareEnixAccount("", ""), "") { Options = options };
            Cts = new CancellationTokenSource();
            Expiry = new CancellationTokenSource();
            Gone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Stage = new LoginStage();
        }

        internal AheadProgress Progress { get; }

        internal LoginRequest Request { get; }

        internal CancellationTokenSource Cts { get; }

        internal CancellationTokenSource Expiry { get; }

        internal TaskCompletionSource Gone { get; }

        internal LoginStage Stage { get; }

        internal Task<int?> Result { get; set; } = null!;

        /// <summary>
        /// Options not compared here, such as character or world, don't stop a match.
        /// </summary>
        internal bool Matches(string otherProfile, ThirdPartyHook otherPlatform, SessionOptions other)
        {
            return _profileId == otherProfile
                && _platform == otherPlatform
                && Request.Options.ThirdPartyHookProfile == other.ThirdPartyHookProfile
                && SameLists(Request.Options.WindowerLists, other.WindowerLists)
                && SameList(Request.Options.WindowerShared, other.WindowerShared)
                && Request.Options.TakesOver == other.TakesOver;
        }

        /// <summary>
        /// Logs a faulted result at debug level, then disposes the stage and both token sources; a
        /// dispose failure is logged, not thrown.
        /// </summary>
        internal void Clear(Task result)
        {
            AggregateException? error = result.Exception;
            if (error != null)
            {
                Log.Debug(error, "The early start ended badly");
            }
            try
            {
                Stage.Dispose();
                Cts.Dispose();
                Expiry.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Ending the early start failed");
            }
        }

        /// <summary>
        /// Cancels and blocks until Prepare returns, then clears. A taken early login isn't in
        /// _aheadGone, so Gone isn't completed.
        /// </summary>
        internal void Abandon()
        {
            Expiry.Cancel();
            Cts.Cancel();
            try
            {
                Result.Wait();
            }
            catch (AggregateException)
            {
            }
            Clear(Result);
        }

        /// <summary>
        /// Two nulls match and one null doesn't; otherwise the same count and, for each key, an
        /// equal list, whatever the key order.
        /// </summary>
        private static bool SameLists(
            IReadOnlyDictionary<string, WindowerAddonList>? a,
            IReadOnlyDictionary<string, WindowerAddonList>? b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            return a.Count == b.Count
                && a.All(kv => b.TryGetValue(kv.Key, out WindowerAddonList? other) && SameList(kv.Value, other));
        }

        /// <summary>
        /// Order and case matter: addons a,b and b,a differ.
        /// </summary>
        private static bool SameList(WindowerAddonList? a, WindowerAddonList? b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            return a.UseGlobal == b.UseGlobal
                && a.Addons.SequenceEqual(b.Addons, StringComparer.Ordinal)
                && a.Plugins.SequenceEqual(b.Plugins, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Dispose releases the viewer hold, then drops and ends any early start.
    /// </summary>
    private sealed class LoginStage : IDisposable
    {
        internal EarlyLogin? Early;
        internal IDisposable? ViewerHold;

        public void Dispose()
        {
            ViewerHold?.Dispose();
            Early?.Drop();
            Early?.End();
        }

        internal string ViewerDir = "";
        internal string PolExe = "";
        internal string LauncherExe = "";
    }

    /// <summary>
    /// Runs the Windower or Ashita start during the viewer update, so pol can wait for the login.
    /// _voice holds progress reports, _current is the running start, and _restarted allows one
    /// restart in Take.
    /// </summary>
    private sealed class EarlyLogin
    {
        private PolSession _owner;
        private LoginRequest _request;
        private string _viewerDir;
        private string _polExe;
        private string _launcherExe;
        private CancellationToken _ct;
        private bool _ahead;
        private readonly HeldProgress _voice;
        private readonly WindowerUpdateAnswers _answers;
        private EarlyStart? _current;
        private bool _restarted;

        public EarlyLogin(
            PolSession owner,
            LoginRequest request,
            string viewerDir,
            string polExe,
            string launcherExe,
            CancellationToken ct,
            bool ahead = false)
        {
            _owner = owner;
            _request = request;
            _viewerDir = viewerDir;
            _polExe = polExe;
            _launcherExe = launcherExe;
            _ct = ct;
            _ahead = ahead;
            _voice = new HeldProgress(_request.Progress);
            _answers = new WindowerUpdateAnswers();
        }

        internal bool Active => _current != null;

        internal string? LaunchId { get; private set; }

        internal WindowerUpdateAnswers Answers => _answers;

        /// <summary>
        /// Only for Ashita or Windower, and not while the prestarter holds a pol.
        /// </summary>
        private bool Wanted => _owner.ThirdPartyLogin(_request.Options) && !_owner.Prestarter.Holding;

        internal void BeforeLock()
        {
            if (Wanted)
            {
                _owner._watcher.BeforeStart(_viewerDir, "before the login");
            }
        }

        /// <summary>
        /// Begins only when the update locked with nothing queued, no queued work is pending, the
        /// build is supported and nothing is cancelled; the launch id is made under _gate.
        /// </summary>
        internal void OnLocked(bool noneQueued)
        {
            if (!noneQueued || !Wanted || _ct.IsCancellationRequested)
            {
                return;
            }
            if (_owner.QueuePending(_viewerDir) || !_owner.BuildSupported(_viewerDir))
            {
                return;
            }
            lock (_owner._gate)
            {
                LaunchId = _owner.Credentials.NewLaunchId();
            }
            Begin();
        }

        /// <summary>
        /// Builds a prestart launch through the platform's start chain, or EarlyChain when set. An
        /// ahead login parks the stamp in Records, while a normal one saves it under the profile;
        /// Records.Clear is passed to EarlyStart alongside.
        /// </summary>
        private void Begin()
        {
            _owner.Windower.Forget();
            ProcessStartInfo psi = Watcher.LauncherStart(_launcherExe, _polExe);
            HookEnvironment.SetPrestart(psi.Environment, true);
            SessionOptions options = _request.Options;
            string? launchId = LaunchId;
            bool ashita = _owner.PlatformFor(_request.Options) == ThirdPartyHook.Ashita;
            EarlyStart.Chain chain = _owner.EarlyChain ?? (ashita
                ? new EarlyStart.Chain((progress, token, hookStarted) =>
                    AshitaLauncher.StartViaAshita(
                        _owner._settings, _owner._watcher, psi, _polExe, launchId, options.ThirdPartyHookProfile,
                        progress, token, hookStarted, null, null, options.AshitaLeaveOut, options.SkipMovie))
                : new EarlyStart.Chain((progress, token, _) =>
                    _owner.Windower.Start(psi, _polExe, launchId, options, progress, token, _answers)));
            Action<ProcessStamp> started = _ahead
                ? new Action<ProcessStamp>(_owner.Records.Park)
                : stamp => _owner.Records.Save(stamp, _request.ProfileId);
            _current = new EarlyStart(
                chain,
                _voice,
                _owner._pol,
                started,
                _owner.Records.Clear,
                _owner.EarlyEndGrace,
                ashita ? "PlayOnline didn't start. Try again in a moment." : "PlayOnline didn't start with Windower. Try again in a moment.",
                _ct);
            _current.Start();
        }

        internal void Release(bool withLine = true)
        {
            _voice.Release(withLine);
        }

        internal string? Failed => _current?.Failure;

        internal void Drop()
        {
            _voice.Drop();
        }

        /// <summary>
        /// Clears _current first, so a second call returns false; otherwise returns what
        /// EarlyStart.End reports.
        /// </summary>
        internal bool End()
        {
            EarlyStart? current = _current;
            _current = null;
            if (current == null)
            {
                return false;
            }
            return current.End();
        }

        /// <summary>
        /// Waits for the early start, then hands it the login environment; success tracks its hook
        /// and returns its pid. Cancellation or a reported failure ends it and returns null. If the
        /// handover fails, the start is ended and begun once more after BeforeStart; a second
        /// failed handover reports failure.
        /// </summary>
        internal int? Take(ProcessStartInfo psi, CancellationToken token)
        {
            IProgress<LaunchProgress>? progress = _request.Progress;
            while (true)
            {
                EarlyStart current = _current!;
                if (!current.Wait(token) || token.IsCancellationRequested)
                {
                    progress?.Report(LaunchProgress.Cancelled(End()));
                    return null;
                }
                string? failure = current.Failure;
                if (failure != null)
                {
                    End();
                    progress?.Report(LaunchProgress.Failed(failure));
                    return null;
                }
                if (current.HandOver(psi.Environment))
                {
                    if (current.Hook is ProcessStamp hook)
                    {
                        _owner.HookTracker.Track(hook);
                    }
                    _current = null;
                    return current.Pid;
                }
                End();
                if (_restarted)
                {
                    progress?.Report(LaunchProgress.Failed(_owner.PlatformFor(_request.Options) == ThirdPartyHook.Ashita
                        ? "PlayOnline didn't start. Try again in a moment."
                        : "PlayOnline didn't start with Windower. Try again in a moment."));
                    return null;
                }
                _restarted = true;
                Log.Warning("The waiting pol.exe was ended by something else before it got its login, starting it again");
                _owner._watcher.BeforeStart(_viewerDir, "before starting again");
                Begin();
            }
        }
    }
}
