/*
 * Runs the WPF start-up in a fixed order: it reads the launch arguments and Shift, hooks the
 * unhandled-exception handlers, may hand off to a copy in the tray or to a self-update, and
 * prepares folders and services. It then resolves a restart or command-line target, starts pol.exe
 * early and shows the main window. Any failing step shows its own error and shuts down with code 0
 * or 1. _pol and _main are kept for OnExit. _started switches the dispatcher handler from ending
 * the run to reporting and carrying on. OnExit saves messages, ends the session, locks Bitwarden,
 * stops Windower updates and may relaunch the program.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Provenance.Common.Credentials;
using Provenance.Common.Game;
using Provenance.Common.Game.Windower;
using Provenance.Common.Feeds;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Logging;
using Provenance.Common.Otp;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.Services;
using Provenance.Wpf.Win32;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.Views.Main;
using Velopack.Locators;
using Serilog;

namespace Provenance.Wpf;

public partial class App : Application
{
    /// <summary>
    /// Shown both when BuildServices fails and when the dispatcher handler catches an exception
    /// before _started is set.
    /// </summary>
    internal const string StartupFailedText =
        "Provenance ran into a problem while starting up. Press Open logs to see what went "
        + "wrong, then start Provenance again.";
    /// <summary>
    /// Set in BuildServices and disposed through EndSession in OnExit; it stays null when the
    /// services failed to build.
    /// </summary>
    private Common.Login.PolSession? _pol;
    /// <summary>
    /// Set in ShowMainWindow; OnExit saves messages only when a view model was built.
    /// </summary>
    private MainViewModel? _main;
    /// <summary>
    /// Stops a second exception, raised while an error dialog is open, from opening another; the
    /// finally in the handler clears it.
    /// </summary>
    private bool _showingError;
    // Once the main window is up, the dispatcher catch applies: the app is
    // running and a failed click isn't a reason to shut it down. Before that,
    // an exception ends the run.
    private bool _started;
    /// <summary>
    /// Passed as the last argument of StartupErrors.Show only once the app has started.
    /// </summary>
    private const string UnexpectedText =
        "Provenance ran into a problem it didn't expect, but it's still running. If something "
        + "isn't working, close Provenance and open it again.";

    // Virtual-key code of Shift, read with GetAsyncKeyState.
    private const int VkShift = 16;

    /// <summary>
    /// Runs once, before any App instance or window exists, so both behaviours are installed ahead
    /// of the first window.
    /// </summary>
    static App()
    {
        FocusLook.Install();
        DropdownLists.Install();
    }

    /// <summary>
    /// Read only in OnExit and handed to SelfUpdate.AfterExit, which decides whether and with what
    /// arguments to relaunch.
    /// </summary>
    internal static bool RestartOnExit { get; set; }
    internal static bool RestartForUpdate { get; set; }

    /// <summary>
    /// When set, OnStartup returns before base.OnStartup, so no handlers, theme or services are set
    /// up.
    /// </summary>
    internal static bool SkipStartup { get; set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        if (SkipStartup) return;
        base.OnStartup(e);
        var args = new LaunchArgs(e.Args);
        // Shift is read here, before anything slow. It is ignored on a command-line start.
        bool suppressed = ShiftAtStart(args, ShiftDown);
        // Hooked before any service is built; _started is still false, so a dispatcher exception
        // from here on ends the run.
        CatchUnhandled();
        Serilog.Log.Information("Provenance starting");
        AppTheme.Apply(AppTheme.FromSettingsFile(SettingsService.DefaultPath));

        // ReusesTrayCopy is false after an update or on a command-line start, so those always run
        // in this process; otherwise a running tray copy that is reused ends this one with code 0.
        if (ReusesTrayCopy(args) && TrayCopy.ReuseRunning())
        {
            AppClosing.Because("a copy in the tray came back in its place");
            Shutdown(0);
            return;
        }
        // Keeps dialogs shown before the main window, such as update prompts or start-up errors,
        // from ending the app when they close; ShowMainWindow switches to closing with the main
        // window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // A restart of pol.exe is not asked about an update.
        if (args.Restart == null && await SelfUpdate.RunAsync(args, suppressed))
        {
            Shutdown(0);
            return;
        }
        // This step and BuildServices show their own error before the caller exits with code 1.
        if (!PrepareProtectedFolders())
        {
            Shutdown(1);
            return;
        }
        if (!BuildServices(out var credentials, out var settings, out var pol))
        {
            Shutdown(1);
            return;
        }
        RestartTarget? restart = null;
        if (args.Restart is { } pid)
        {
            string? restartWhy = null;
            // Resolve either returns a target or gives the reason there is none in restartWhy; a
            // resolved target is still dropped when the game isn't ready.
            restart = RestartStart.Resolve(settings.Current, pid,
                SessionRecords.GameRunningFor, DateTime.UtcNow, out restartWhy);
            if (restart != null && MainViewModel.CommandLineNotReady(
                    MainViewModel.GameInstalledIn(settings.DetectedRegion),
                    settings.Current.SetupPending) != null)
                restartWhy = "the game isn't ready to start";
            if (restartWhy != null)
            {
                Serilog.Log.Information(
                    "Nothing to log back in for pol.exe {Pid}: {Why:l}", pid, restartWhy);
                // Every way out of a restart with nothing to do marks that pid done and exits with
                // code 0.
                RestartStart.Done(pid);
                AppClosing.Because("there was nothing to log back in");
                Shutdown(0);
                return;
            }
            Serilog.Log.Information(
                "Logging account {Account} back in after {Error:l} ended pol.exe {Pid}",
                restart!.Target.Account.Id, restart.Error, pid);
        }
        // Starts as the restart target, so a restart skips the command-line branch below through
        // its restart == null test.
        CommandLineTarget? commandLine = restart?.Target;
        if (restart == null && args.FromCommandLine)
        {
            var problem = args.Problem;
            if (args.Play is { } play)
                commandLine = CommandLineLaunch.Resolve(settings.Current, play, out problem);
            // A resolved target replaces any earlier problem with the readiness check. For
            // example, a Play target that resolves while setup is pending still ends the run with
            // code 1.
            if (commandLine != null)
                problem = MainViewModel.CommandLineNotReady(
                    MainViewModel.GameInstalledIn(settings.DetectedRegion),
                    settings.Current.SetupPending);
            if (commandLine == null || problem != null)
            {
                Serilog.Log.Information("Started from the command line, but it couldn't be used");
                StartupErrors.Show("Provenance", problem ?? "", false, null);
                Shutdown(1);
                return;
            }
        }
        // Called before the window is shown.
        WarmKeys();
        MirrorCheck.StartAtOpen(settings);
        WindowerLauncher.CheckAtOpen(settings,
            commandLine?.Platform ?? settings.Current.ThirdPartyHookPlatform);
        // Stays true on the command-line and restart path, where no auto-login decision is made.
        bool noAutoLogin = true;
        if (commandLine == null)
        {
            // Shift is read again by ShiftLater after pol.exe is started early, and that later
            // value, not this one, sets noAutoLogin.
            bool shift = AutoLoginAtOpen.ShiftAtStart(suppressed, ShiftDown, settings);
            var autoLogin = AutoLoginAtOpen.Coming(settings, credentials,
                shift || args.NoAutoLogin);
            StartPolEarly(
                () => ScreenSaver.Note(settings),
                pol.Records.EndOrphans,
                () => pol.Prestarter.StartEarly(autoLogin != null));
            AutoLoginAtOpen.StartAhead(pol, autoLogin);
            shift = AutoLoginAtOpen.ShiftLater(shift, ShiftDown, settings);
            noAutoLogin = shift || args.NoAutoLogin;
        }
        else
        {
            // A command-line or restart start does not start pol.exe early; only the first two
            // steps run.
            StartPolEarly(() => ScreenSaver.Note(settings), pol.Records.EndOrphans, () => { });
        }
        // Sets _started, so from here the dispatcher handler keeps the app running.
        var mainVm = ShowMainWindow(credentials, settings, pol, noAutoLogin, commandLine, restart);
        CatchUpHookLogs();
        SelfUpdate.TellIfUpdateWaiting(mainVm.UpdateNotice);
        SelfUpdate.TellIfHeldBack(args, mainVm.Notice);
        StartMainViewModel(mainVm, noAutoLogin, settings.Current.SearchServer);
        // Queued on the dispatcher, so the notice runs after OnStartup's current work rather than
        // inside it.
        _ = Dispatcher.InvokeAsync(() =>
            LogsNotice.Tell(WpfDialogs.Default, Program.LogsProblem));
    }

    internal static bool ReusesTrayCopy(LaunchArgs args) =>
        !args.AfterUpdate && !args.FromCommandLine;

    /// <summary>
    /// For example, a command-line start with Shift held gives false. A normal start gives true if
    /// either the key is down now or the arguments say Shift was held.
    /// </summary>
    internal static bool ShiftAtStart(LaunchArgs args, Func<bool> shiftDown) =>
        !args.FromCommandLine && (shiftDown() || args.ShiftHeld);

    // Each step that fails is logged and start-up carries on.
    internal static void StartPolEarly(Action noteScreenSaver, Action endOrphans, Action startPol)
    {
        // Sits outside the try, so a failure here is not absorbed by the per-step logging below.
        noteScreenSaver();
        foreach (var (step, action) in new (string, Action)[]
                 {
                     ("ending the sessions an earlier copy left", endOrphans),
                     ("starting pol.exe", startPol),
                 })
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Start-up carried on after {Step} failed", step);
            }
        }
    }

    /// <summary>
    /// Sets the folders HookFiles and AdminLock use; it must run before BuildServices, which sweeps
    /// the hook folder.
    /// </summary>
    private static bool PrepareProtectedFolders()
    {
        try
        {
            HookFiles.Dir = ProtectedFolders.SubDir("hook");
            AdminLock.Dir = ProtectedFolders.SubDir("locks");
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Fatal(ex, "Could not prepare the protected folder for the hook's files");
            StartupErrors.Show("Provenance can't start",
                "Provenance couldn't set up its folder in ProgramData. Close any program that's using "
                + "that folder, then start Provenance again.", true, null);
            return false;
        }
    }

    private bool BuildServices(out CredentialService credentials, out SettingsService settings,
        out PolSession pol)
    {
        // The callers read these only when true is returned.
        credentials = null!;
        settings = null!;
        pol = null!;
        try
        {
            SweepOldHookFiles();
            // OnStartup runs on the UI thread, so this is normally its context. The settings
            // service is given it to hand changes to; a null context is logged and start-up
            // carries on.
            var uiContext = SynchronizationContext.Current;
            if (uiContext == null)
                Serilog.Log.Warning("The settings were built with no UI thread to hand changes to");
            credentials = new CredentialService();
            settings = new SettingsService(SettingsService.DefaultPath, uiContext);
            LogStartupLine(settings);
            // The hook files take the game sound and line settings before the PlayOnline session
            // is built.
            HookFiles.SetGameSound(settings.Current.GameMessageSound);
            HookFiles.SetGameFriendLines(settings.Current.GameFriendLines);
            HookFiles.SetGamePlayingLines(settings.Current.GamePlayingLines);
            pol = _pol = new PolSession(settings);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Fatal(ex, "Could not set up Provenance's settings and services");
            StartupErrors.Show("Provenance can't start", StartupFailedText, true, null);
            return false;
        }
    }

    private static void LogStartupLine(SettingsService settings)
    {
        try
        {
            // Falls back from the installed Velopack version to VersionTag.OwnText and then to
            // "dev".
            string version = (VelopackLocator.IsCurrentSet
                    ? VelopackLocator.Current.CurrentlyInstalledVersion?.ToString()
                    : null)
                ?? VersionTag.OwnText() ?? "dev";
            Serilog.Log.Information("{Line:l}", StartupLine.For(version, Environment.OSVersion.Version,
                settings.Current.ThirdPartyHookPlatform, settings.DetectedRegion));
            foreach (string line in StartupLine.Details(settings.Current, settings.DetectedRegion))
                Serilog.Log.Information("{Line:l}", line);
        }
        catch (Exception ex)
        {
            // A failure to log the start-up line never stops start-up.
            Serilog.Log.Warning(ex, "Couldn't log what Provenance is running on");
        }
    }

    private static void SweepOldHookFiles()
    {
        // Sweep is given a running-pid check, a 7-day age and the current UTC time; only a
        // non-zero count is logged.
        int removed = HookFiles.Sweep(HookFiles.RequiredDir, ProcessStamp.PidRunning,
            TimeSpan.FromDays(7), DateTime.UtcNow);
        if (removed > 0)
            Serilog.Log.Information("Removed {Count} old hook file(s)", removed);
    }

    // Copies the lines of games that ended while no copy was running.
    private static void CatchUpHookLogs()
    {
        // Runs off the UI thread so start-up isn't held up. Its errors are logged and never reach
        // the unobserved-task handler.
        Task.Run(() =>
        {
            try
            {
                int copied = HookLogRelay.CatchUp(HookFiles.RequiredDir,
                    HookLogRelay.StillWriting, null);
                if (copied > 0) Serilog.Log.Information(
                    "Copied {Count} hook line(s) from games that ended with no copy of Provenance watching", copied);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Couldn't copy the hook lines of games that ended earlier");
            }
        });
    }

    private static void WarmKeys()
    {
        CredentialKey.WarmUp();
        OtpReuse.OpenKeyInBackground();
    }

    private void CatchUnhandled()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Serilog.Log.Error(args.Exception, "Unhandled dispatcher exception");
            // Marked handled so WPF does not end the process; whether to shut down is decided
            // below.
            args.Handled = true;
            if (_showingError) return;
            _showingError = true;
            try
            {
                // Before the main window is up, an exception shows the start-up error and exits
                // with code 1.
                if (!_started)
                {
                    Serilog.Log.Fatal("Start-up ended on the exception above");
                    StartupErrors.Show("Provenance can't start", StartupFailedText, true, null);
                    Shutdown(1);
                    return;
                }
                // A credential key error, bare or alone in an AggregateException, gets its own
                // message.
                if (KeyUnavailable(args.Exception) is { } keyError)
                {
                    StartupErrors.Show("Can't open your saved login details", keyError.Message,
                        true, UnexpectedText);
                    return;
                }
                StartupErrors.Show("Provenance ran into a problem",
                    "It's still running, but if something isn't working, close Provenance and open it "
                    + "again. Press Open logs to see what went wrong.", true, UnexpectedText);
            }
            finally
            {
                _showingError = false;
            }
        };
        // This event can only be logged, not handled.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Serilog.Log.Error(args.ExceptionObject as Exception, "Unhandled AppDomain exception");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Serilog.Log.Error(args.Exception, "Unobserved task exception");
            // Marking it observed keeps the unobserved exception from being escalated.
            args.SetObserved();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Serilog.Log.Information("Process exit");
    }

    private MainViewModel ShowMainWindow(CredentialService credentials, SettingsService settings,
        PolSession pol, bool noAutoLogin, CommandLineTarget? commandLine, RestartTarget? restart)
    {
        // From here, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var timer = new StepTimer("Main window");
        var mainWindow = new MainWindow();
        timer.Lap("window built");
        var windows = new WindowManager(settings, WpfDialogs.Default);
        var mainVm = _main = new MainViewModel(WpfDialogs.Default, windows, credentials, settings,
            new FeedService(settings, null), pol,
            new AvatarService(settings, null, null, ProfilePictureExtras.Need, null, null),
            null, null, null, null);
        timer.Lap("view model built");
        SessionEnding += (_, args) =>
        {
            // Cancels the Windows logoff when LogOff reports that the exit is waiting for an
            // answer.
            if (LogOff(mainVm, mainWindow)) args.Cancel = true;
        };
        mainVm.CommandLine = commandLine;
        mainVm.Restarting = restart;
        mainWindow.DataContext = mainVm;
        MainWindow = mainWindow;
        // Set before the window opens, so an exception while showing it is reported without ending
        // the app.
        _started = true;
        OpenMainWindow(mainWindow, mainVm, noAutoLogin);
        timer.Lap("shown");
        if (settings.Current.MinimizeToTray)
            TrayIcon.Warm();
        if (SelfUpdate.InstalledCopy)
        {
            // Only an installed copy listens. The callback hops to the dispatcher because
            // ExitBecause is called on the window.
            CloseRequest.Listen(() =>
                Dispatcher.InvokeAsync(() =>
                    mainWindow.ExitBecause("asked to close for an update or an uninstall")));
        }
        return mainVm;
    }

    internal static void OpenMainWindow(Window mainWindow, MainViewModel mainVm,
        bool noAutoLogin)
    {
        // A lean start leaves the window hidden and tells the news view. StartMainViewModel then
        // skips loading feeds and worlds.
        if (mainVm.StartsLean(noAutoLogin))
        {
            mainVm.News.SetWindowShown(false);
            return;
        }
        mainWindow.Show();
    }

    internal static void ShowIfNothingStarted(Window mainWindow, MainViewModel mainVm)
    {
        // Shows the window only if it was never shown or loaded and no launch is under way, so a
        // lean start with nothing launched still gets a window.
        if (!mainWindow.IsVisible && !mainWindow.IsLoaded && !mainVm.IsLaunching)
            mainWindow.Show();
    }

    // Returns true when the logoff should be cancelled.
    internal static bool LogOff(MainViewModel mainVm, MainWindow mainWindow)
    {
        Serilog.Log.Information("Windows session ending");
        mainVm.CancelLogInAsync();
        string reason = "Windows is logging off or shutting down";
        // Read before ExitBecause starts the exit.
        bool ask = mainWindow.ExitWaitsForAnswer;
        mainWindow.ExitBecause(reason);
        return ask;
    }

    private void StartMainViewModel(MainViewModel mainVm, bool suppressed, string? searchServer)
    {
        // Banner images older than 60 days are pruned on a background task.
        Task.Run(() => BannerImages.Prune(TimeSpan.FromDays(60)));
        if (mainVm.News.WindowShown)
        {
            mainVm.News.LoadFeedsAsync(false);
            mainVm.News.LoadWorldsAsync();
        }
        mainVm.Social.ZoneSearch = FriendZoneSearch.Retail(searchServer);
        mainVm.Startup(suppressed);
        if (MainWindow is { } window)
            ShowIfNothingStarted(window, mainVm);
    }

    private static bool ShiftDown() =>
        Keyboard.IsKeyDown(Key.LeftShift) ||
        Keyboard.IsKeyDown(Key.RightShift) ||
        (User32.GetAsyncKeyState(VkShift) & 0x8000) != 0;

    // The key error, whether thrown directly or wrapped alone in an
    // AggregateException.
    internal static CredentialKeyUnavailableException? KeyUnavailable(Exception ex) =>
        ex as CredentialKeyUnavailableException
        ?? (ex is AggregateException { InnerExceptions: { Count: 1 } inner }
            ? inner[0] as CredentialKeyUnavailableException
            : null);

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            Serilog.Log.Information("Provenance exiting (code {Code})", e.ApplicationExitCode);
            // Messages are saved before the session is ended.
            _main?.SaveMessages();
            if (_pol is { } pol)
                EndSession(pol);
            try
            {
                // The Bitwarden lock gets at most 5 seconds, and any failure is ignored so the
                // exit goes on.
                Task.Run(Bitwarden.LockAtExitAsync).Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }
            WindowerLauncher.StopBackgroundUpdates(TimeSpan.FromSeconds(3));
            // A null result means no relaunch.
            string[]? relaunch = SelfUpdate.AfterExit(RestartOnExit, RestartForUpdate);
            if (relaunch != null) StartAgain(relaunch);
        }
        finally
        {
            // Runs even if an exit step throws, so the log is always flushed before the base exit.
            Serilog.Log.CloseAndFlush();
            base.OnExit(e);
        }
    }

    private static void StartAgain(params string[] args)
    {
        try
        {
            // Starts this same executable from the app folder. ArgumentList passes each argument
            // separately, with no quoting built by hand.
            var psi = new ProcessStartInfo(Environment.ProcessPath!)
                { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            Serilog.Log.Information("Started Provenance again (pid {Pid})", proc?.Id);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Could not start Provenance again");
        }
    }

    // A session that will not close does not stop the exit.
    internal static void EndSession(IDisposable session)
    {
        // A failed dispose is only logged.
        try { session.Dispose(); }
        catch (Exception ex)
        { Serilog.Log.Warning(ex, "Ending the PlayOnline session failed"); }
    }
}
