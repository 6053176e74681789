using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Provenance.Common.Game;
using Provenance.Common.Security;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.Views.Install;
using Serilog;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace Provenance.Wpf.Services;

/// <summary>Keeps Provenance up to date and applies updates when they're ready.</summary>
public static partial class SelfUpdate
{
    /// <summary>The Velopack channel Provenance downloads updates from.</summary>
    public const string UpdateServer = "https://updates.example/";

    /// <summary>
    /// How long a check or a feed read may take before it is given up.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The longest gap allowed between download progress reports.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The shortest time between two quiet checks.
    /// </summary>
    private static readonly TimeSpan QuietGap = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How long other copies get to close when asked.
    /// </summary>
    private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UncountedWait = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ScanLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Processes that keep install files open when run from the install folder.
    /// </summary>
    private static readonly string[] InUseNames = ["Provenance", "Provenance Watcher", "pol"];

    internal static readonly Problem CantCheck =
        new("Provenance couldn't check for updates",
            "Provenance has to be up to date before it can start. Check your internet connection and try again.",
            true);
    internal static readonly Problem CantStartCheck =
        new("Provenance couldn't check for updates",
            "Provenance has to be up to date before it can start. Try again, and if this keeps happening, reinstall Provenance.",
            true);
    internal static readonly Problem CantDownload =
        new("Provenance couldn't download the update",
            "Provenance has to be up to date before it can start. Check your internet connection and try again.",
            true);
    internal static readonly Problem CantInstall =
        new("Provenance couldn't install the update",
            "Provenance has to be up to date before it can start. Restart your PC and try again.",
            true);
    internal static readonly Problem CantVerify =
        new("Provenance couldn't verify the update",
            "Provenance has to be up to date before it can start. The update didn't pass its security check, so it wasn't installed. Try again later.",
            true);

    /// <summary>Shown once an update has been downloaded and is waiting for the next start.</summary>
    internal const string WaitingText =
        "Provenance needs to update, you can either restart the app to do it now, or it will happen the next time it's started.";

    /// <summary>
    /// Has to match the start of the Detail texts exactly, trailing space included, or
    /// RestartDetail keeps the whole text.
    /// </summary>
    private const string HasToUpdate = "Provenance has to be up to date before it can start. ";

    /// <summary>Told to a start from the command line while another copy is installing an update.</summary>
    public const string CommandLineWhileInstalling =
        "Provenance is installing an update right now. Try the command again once it's finished.";

    /// <summary>Shown after a restart where the update was held back because the game was still running.</summary>
    internal const string HeldBackText =
        "FINAL FANTASY XI didn't close, so the update wasn't installed. It'll be installed the next time Provenance starts with the game closed.";

    /// <summary>How long a game gets to close when asked before it's ended.</summary>
    internal const int GraceMs = 5000;

    /// <summary>The gap between the two passes that close the games.</summary>
    internal const int RescanMs = 2000;

    /// <summary>How long ending one game may take.</summary>
    internal const int HardEndMs = 2000;

    /// <summary>
    /// Set when an update is left for the next start. Only ForgetForTest clears it.
    /// </summary>
    private static volatile bool _waiting;
    private static long _lastQuiet = long.MinValue;
    private static string? _tag;
    private static UpdateWindow? _installWindow;
    private static HandOver? _handOver;

    /// <summary>When the last quiet check ran, in milliseconds of <see cref="Environment.TickCount64"/>.</summary>
    private static long LastQuiet
    {
        // Interlocked, so the 64-bit value isn't read or written torn.
        get => Interlocked.Read(in _lastQuiet);
        set => Interlocked.Exchange(ref _lastQuiet, value);
    }

    /// <summary>Tells whether the running Provenance was installed by Velopack.</summary>
    /// <remarks>
    /// True when this copy sits in a Velopack install, where it has a <c>sq.version</c> marker and
    /// <c>Update.exe</c> one folder up. False for a copy run from a build folder, so development never
    /// checks for updates or waits at the start.
    /// </remarks>
    public static bool InstalledCopy { get; } =
        File.Exists(Path.Combine(AppContext.BaseDirectory, "sq.version")) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"));

    /// <summary>Supplies the source the feed is read from in a copy that wasn't installed by Velopack.</summary>
    internal static Func<ChannelSource>? HandCopiedSource { get; set; }

    /// <summary>The version of this copy, as the feed's tag is worked out against it.</summary>
    internal static Func<SemanticVersion?> OwnVersion { get; set; } = VersionTag.Own;

    /// <summary>Hands a release to Update.exe.</summary>
    internal static Action<IVelopackLocator, VelopackAsset, string[]> Apply { get; set; } = ApplyForReal;

    /// <summary>The tag for this copy worked out from the release feed, if it has been read.</summary>
    internal static string? Tag => Volatile.Read(ref _tag);

    /// <summary>Raised when <see cref="Tag"/> changes.</summary>
    internal static event Action? TagChanged;

    /// <summary>Brings Provenance up to date and applies a downloaded update before the app starts.</summary>
    /// <returns><see langword="true"/> when this copy must stop.</returns>
    public static Task<bool> RunAsync(LaunchArgs args, bool noAutoLogin)
    {
        if (InstalledCopy)
        {
            return RunAsync(args, noAutoLogin, Open, WindowManager.ShowUpdate,
                text => StartupErrors.Show("Provenance", text, offerLogs: false));
        }

        Log.Information("Not an installed copy, so no update check");
        return Task.FromResult(false);
    }

    /// <summary>Everything <see cref="RunAsync(LaunchArgs, bool)"/> needs that has to be fixed in tests.</summary>
    /// <param name="args">How this run was started.</param>
    /// <param name="noAutoLogin">Keep this run from logging in when the restart is Update.exe's doing.</param>
    /// <param name="open">The Velopack objects for the install Provenance is running from.</param>
    /// <param name="newWindow">Makes the window that's up while this works.</param>
    /// <param name="tell">Tells a start from the command line that another copy is installing an update.</param>
    /// <returns><see langword="true"/> when the copy that opened this must stop.</returns>
    internal static async Task<bool> RunAsync(LaunchArgs args, bool noAutoLogin, Func<Updater> open,
        Func<UpdateWindow> newWindow, Action<string>? tell = null)
    {
        UpdateWindow? window = null;
        using var quit = new CancellationTokenSource();

        void Cancel(object? sender, EventArgs e) => quit.Cancel();

        // The window is made and hooked up at most once. Later calls only switch it back to the
        // checking view.
        UpdateWindow ShowIt()
        {
            if (window == null)
            {
                window = newWindow();
                window.Closed += Cancel;
            }
            window.ShowChecking();
            return window;
        }

        var handedOver = false;
        // Copied because a retry has to clear it without touching args.
        var afterUpdate = args.AfterUpdate;

        try
        {
            while (true)
            {
                Problem problem;
                try
                {
                    var step = await Attempt(open, afterUpdate, args.ForRestart(noAutoLogin), ShowIt, quit.Token);
                    handedOver = step == Step.HandedOver;
                    if (step == Step.Close && args.FromCommandLine)
                    {
                        tell?.Invoke(CommandLineWhileInstalling);
                    }

                    // Close and HandedOver both mean this copy stops.
                    return step != Step.Start;
                }
                catch (UpdateProblem e)
                {
                    problem = e.Problem;
                }
                catch (OperationCanceledException) when (quit.IsCancellationRequested)
                {
                    // Only the person closing the window cancels quit. The loop then stops at the
                    // next check instead of asking again.
                    problem = CantCheck;
                }

                // A retry is no longer Update.exe's own restart after an install.
                afterUpdate = false;

                // Stops when the person closed the window or there's no window to ask in.
                if (quit.IsCancellationRequested || window == null || !await window.AskTryAgain(problem.Title, problem.Detail))
                {
                    Log.Information("Provenance isn't starting, it couldn't be brought up to date");
                    return true;
                }

                Log.Information("Trying the update again");
            }
        }
        finally
        {
            // A window that was handed over stays up while the install takes over.
            if (window != null)
            {
                // Unhooked before closing, so neither this Close nor a later close of a
                // handed-over window cancels a source that is about to be disposed.
                window.Closed -= Cancel;
                if (!handedOver)
                {
                    try
                    {
                        window.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "The update window would not close");
                    }
                }
            }
        }
    }

    /// <summary>What one pass of <see cref="RunAsync(LaunchArgs, bool)"/> needed done before the app starts.</summary>
    /// <value>
    /// <list type="bullet">
    /// <item><description><see cref="Start"/>: Run as usual.</description></item>
    /// <item><description><see cref="Close"/>: Another copy of Provenance is updating and restarts Provenance itself, so this one stops.</description></item>
    /// <item><description><see cref="HandedOver"/>: A downloaded update was handed to Update.exe, which applies it and restarts Provenance.</description></item>
    /// </list>
    /// </value>
    private enum Step
    {
        Start, Close, HandedOver,
    }

    /// <summary>One pass at bringing Provenance up to date, throwing when that pass should be tried again.</summary>
    /// <param name="show">Shows the window the first time anything has to happen, and the window handed back otherwise.</param>
    /// <param name="restartArgs">What Provenance is started again with once Update.exe has installed the update.</param>
    /// <param name="afterUpdate">Whether this start is Update.exe's own restart after an install.</param>
    private static async Task<Step> Attempt(Func<Updater> open, bool afterUpdate, string[] restartArgs,
        Func<UpdateWindow> show, CancellationToken quit)
    {
        Updater o;
        try
        {
            o = open();
        }
        catch (Exception e)
        {
            Log.Warning(e, "Update check could not start");
            // The window is shown before throwing, so there's somewhere to offer trying again.
            show();
            throw new UpdateProblem(CantStartCheck);
        }

        var (updates, root, source, locator) = o;
        if (!updates.IsInstalled)
        {
            Log.Information("Not an installed copy, so no update check");
            return Step.Start;
        }

        // Update.exe relaunches Provenance itself once the install is done, so starting another copy now would
        // be holding the update up.
        var updater = FindRunning(root, "Update");
        if (updater != null)
        {
            Log.Information("{Updater} is installing an update and starts Provenance again afterwards, so this copy closes", updater);
            return Step.Close;
        }

        // Files another copy has open can't be replaced, so the update waits for a start without them. Copies
        // are matched by the folder they run from.
        var running = FindRunning(root, InUseNames);
        // No window is shown in this case, and Provenance starts without updating.
        if (running != null)
        {
            Log.Information("{Process} is running from the install folder, so an update waits for a start without it", running);
            return Step.Start;
        }

        // The window comes up once there's a check to wait for.
        var window = show();

        // This start is Update.exe's restart, yet an update is still pending, so the install didn't go through.
        if (afterUpdate && updates.UpdatePendingRestart?.Version is { } pending)
        {
            Log.Warning("Provenance {Version} did not install, this is still {Current}", pending, updates.CurrentVersion);
            throw new UpdateProblem(CantInstall);
        }

        var update = await Check(updates, quit, CheckTimeout);
        if (update == null)
        {
            return Step.Start;
        }

        var target = update.TargetFullRelease;
        await DownloadChecked(updates, update, window, quit);

        // A copy might have started while this was downloading. Leave the update for the next start, and
        // remember it's waiting.
        running = FindRunning(root, InUseNames);
        if (running != null)
        {
            Log.Information("Not installing {Version} yet, {Process} started from the install folder meanwhile", target.Version, running);
            _waiting = true;
            return Step.Start;
        }

        // Rechecked after the last look for running copies and before the install is queued. A
        // refusal throws CantVerify.
        await CheckBeforeInstall(source, locator, target, quit);
        // Nothing is started yet. Update.exe starts only when Provenance exits, through
        // HandOverAfterExit.
        QueueInstall(window, locator, target, restartArgs);
        return Step.HandedOver;
    }

    /// <summary>Downloads an update, or explains the problem and lets this throw.</summary>
    /// <exception cref="UpdateProblem">The download failed or the update wasn't accepted.</exception>
    private static async Task DownloadChecked(UpdateManager updates, UpdateInfo update, UpdateWindow window,
        CancellationToken quit)
    {
        var target = update.TargetFullRelease;
        try
        {
            await Download(updates, update, window, quit);
        }
        catch (OperationCanceledException) when (quit.IsCancellationRequested)
        {
            // Cancellation by the person is passed on instead of being shown as a download
            // failure.
            throw;
        }
        catch (ReleaseRefusedException e)
        {
            Log.Warning("Provenance {Version} was refused: {Reason}", target.Version, e.Message);
            throw new UpdateProblem(CantVerify);
        }
        catch (Exception e)
        {
            Log.Warning(e, "The download of Provenance {Version} failed", target.Version);
            throw new UpdateProblem(CantDownload);
        }
    }

    /// <summary>What <see cref="PrepareRestartAsync()"/> has to report when there's nothing to install.</summary>
    internal static readonly Problem NothingToInstall =
        new("There's no update to install right now",
            "Provenance is up to date, so nothing has been closed.",
            CanRetry: false);

    /// <summary>
    /// The way a restart that never needed to download ends, keyed off how many copies of Provenance the
    /// asking came back closed from.
    /// </summary>
    /// <param name="closed">How many copies of Provenance closed before the restart was abandoned.</param>
    /// <returns>The message the restart finishes with.</returns>
    internal static Problem NothingToInstallAfter(int closed) =>
        closed == 0
            ? NothingToInstall
            : new Problem("There's no update to install right now",
                "Provenance is up to date, so there's nothing to install.",
                CanRetry: false);

    /// <summary>Names the <see cref="UpdateProblem"/> <see cref="PrepareRestartAsync()"/> throws when another copy will not close.</summary>
    /// <param name="others">What is left of it and how many copies were asked to close.</param>
    /// <param name="closedBefore">How many copies of Provenance closed in an earlier attempt of the same request.</param>
    /// <returns>The message the restart finishes with.</returns>
    internal static Problem CantClose(Others others, int closedBefore = 0) =>
        closedBefore + others.Asked - others.Left <= 0
            ? new Problem("Provenance couldn't close another copy",
                "Another copy of Provenance is still running, so nothing has been closed or updated. Close it yourself, then try again.",
                CanRetry: true)
            : new Problem("Provenance couldn't close another copy",
                "Some copies of Provenance closed, but another is still running, so the update wasn't installed. Close it yourself, then try again.",
                CanRetry: true);

    /// <summary>
    /// Downloads and checks the update, closes the other copies of Provenance and queues the install for
    /// when this copy exits.
    /// </summary>
    /// <param name="open">The Velopack objects for the install Provenance is running from.</param>
    /// <param name="newWindow">Makes the window that shows what's happening, at most once.</param>
    /// <param name="closeOthers">Closes the other copies of Provenance once the update is ready, reporting what was left running.</param>
    /// <returns><see langword="true"/> when the install is queued and the caller should exit.</returns>
    /// <remarks>
    /// Every copy has to close or the update is never installed, so once the update is ready
    /// <paramref name="closeOthers"/> runs and the install is queued once they've gone. The window stays on
    /// screen when the install is queued.
    /// </remarks>
    internal static async Task<bool> PrepareRestartAsync(Func<Updater> open, Func<UpdateWindow> newWindow,
        Func<CancellationToken, Task<Others>> closeOthers)
    {
        using var quit = new CancellationTokenSource();
        var window = newWindow();
        // Closing the window and asking to cancel both end the attempt.
        EventHandler cancel = (_, _) => quit.Cancel();
        window.Closed += cancel;
        window.CancelRequested += cancel;

        var going = false;
        // A reference type, so closes counted in one attempt carry into the next.
        var tally = new Tally();

        try
        {
            while (true)
            {
                Problem problem;
                try
                {
                    window.ShowChecking();
                    var handed = await Verified(open, window, closeOthers, tally, quit.Token);
                    going = handed;
                    return handed;
                }
                catch (UpdateProblem e)
                {
                    problem = e.Problem;
                }
                catch (OperationCanceledException) when (quit.IsCancellationRequested)
                {
                    // A cancel ends the restart without asking to try again.
                    Log.Information("Restart Now was cancelled, {Closed} other copies had already closed", tally.Closed);
                    return false;
                }

                if (quit.IsCancellationRequested ||
                    !await window.AskTryAgain(problem.Title, problem.RestartDetail, problem.CanRetry))
                {
                    if (tally.Closed == 0)
                    {
                        Log.Information("Restart Now stopped, nothing was closed");
                    }
                    else
                    {
                        Log.Information("Restart Now stopped, {Closed} other copies had already closed", tally.Closed);
                    }

                    return false;
                }
            }
        }
        finally
        {
            // Once the install is queued the window stays up until the hand-over.
            window.Closed -= cancel;
            // Unhooked first, so a kept window closing after the hand-over doesn't cancel a
            // disposed source.
            window.CancelRequested -= cancel;
            if (!going)
            {
                try
                {
                    window.Close();
                }
                catch (Exception e)
                {
                    Log.Debug(e, "The update window would not close");
                }
            }
        }
    }

    /// <summary>Brings Provenance up to date so a fresh copy can be started, or reports that there's nothing to install.</summary>
    /// <param name="open">The Velopack objects for the install Provenance is running from.</param>
    /// <param name="window">The window telling the person what's happening.</param>
    /// <param name="closeOthers">Closes the other copies of Provenance once the update is ready, reporting what was left running.</param>
    /// <param name="tally">Counts the copies of Provenance the asking has closed across its attempts.</param>
    /// <returns><see langword="true"/> when the caller should relaunch, <see langword="false"/> when this isn't an installed copy.</returns>
    /// <exception cref="UpdateProblem">The check, the download or the install step failed, or there's nothing to install, carrying the problem to show.</exception>
    private static async Task<bool> Verified(Func<Updater> open, UpdateWindow window,
        Func<CancellationToken, Task<Others>> closeOthers, Tally tally, CancellationToken quit)
    {
        Updater o;
        try
        {
            o = open();
        }
        catch (Exception e)
        {
            Log.Warning(e, "Update check could not start");
            throw new UpdateProblem(CantStartCheck);
        }

        var (updates, _, source, locator) = o;
        if (!updates.IsInstalled)
        {
            return false;
        }

        var update = await Check(updates, quit, CheckTimeout);
        if (update == null)
        {
            // Closing other copies that were going to get an update now having nothing to install would
            // leave those copies closed for no reason, so say that instead and stop.
            Log.Information("There's no update to restart for");
            throw new UpdateProblem(NothingToInstallAfter(tally.Closed));
        }

        var target = update.TargetFullRelease;
        await DownloadChecked(updates, update, window, quit);
        // Checked before any other copy is closed, so a refused release never closes them.
        await CheckBeforeInstall(source, locator, target, quit);

        // The window says so as soon as the download is in, so the wait on the other copies closing doesn't
        // read as being stuck downloading.
        window.ShowWaitingToClose();
        var others = await closeOthers(quit);

        // How many copies were shut now is recorded before looking at whether any are still open, so a
        // retry that finds the rest gone can say it closed some already.
        tally.Closed += Math.Max(0, others.Asked - others.Left);
        // Cancellation is checked after the tally is recorded, so the cancel log reports what
        // already closed.
        quit.ThrowIfCancellationRequested();
        if (others.Left > 0)
        {
            // The earlier attempts' count is the tally less this attempt's closes. Example: a
            // tally of 3 after this attempt closed 1 passes 2.
            throw new UpdateProblem(CantClose(others, tally.Closed - (others.Asked - others.Left)));
        }

        QueueInstall(window, locator, target, LaunchArgs.ForRestartNow());
        return true;
    }

    /// <summary>Prepares the restart for an update, or does nothing in a copy that wasn't installed by Velopack.</summary>
    internal static Task<bool> PrepareRestartAsync() =>
        InstalledCopy
            ? PrepareRestartAsync(Open, WindowManager.ShowUpdate,
                ct => CloseOtherCopiesAsync(ct))
            : Task.FromResult(false);

    /// <summary>Checks a downloaded release once more just before it's installed.</summary>
    /// <exception cref="UpdateProblem">The release was refused or its check couldn't be downloaded.</exception>
    internal static async Task CheckBeforeInstall(ChannelSource source, IVelopackLocator locator, VelopackAsset target,
        CancellationToken quit)
    {
        var packages = locator.PackagesDir;
        // Without a packages folder, the recheck gets no file path.
        var file = packages != null ? Path.Combine(packages, target.FileName) : null;
        try
        {
            await source.RecheckAsync(target, file, quit);
        }
        catch (OperationCanceledException) when (quit.IsCancellationRequested)
        {
            throw;
        }
        catch (ReleaseRefusedException e)
        {
            Log.Warning("Provenance {Version} was refused before the install: {Reason}", target.Version, e.Message);
            throw new UpdateProblem(CantVerify);
        }
        catch (Exception e)
        {
            Log.Warning(e, "The statement for Provenance {Version} didn't download", target.Version);
            throw new UpdateProblem(CantDownload);
        }
    }

    /// <summary>Makes the Velopack objects for the install Provenance is running from.</summary>
    private static Updater Open()
    {
        var locator = VelopackLocator.Current;
        // NoteFeed is handed to the source so every feed read updates the tag.
        var source = new ChannelSource(UpdateServer, locator.CurrentlyInstalledVersion, null, null, NoteFeed, null);
        return new Updater(new UpdateManager(source, null, locator),
            locator.RootAppDir ?? throw new InvalidOperationException("Velopack found no install folder."),
            source, locator);
    }

    /// <summary>Checks for an update, giving up after <paramref name="timeout"/>.</summary>
    /// <returns>The update, or <see langword="null"/> when Provenance is up to date.</returns>
    /// <exception cref="UpdateProblem">The check failed or took too long.</exception>
    internal static async Task<UpdateInfo?> Check(UpdateManager updates, CancellationToken quit, TimeSpan timeout)
    {
        Log.Information("Checking for updates (version {Version})", updates.CurrentVersion);
        // A full check also resets the quiet clock, so a quiet check doesn't repeat it within
        // QuietGap.
        LastQuiet = Environment.TickCount64;
        // Run on the pool, so a check that blocks before its first await still can't keep the
        // caller past the timeout.
        var check = Task.Run(() => updates.CheckForUpdatesAsync());
        // The delay is tied to quit. A cancel therefore ends the wait at once and is rethrown
        // below instead of being reported as a slow check.
        if (await Task.WhenAny(check, Task.Delay(timeout, quit)) != check)
        {
            // The abandoned check keeps running. Its fault is observed here so it isn't left
            // unobserved.
            _ = check.ContinueWith(t => Log.Debug(t.Exception, "The abandoned update check failed"),
                TaskContinuationOptions.OnlyOnFaulted);
            quit.ThrowIfCancellationRequested();
            Log.Warning("Update check took over {Seconds}s", timeout.TotalSeconds);
            throw new UpdateProblem(CantCheck);
        }

        try
        {
            var update = await check;
            if (update == null)
            {
                Log.Information("Provenance is up to date");
            }

            return update;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Update check failed");
            throw new UpdateProblem(CantCheck);
        }
    }

    /// <summary>Checks quietly, at most every so often, whether an update is waiting for the next start.</summary>
    /// <param name="manager">Makes the update manager. When <see langword="null"/> uses the install's own.</param>
    /// <param name="timeout">How long the check may take.</param>
    /// <returns><see langword="true"/> when an update is waiting.</returns>
    internal static async Task<bool> UpdateWaitingAsync(Func<UpdateManager>? manager = null, TimeSpan? timeout = null)
    {
        // Once an update is known to be waiting, no further network check is made.
        if (_waiting)
        {
            return true;
        }

        // An injected manager is treated as an installed copy.
        var installed = manager != null || InstalledCopy;
        var now = Environment.TickCount64;
        // long.MinValue means no quiet check has run yet. It is tested before subtracting, because
        // now minus long.MinValue would overflow. Otherwise a quiet check runs at most once per
        // QuietGap, so a call five minutes after the last one returns false without touching the
        // network.
        if (LastQuiet != long.MinValue && now - LastQuiet < QuietGap.TotalMilliseconds)
        {
            return false;
        }

        // Stamped before the check, so a failed or slow check still counts toward the gap.
        LastQuiet = now;
        try
        {
            if (!installed)
            {
                // A copy that wasn't installed only reads the feed so its tag can be worked out.
                // It never reports an update waiting.
                await ReadFeedAsync(timeout ?? CheckTimeout);
                return false;
            }

            var updates = (manager ?? (() => Open().Updates))();
            if (!updates.IsInstalled)
            {
                return false;
            }

            var check = Task.Run(() => updates.CheckForUpdatesAsync());
            // There is no cancellation token here. A slow quiet check is left running and only its
            // result is ignored.
            if (await Task.WhenAny(check, Task.Delay(timeout ?? CheckTimeout)) != check)
            {
                _ = check.ContinueWith(t => Log.Debug(t.Exception, "The abandoned quiet update check failed"),
                    TaskContinuationOptions.OnlyOnFaulted);
                Log.Information("The quiet update check took too long, leaving it for the next start");
                return false;
            }

            var update = await check;
            if (update != null)
            {
                Log.Information("Provenance {Version} is waiting for the next start", update.TargetFullRelease.Version);
                _waiting = true;
            }

            return _waiting;
        }
        catch (Exception e)
        {
            Log.Information(e, "The quiet update check failed, leaving it for the next start");
            return false;
        }
    }

    /// <summary>Reads the release feed so the tag can be worked out in a copy that wasn't installed by Velopack.</summary>
    private static async Task ReadFeedAsync(TimeSpan timeout)
    {
        var source = HandCopiedSource?.Invoke()
                     ?? new ChannelSource(UpdateServer, VersionTag.Own(), null, null, NoteFeed, null);
        // The returned feed isn't used here. The tag is set through the NoteFeed callback a
        // ChannelSource is given.
        var read = Task.Run(() => source.GetReleaseFeed(new VelopackLog(), null, "", null, null));
        if (await Task.WhenAny(read, Task.Delay(timeout)) != read)
        {
            _ = read.ContinueWith(t => Log.Debug(t.Exception, "The abandoned feed read failed"),
                TaskContinuationOptions.OnlyOnFaulted);
            Log.Information("Reading the update feed took too long, so the title has no tag");
            return;
        }

        // Awaited so a failed read surfaces in UpdateWaitingAsync's catch.
        await read;
    }

    private static void SetTag(string? tag) => Volatile.Write(ref _tag, tag);

    /// <summary>Works out the tag for this copy from the versions in the feed and raises <see cref="TagChanged"/> when it changes.</summary>
    internal static void NoteFeed(IReadOnlyList<SemanticVersion> feed)
    {
        // An empty feed keeps whatever tag is already known.
        if (feed.Count == 0)
        {
            return;
        }

        var own = OwnVersion();
        if (own == null)
        {
            return;
        }

        var tag = VersionTag.For(own, feed);
        // TagChanged is raised only on a real change.
        if (tag == Tag)
        {
            return;
        }

        SetTag(tag);
        TagChanged?.Invoke();
    }

    /// <summary>Forgets a queued install and closes its window.</summary>
    internal static void DropHandOver()
    {
        // The hand-over is cleared before the window, so an exit from here on doesn't start
        // Update.exe.
        Interlocked.Exchange(ref _handOver, null);
        var window = Interlocked.Exchange(ref _installWindow, null);
        if (window == null)
        {
            return;
        }

        try
        {
            // Invoke, since this can run off the window's thread, for example from
            // EndGamesForHandOver.
            window.Dispatcher.Invoke(window.Close);
        }
        catch (Exception e)
        {
            Log.Debug(e, "The update window would not close");
        }
    }

    /// <summary>Says so when this start follows an update that was held back.</summary>
    internal static void TellIfHeldBack(LaunchArgs args, NoticeBanner notice)
    {
        if (args.UpdateHeld)
        {
            notice.Show(HeldBackText, "InformationOutline", NoticeTarget.None, null, 0, true);
        }
    }

    /// <summary>Works out what Provenance is started again with as it exits.</summary>
    /// <param name="restartOnExit">Whether Provenance restarts itself.</param>
    /// <param name="restartForUpdate">Whether the exit is for a queued install.</param>
    /// <param name="gamesClear">Closes the games first. When <see langword="null"/> uses <see cref="EndGamesForHandOver"/>.</param>
    /// <returns>The arguments to start Provenance again with, or <see langword="null"/> to not start it.</returns>
    internal static string[]? AfterExit(bool restartOnExit, bool restartForUpdate, Func<bool>? gamesClear = null)
    {
        if (restartForUpdate)
        {
            // Games are closed only when the exit is for a queued install.
            var clear = gamesClear ?? (() => EndGamesForHandOver());
            if (!clear())
            {
                DropHandOver();
                return ["--noautologin", "--update-held"];
            }
        }

        if (restartOnExit)
        {
            return [];
        }

        // HandOverAfterExit is false only when Update.exe failed to start. Provenance then starts
        // itself again with the queued restart arguments. Having nothing queued, or a hand-over
        // that started, means no restart from here.
        if (!HandOverAfterExit(out var restartArgs))
        {
            return restartArgs;
        }

        return null;
    }

    /// <summary>Shows that an update is waiting.</summary>
    internal static void ShowWaiting(UpdateBanner banner) => banner.Show();

    /// <summary>Shows the banner when a quiet check finds an update waiting.</summary>
    internal static async Task TellIfUpdateWaiting(UpdateBanner banner)
    {
        if (await UpdateWaitingAsync())
        {
            ShowWaiting(banner);
        }
    }

    /// <summary>Puts everything static back the way it starts, for tests.</summary>
    internal static void ForgetForTest()
    {
        _waiting = false;
        LastQuiet = long.MinValue;
        SetTag(null);
        HandCopiedSource = null;
        OwnVersion = VersionTag.Own;
        Apply = ApplyForReal;
        Volatile.Write(ref _installWindow, null);
    }

    /// <summary>The other live copies of Provenance and how many of them were asked to close.</summary>
    /// <param name="Asked">How many copies were asked to close, whether or not they chose to.</param>
    /// <param name="Left">How many were still running when the wait ended.</param>
    internal sealed record Others(int Asked, int Left)
    {
        /// <summary>Nothing else running, so there's nothing to wait for.</summary>
        public static readonly Others None = new(0, 0);
    }

    /// <summary>The copies of Provenance a <see cref="PrepareRestartAsync()"/> has already closed across its attempts.</summary>
    /// <remarks>Kept across the attempts, so a retry's final message can say how many closed already.</remarks>
    private sealed class Tally
    {
        /// <summary>How many copies of Provenance the asking has closed so far.</summary>
        public int Closed;
    }

    /// <summary>
    /// Closes the other copies of Provenance after the update is ready, so it's installed before another
    /// copy would stop it.
    /// </summary>
    /// <param name="ct">Ends the wait early.</param>
    internal static Task<Others> CloseOtherCopiesAsync(CancellationToken ct = default)
    {
        var root = InstallRoot();
        return root == null
            ? Task.FromResult(Others.None)
            : CloseOthers(root, CountRunning, CloseRequest.AskOthers, RestartWait, ct);
    }

    /// <summary>Asks the other copies of Provenance to close, then waits for them.</summary>
    /// <param name="root">The root of the install the others have to be running from to count.</param>
    /// <param name="count">Counts the running copies, injectable so tests don't need real processes.</param>
    /// <param name="ask">Asks the running copies to close, injectable for the same reason.</param>
    /// <param name="limit">How long to wait for them to close before giving up on them.</param>
    /// <param name="ct">Ends the wait early.</param>
    internal static async Task<Others> CloseOthers(string root, Func<string, int> count, Action ask, TimeSpan limit,
        CancellationToken ct, TimeSpan? uncountedWait = null)
    {
        // Counted before asking, so Asked is the copies running when they were asked. Running
        // leaves out this process.
        var asked = count(root);
        ask();
        try
        {
            // With nothing counted, the asking still gets a moment before there's nothing to wait for.
            if (asked == 0)
            {
                // Nothing was counted, but the request still gets a short pause. A cancel here
                // ends with Others.None.
                await Task.Delay(uncountedWait ?? UncountedWait, ct);
                return Others.None;
            }

            // TickCount64 doesn't jump with the wall clock, so the deadline holds even if the
            // clock changes.
            var until = Environment.TickCount64 + (long)limit.TotalMilliseconds;
            while (true)
            {
                var left = count(root);
                if (left == 0)
                {
                    return new Others(asked, 0);
                }

                if (Environment.TickCount64 >= until)
                {
                    Log.Warning("{Left} of {Asked} other copies of Provenance didn't close when asked, so the update isn't installing", left, asked);
                    return new Others(asked, left);
                }

                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancel, Left is what is still running at that moment.
            return new Others(asked, asked == 0 ? 0 : count(root));
        }
    }

    /// <summary>How many copies of Provenance are running from Provenance's own install.</summary>
    /// <param name="root">The root of the install to count in.</param>
    private static int CountRunning(string root) =>
        Running(root, nameof(Provenance)).Count();

    /// <summary>Closes FINAL FANTASY XI running from Provenance's own install, so its update can be installed.</summary>
    /// <param name="root">The root of Provenance's install whose games to end.</param>
    /// <param name="find">Finds the games to close, injectable so tests don't need real processes. When <see langword="null"/> reads the running ones.</param>
    /// <param name="ops">Reads and ends them, injectable for the same reason. When <see langword="null"/> uses the real ones.</param>
    /// <param name="graceMs">How long the first pass waits after asking them to close before ending them.</param>
    /// <param name="rescanMs">The gap between the two passes.</param>
    /// <returns>How many were closed.</returns>
    internal static int EndGames(string root, Func<string, IEnumerable<ProcessStamp>>? find = null,
        GameOps? ops = null, int graceMs = GraceMs, int rescanMs = RescanMs)
        => EndGamesCounted(root, find, ops, graceMs, rescanMs).closed;

    /// <summary>Closes the games like <see cref="EndGames"/> and also says how many are left.</summary>
    internal static (int closed, int left) EndGamesCounted(string root,
        Func<string, IEnumerable<ProcessStamp>>? find = null, GameOps? ops = null, int graceMs = GraceMs,
        int rescanMs = RescanMs, Func<string, int>? unreadable = null)
    {
        find ??= FindGames;
        ops ??= GameOps.Real;

        // Every stamp ever found is kept, so the second pass acts only on copies that are new.
        var seen = new List<ProcessStamp>();
        var ours = new List<ProcessStamp>();

        // Takes in whatever new copies there are and closes whatever is still there.
        void CloseNew()
        {
            var fresh = find(root).Where(x => !seen.Contains(x)).ToList();
            seen.AddRange(fresh);
            // Only copies still running when found count as ours and toward the result.
            var mine = fresh.Where(ops.IsRunning).ToList();
            ours.AddRange(mine);
            foreach (var ps in mine.Where(ops.IsRunning))
            {
                ops.AskToClose(ps);
            }

            var start = Environment.TickCount64;
            // Each pass waits up to graceMs for a polite close, polling every 50 ms, before ending
            // the rest.
            while (mine.Any(ops.IsRunning) && Environment.TickCount64 - start < graceMs)
            {
                Thread.Sleep(50);
            }

            foreach (var ps in mine.Where(ops.IsRunning).ToList())
            {
                if (ops.EndHard(ps))
                {
                    Log.Information("Ended pol.exe ({Pid}), it hadn't closed", ps.Pid);
                }
                else
                {
                    Log.Warning("pol.exe ({Pid}) wouldn't end", ps.Pid);
                }
            }
        }

        CloseNew();

        // Look once more for copies that started while the first ones were closing.
        if (seen.Count > 0)
        {
            Thread.Sleep(rescanMs);
            CloseNew();
        }

        // Games whose start time can't be read can't be closed, so they count as left.
        var still = (unreadable ?? (r => UnreadableGames(r))).Invoke(root);
        // Closed is ours that are no longer running. Left is ours still running plus the
        // unreadable ones.
        return (ours.Count(s => !ops.IsRunning(s)), ours.Count(ops.IsRunning) + still);
    }

    /// <summary>Finds FINAL FANTASY XI games running from <paramref name="root"/>.</summary>
    /// <remarks>A <c>pol.exe</c> counts when any module it has loaded is in <paramref name="root"/>.</remarks>
    private static IEnumerable<ProcessStamp> FindGames(string root) =>
        Running(root, "pol").Where(p => p.stamp != null).Select(p => p.stamp!.Value);

    /// <summary>
    /// Counts the <c>pol.exe</c> running from <paramref name="root"/> whose start time can't be read, so
    /// they can't be closed.
    /// </summary>
    internal static int UnreadableGames(string root,
        Func<string, IEnumerable<(string name, int pid, ProcessStamp? stamp)>>? look = null,
        Func<int, bool>? exists = null)
    {
        look ??= r => Running(r, "pol");
        exists ??= ProcessStamp.PidRunning;
        var left = 0;
        foreach (var (_, pid, stamp) in look(root))
        {
            if (stamp == null && exists(pid))
            {
                Log.Warning("pol.exe ({Pid}) can't be closed for the update, its start time can't be read", pid);
                left++;
            }
        }

        return left;
    }

    /// <summary>Closes the games before Update.exe takes over, holding the update back when they won't close.</summary>
    /// <param name="endGames">Closes the games. When <see langword="null"/> closes those of this install.</param>
    /// <param name="countGames">Counts the games. When <see langword="null"/> counts those of this install.</param>
    /// <param name="limit">How long closing the games may take. When <see langword="null"/> worked out from how many there are.</param>
    /// <param name="scanLimit">How long counting the games may take.</param>
    /// <returns><see langword="true"/> when no game is left and the install can go ahead.</returns>
    internal static bool EndGamesForHandOver(Func<(int closed, int left)>? endGames = null,
        Func<int>? countGames = null, TimeSpan? limit = null, TimeSpan? scanLimit = null)
    {
        endGames ??= () =>
        {
            var root = InstallRoot();
            return root == null ? (0, 0) : EndGamesCounted(root, null, null, GraceMs, RescanMs);
        };
        countGames ??= () =>
        {
            var root = InstallRoot();
            return root == null ? 0 : Running(root, "pol").Count();
        };

        // When counting fails, one game is assumed so the limit is still sized.
        var games = 1;
        var counted = Bounded(countGames, scanLimit ?? ScanLimit, out var count, "Counting the games");
        // Timing out or failing to close holds the update back. It doesn't end the exit.
        if (counted == Ran.TimedOut)
        {
            return Hold("Couldn't count the games in time");
        }

        if (counted == Ran.Done)
        {
            games = count;
        }

        if (Bounded(endGames, limit ?? GamesLimit(games), out var ended, "Closing the games") != Ran.Done)
        {
            return Hold("The games weren't closed in time");
        }

        if (ended.left == 0)
        {
            return true;
        }

        return Hold($"{ended.left} game(s) from this install are still running");
    }

    /// <summary>Holds the update back for the next start.</summary>
    private static bool Hold(string why)
    {
        Log.Warning("{Why}, so the update isn't being installed now and goes in at the next start", why);
        DropHandOver();
        return false;
    }

    /// <summary>Runs <paramref name="work"/> and waits for it no longer than <paramref name="limit"/>.</summary>
    private static Ran Bounded<T>(Func<T> work, TimeSpan limit, out T result, string what)
    {
        result = default!;
        // On timeout the work keeps running on the pool, and result stays default.
        var task = Task.Run(work);
        try
        {
            if (!task.Wait(limit))
            {
                Log.Warning("{What} took over {Seconds}s", what, limit.TotalSeconds);
                return Ran.TimedOut;
            }

            // An exception from the work comes through Wait or Result and ends as Ran.Failed.
            result = task.Result;
            return Ran.Done;
        }
        catch (Exception e)
        {
            Log.Warning(e, "{What} failed", what);
            return Ran.Failed;
        }
    }

    /// <summary>How long closing <paramref name="games"/> games may take, both passes included.</summary>
    internal static TimeSpan GamesLimit(int games) =>
        TimeSpan.FromSeconds(Math.Min(60d,
            (2 * (GraceMs + Math.Max(1, games) * HardEndMs) + RescanMs) / 1000d + 3d));

    /// <summary>The root of Provenance's install, or <see langword="null"/> for a copy that wasn't installed by Velopack.</summary>
    private static string? InstallRoot() =>
        InstalledCopy ? VelopackLocator.Current.RootAppDir : null;

    /// <summary>Downloads an update, showing its progress, and gives up when it stalls.</summary>
    private static async Task Download(UpdateManager updates, UpdateInfo update, UpdateWindow window,
        CancellationToken skip)
    {
        var target = update.TargetFullRelease;
        Log.Information("Downloading Provenance {Version}", target.Version);
        window.ShowDownload(target.Version.ToString());
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(skip);
        // The download is cancelled when no progress arrives for StallTimeout. It is also
        // cancelled when the person cancels, since the source is linked. A stall is not a quit, so
        // DownloadChecked reports it as CantDownload.
        stall.CancelAfter(StallTimeout);
        await Task.Run(() => updates.DownloadUpdatesAsync(update, percent =>
        {
            // Each progress report pushes the deadline back. So StallTimeout bounds the gap
            // between reports, not the whole download.
            stall.CancelAfter(StallTimeout);
            // BeginInvoke, so the download's progress callback never waits on the UI thread.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    window.ShowProgress(percent);
                }
                catch (Exception e)
                {
                    Log.Debug(e, "The update window could not show the progress");
                }
            }));
        }, stall.Token));
    }

    /// <summary>Queues the install for when Provenance exits, keeping the window up until then.</summary>
    private static void QueueInstall(UpdateWindow window, IVelopackLocator locator, VelopackAsset target,
        string[] restartArgs)
    {
        window.ShowInstalling();
        // Kept so DropHandOver can close the window if the install is held back.
        Volatile.Write(ref _installWindow, window);
        Log.Information("Handing over to Update.exe to install {Version}", target.Version);
        QueueHandOver(() => Apply(locator, target, restartArgs), restartArgs);
    }

    private static void ApplyForReal(IVelopackLocator locator, VelopackAsset target, string[] restartArgs) =>
        UpdateExe.Apply(locator, target, false, 0, true, restartArgs);

    /// <summary>Queues what starts Update.exe when Provenance exits.</summary>
    internal static void QueueHandOver(Action start, string[] restartArgs) =>
        Volatile.Write(ref _handOver, new HandOver(start, restartArgs));

    /// <summary>Starts Update.exe for a queued install.</summary>
    /// <param name="restartArgs">What Provenance is started again with.</param>
    /// <returns><see langword="false"/> when Update.exe couldn't be started.</returns>
    internal static bool HandOverAfterExit(out string[] restartArgs)
    {
        restartArgs = [];
        // Exchange takes the hand-over at most once, even if this is called twice.
        var handOver = Interlocked.Exchange(ref _handOver, null);
        if (handOver == null)
        {
            return true;
        }

        // The window is forgotten here, not closed. Update.exe takes over from it.
        Volatile.Write(ref _installWindow, null);
        restartArgs = handOver.RestartArgs;
        try
        {
            handOver.Start();
            Log.Information("Update.exe started");
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not start Update.exe");
            return false;
        }
    }

    /// <summary>Names the first process with one of <paramref name="names"/> running from <paramref name="root"/>.</summary>
    private static string? FindRunning(string root, params string[] names)
    {
        foreach (var (name, pid, _) in Running(root, names))
        {
            // Only the first match is named.
            return $"{name}.exe ({pid})";
        }

        return null;
    }

    /// <summary>The other processes with one of <paramref name="names"/> running from <paramref name="root"/>.</summary>
    private static IEnumerable<(string name, int pid, ProcessStamp? stamp)> Running(string root, params string[] names)
    {
        bool Inside(string? path) => path != null && PathInside.IsUnder(root, path);

        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // This process is always left out, so only other copies count.
                    if (process.Id == Environment.ProcessId)
                    {
                        continue;
                    }

                    bool ours;
                    try
                    {
                        // pol is matched by any loaded module inside root. Other names are matched
                        // by their image path.
                        ours = name == "pol"
                            ? process.Modules.Cast<ProcessModule>().Any(m => Inside(m.FileName))
                            : Inside(ProcessTree.ImagePath(process.Id));
                    }
                    catch
                    {
                        // A process that exits or can't be read is treated as not running from the
                        // install.
                        continue;
                    }

                    if (ours)
                    {
                        yield return (name, process.Id, ProcessStamp.Of(process.Id));
                    }
                }
            }
        }
    }

    /// <summary>A finished check for updates: the manager, the install folder and where an update comes from.</summary>
    /// <remarks><see cref="Source"/> is also what rechecks a release just before it's installed.</remarks>
    internal sealed record Updater(UpdateManager Updates, string Root, ChannelSource Source, IVelopackLocator Locator);

    /// <summary>A failure found while bringing Provenance up to date, together with what should be shown to the person.</summary>
    internal sealed record Problem(string Title, string Detail, bool CanRetry = true)
    {
        /// <summary>What the restart prompt adds to the failure, which already ends in "before it can start".</summary>
        public string RestartDetail =>
            Detail.StartsWith(HasToUpdate, StringComparison.Ordinal)
                ? Detail[HasToUpdate.Length..]
                : Detail;
    }

    /// <summary>A failure found while bringing Provenance up to date, thrown so <see cref="Attempt"/> can offer trying again.</summary>
    internal sealed partial class UpdateProblem : Exception
    {
        public UpdateProblem(Problem problem) : base(problem.Detail) => Problem = problem;

        /// <summary>The problem to show, including whether trying again is worth offering.</summary>
        public Problem Problem { get; }
    }

    /// <summary>What it takes to end the held games, split out so tests don't need real processes.</summary>
    internal sealed record GameOps(Func<ProcessStamp, bool> IsRunning,
        Func<ProcessStamp, int> AskToClose, Func<ProcessStamp, bool> EndHard)
    {
        /// <summary>The live operations.</summary>
        public static readonly GameOps Real = new(s => s.IsRunning(), s => GameWindow.AskToClose(s.Pid),
            s => s.EndIfStill(0, HardEndMs, null) == ProcessStamp.Ending.Ended);
    }

    /// <summary>What starts Update.exe and what Provenance is started again with afterwards.</summary>
    private sealed record HandOver(Action Start, string[] RestartArgs);

    /// <summary>How a bounded piece of work ended.</summary>
    private enum Ran
    {
        Done, TimedOut, Failed,
    }
}
