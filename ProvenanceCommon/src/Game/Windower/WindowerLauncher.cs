using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Install;
using Provenance.Common.IO;
using Provenance.Common.Login;
using Provenance.Common.Logging;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Common.Patcher;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Game.Windower;

internal sealed record WindowerLaunchScan(WindowerLaunchLists Lists, string LauncherVersion, string HookVersion)
{
    /// <summary>Scans the folder's plugins and addons once for both the lists and the hook block, then saves the cache.</summary>
    public static WindowerLaunchScan Run(string windowerDir, WindowerProfile profile, WindowerAddonList? effective,
        WindowerScanCache cache, IReadOnlyCollection<string>? leaveOut = null)
    {
        var plugins = WindowerPlugins.Scan(windowerDir, cache);
        var addons = WindowerAddons.ScanForLaunch(windowerDir, cache);
        // The cache is saved only after all three reads have succeeded. If any of them throws,
        // nothing is saved.
        var scan = new WindowerLaunchScan(
            WindowerAddonList.ForLaunch(windowerDir, profile, effective, plugins, addons, leaveOut),
            WindowerHookBlock.LauncherVersion(windowerDir, cache),
            WindowerHookBlock.HookVersion(windowerDir, cache));
        cache.Save();
        return scan;
    }
}

/// <summary>
/// Holds the launch turn, the settings mapping and the injection event until it's disposed, so it
/// has to live until the Hook has picked up the hand-over.
/// </summary>
public sealed class WindowerLauncher : IDisposable
{
    internal const string LockName = @"Local\ProvenanceWindowerLaunch";

    public static readonly TimeSpan WatcherLimit = TimeSpan.FromSeconds(90);

    public static readonly TimeSpan UpdateLimit = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Long enough for another holder's whole update and watcher wait plus a margin: 2 minutes + 90
    /// seconds + 30 seconds = 4 minutes.
    /// </summary>
    public static readonly TimeSpan TurnWait = UpdateLimit + WatcherLimit + TimeSpan.FromSeconds(30);

    /// <summary>What the window says while the launch waits for a nearly-done update.</summary>
    public const string FinishingUpdateText = "Finishing Windower's update...";

    /// <summary>What the window shows when a launch carried on with an unchanged folder.</summary>
    public const string UpdateNoticeText = "Windower couldn't be fully updated this time, so the game starts with the files it already has.";

    private const string BusyText = "Windower is starting another game at the moment. Try again once it's up.";

    private const int ErrorAlreadyExists = 183;

    private const int KernelObject = 6;
    private const int OwnerInformation = 1;

    private const uint PageReadWrite = 0x04, FileMapWrite = 0x0002;

    /// <summary>
    /// Every line ends in CRLF, the empty ones included, which leaves blank lines between the
    /// groups. It is written out as ASCII.
    /// </summary>
    internal static readonly string DefaultInit = string.Concat(new[]
    {
        "keyboard_allowmmf 1", "",
        "console_position 15 50", "console_color 255 255 0 0", "console_displayactivity 1", "console_fadedelay 3500",
        "console_screendir screenshots", "",
        "bind f12 showfps", "bind sysrq screenshot jpg hide", "bind ^v paste",
    }.Select(l => l + "\r\n"));

    readonly WindowerLaunchSetup _setup;

    /// <summary>Serializes starts across the whole launcher.</summary>
    Mutex? _turn;
    bool _holdsTurn;

    /// <summary>The mapping, open while the launch waits for the Hook to pick up.</summary>
    SafeMemoryMappedFileHandle? _mapping;
    SafeWaitHandle? _ready;
    string? _launchId;

    /// <summary>The part of the update the waiting carries on with after the game is on its way.</summary>
    WindowerUpdateRun? _rest;
    TimeSpan _restLimit;

    private WindowerLauncher(WindowerLaunchSetup setup)
    {
        _setup = setup;
    }
    public WindowerProfile Profile { get; private set; } = new();
    public string HookDll => Path.Combine(_setup.WindowerDir, "Hook.dll");
    public WindowerHookBlock? Block { get; private set; }
    public WindowerLaunchLists? Lists { get; private set; }
    public IReadOnlyList<string> RegistryWritten { get; private set; } = Array.Empty<string>();

    /// <summary>What the update found, once it has been asked.</summary>
    public WindowerUpdateResult? Update { get; private set; }

    /// <summary>What the launch window says about the update, if it carried on with an unchanged folder, null otherwise.</summary>
    public string? UpdateNotice { get; private set; }

    internal WindowerBackgroundUpdate? Background { get; private set; }

    /// <summary>What the next launch in the session starts from, so it doesn't have to be told again.</summary>
    internal WindowerUpdateAnswer UpdateAnswer => new(Update, UpdateNotice);

    /// <summary>True once the launch has the hand-over open for the Hook to pick up.</summary>
    public bool HandoverOpen => _mapping != null && _ready != null;

    /// <summary>The profile's game settings as they will be written.</summary>
    public WindowerGameValues GameValues => new(Profile.Clone(), _setup.Region, _setup.RegistryRoot);

    /// <summary>What a launch needs from the current settings, read exactly once.</summary>
    public static WindowerLaunchSetup SetupFor(ISettingsService settings, string polExe, string? accountProfile,
        IReadOnlyDictionary<string, WindowerAddonList>? lists, WindowerAddonList? shared = null)
    {
        var current = settings.Current;
        var target = PlayTarget.For(current, accountProfile, ThirdPartyHook.Windower);
        string windowerDir = target.Dir ?? throw Shown.Mark(new DirectoryNotFoundException("Couldn't find Windower. Set its folder in Settings, under Windower/Ashita."));
        // The region of the PlayOnline being started, or the default one when it can't be told.
        var region = ThirdPartyHooks.RegionOfPol(polExe) ?? settings.RegionOrDefault;
        return new WindowerLaunchSetup
        {
            WindowerDir = windowerDir,
            ProfileName = target.Profile,
            ProfileFromAccount = target.FromAccount,
            PolExe = polExe,
            Region = region,
            FfxiDir = PolPaths.TryGetInstallFolder(region, GameProduct.Game),
            Lists = lists,
            SharedExtras = shared,
            Checks = WindowerChecks.Shared,
        };
    }

    /// <summary>Stops the shared update checks and background updates, waiting up to the given time.</summary>
    public static void StopBackgroundUpdates(TimeSpan wait)
    {
        WindowerChecks.Shared.Stop(wait);
        WindowerBackgroundUpdates.Shared.Stop(wait);
    }

    /// <summary>Starts Windower's update check in the background for the current platform.</summary>
    public static void CheckAtOpen(ISettingsService settings) =>
        CheckAtOpen(settings, settings.Current.ThirdPartyHookPlatform);

    /// <summary>Starts Windower's update check in the background when the given platform is Windower.</summary>
    public static void CheckAtOpen(ISettingsService settings, ThirdPartyHook platform)
    {
        try
        {
            var current = settings.Current;
            // Only Windower is checked here.
            if (platform != ThirdPartyHook.Windower) return;
            string? dir = ThirdPartyHooks.Usable(current.WindowerPath);
            // Counted before the Task, which may not have started by then, so the close can't tell this check isn't under way.
            Action begun = WindowerChecks.Shared.Starting();
            // begun runs in a finally, so the count drops even when StartFor throws.
            _ = Task.Run(() => { try { WindowerChecks.Shared.StartFor(dir); } finally { begun(); } });
        }
        catch (Exception ex) { Log.Warning(ex, "Windower's update check couldn't be started"); }
    }
    /// <summary>A snapshot of the lists taken on the calling thread, so the launch doesn't read the settings' own from another while the player is in the settings window.</summary>
    internal static Dictionary<string, WindowerAddonList>? Snapshot(IReadOnlyDictionary<string, WindowerAddonList>? lists) =>
        lists?.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value.Copy(), StringComparer.Ordinal);

    public static WindowerLauncher Prepare(WindowerLaunchSetup setup, IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        var launcher = new WindowerLauncher(setup);
        try
        {
            launcher.Steps(progress, ct);
            return launcher;
        }
        catch
        {
            // Releases the turn, the mapping and the event. By the time this runs, the finally in
            // Steps has already handed on any leftover update.
            launcher.Dispose();
            throw;
        }
    }


    /// <summary>Runs the launch's steps, then hands over whatever update was left for later, even if a step failed.</summary>
    void Steps(IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // The finally matters: a run handed on in UpdateWindower isn't disposed by this launcher,
        // so if a later step throws, it still has to reach the background run.
        try { RunSteps(progress, ct); }
        finally { BeginBackground(); }
    }

    void RunSteps(IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        string dir = _setup.WindowerDir;
        ThirdPartyHooks.RequireDrive(dir);
        if (FolderPins.Linked(dir)) throw Shown.Mark(new IOException("Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita."));

        var timer = new StepTimer("Windower launch");
        // Taken after the link check, so a linked folder fails without waiting. Everything from
        // here on, reading settings through to the hand-over, runs while the turn is held.
        TakeTurn(progress, ct);
        timer.Lap("turn");

        var file = LoadSettings(dir);
        Profile = FindProfile(file);
        timer.Lap("settings");

        UpdateWindower(file.Branch, progress, ct);
        timer.Lap("update check");

        // The hook can't be written without it; if the update couldn't get it and there isn't one already, say so plainly.
        if (!File.Exists(HookDll)) throw Shown.Mark(new FileNotFoundException("Windower's Hook.dll is missing and couldn't be downloaded. Check your internet connection, then try again."));
        // Without LuaCore the game doesn't load, so it's said here rather than found out the hard way.
        if (!File.Exists(Path.Combine(dir, "plugins", "LuaCore.dll"))) throw Shown.Mark(new FileNotFoundException("Windower's LuaCore plugin is missing and couldn't be downloaded. Check your internet connection, then try again."));

        ApplyRegistry();
        timer.Lap("game settings");

        MakeFolders(dir);
        timer.Lap("folders");

        Build(file);
        timer.Lap("addon lists and hook block");

        OpenHandover();
        timer.Lap("hand-over");
    }

    /// <summary>Hands what's left of the update to the shared background run.</summary>
    void BeginBackground()
    {
        var rest = _rest;
        if (rest is null) return;
        // Cleared first so the same run can never be handed to the background twice.
        _rest = null;
        Background = _setup.Background.Start(_setup.WindowerDir, rest, _restLimit);
    }

    /// <summary>Waits out whatever another launch through Windower holds, and calls that out rather than sitting blank.</summary>
    void TakeTurn(IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // Named under Local\, so every launch in the same Windows session shares this lock. It
        // isn't owned until WaitOne succeeds.
        _turn = new Mutex(false, LockName);
        DateTime deadline = DateTime.UtcNow + TurnWait;
        bool noted = false;
        while (true)
        {
            try
            {
                // A short wait per pass, so cancellation and the deadline are checked about four
                // times a second instead of blocking for the whole TurnWait.
                if (_turn.WaitOne(TimeSpan.FromMilliseconds(250))) break;
            }
            catch (AbandonedMutexException)
            {
                // The lock is all that matters, whatever a dead holder left unreleased.
                break;
            }
            ct.ThrowIfCancellationRequested();
            if (!noted)
            {
                noted = true;
                progress?.Report(new LaunchProgress("Starting", "Waiting for another game to finish starting through Windower...", -1));
            }
            if (DateTime.UtcNow >= deadline) throw Shown.Mark(new TimeoutException("Another game is still starting through Windower. Try again once it's up."));
        }
        // Set only once the mutex is held, including the abandoned case, where the wait still gave
        // this thread ownership. Dispose releases it only when this is true.
        _holdsTurn = true;
    }

    static WindowerSettingsFile LoadSettings(string dir)
    {
        WindowerSettingsFile file;
        try { file = WindowerSettingsFile.Load(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read Windower's settings.xml");
            throw Shown.Mark(new IOException("Provenance couldn't read Windower's settings.xml. Try again in a moment."));
        }
        if (file.LoadError is { } why)
        {
            Log.Warning("Windower's settings.xml couldn't be read: {Why}", why);
            throw Shown.Mark(new InvalidDataException(file.Unreadable("start a new one in Settings, under Windower/Ashita.")));
        }
        foreach (string warning in file.Warnings) Log.Warning("Windower settings: {Warning}", warning);
        return file;
    }

    WindowerProfile FindProfile(WindowerSettingsFile file)
    {
        string name = _setup.ProfileName.Trim();
        WindowerProfile? profile = file.Find(name);
        // A blank or whitespace-only name falls back to the file's unnamed profile, or to a fresh
        // default one. A named profile that isn't found stays null and ends in the throw below.
        profile ??= name.Length == 0 ? file.Unnamed ?? new WindowerProfile() : null!;
        if (profile is not null) return profile;
        throw Shown.Mark(new InvalidOperationException(_setup.ProfileFromAccount
            ? $"The Windower profile {name} chosen for this account isn't in Windower's settings any more. Choose another one in Settings, under Multi-account."
            : $"The Windower profile {name} isn't in Windower's settings any more. Choose another one in Settings, under Windower/Ashita."));
    }

    /// <summary>Waits out a previous launch's update if it's still finishing, with the wait said in the window since its file writes would otherwise stall the launch unexplained.</summary>
    void WaitForBackground(IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        var running = _setup.Background.Running(_setup.WindowerDir);
        if (running == null) return;
        Log.Information("Windower's last update is still finishing, waiting for it before this launch touches the folder");
        progress?.Report(new LaunchProgress("Starting", FinishingUpdateText, -1));
        // When the wait runs out, the launch goes ahead even though the last update may still be
        // writing to the folder.
        if (!running.Wait(ct)) Log.Warning("Windower's last update is still going past its limit, the launch carries on");
    }

    void UpdateWindower(string branch, IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // Not until the last run has properly finished.
        WaitForBackground(progress, ct);
        if (_setup.KnownUpdate is { } known)
        {
            // An answer the session already has, so the launch doesn't pay for the check a second time.
            Update = known.Update;
            // The carried-over notice isn't reported to progress again here.
            UpdateNotice = known.Notice;
            return;
        }
        progress?.Report(new LaunchProgress("Starting", "Checking for Windower updates..."));
        var updater = (_setup.NewUpdater ?? ((d, b) => new WindowerUpdater(d, b)))(_setup.WindowerDir, branch);
        // Only the updater's own ride is cut short here; cancelling the token proper means the player backed out, and the launch stops.
        // Timed from here, so what's left of the limit goes to the rest.
        var stopwatch = Stopwatch.StartNew();
        using (var rideCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Only the linked source times out, so the limit cuts the updater's ride short without
            // looking like the player cancelled.
            rideCts.CancelAfter(_setup.UpdateLimit);
            bool gaveUp = false, handed = false;
            WindowerUpdateRun? first = null;
            try
            {
                var checked_ = _setup.Checks?.Take(_setup.WindowerDir, updater.Branch, rideCts.Token);
                // Null when there's no shared check, or when it has nothing to stand for this
                // launch.
                var tookFromCheck = checked_?.Failed;
                if (tookFromCheck != null)
                {
                    // A check that failed earlier stands for this launch, so Windower isn't asked again.
                    Log.Information("Windower update ({Branch}): the check from earlier didn't go through, so it wasn't asked again", tookFromCheck.Branch);
                    Update = tookFromCheck;
                }
                else
                {
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException, so the catch filters below see
                    // OperationCanceledException as it is.
                    first = updater.BeginAsync(rideCts.Token, checked_).GetAwaiter().GetResult();
                    if (first.FromEarlierCheck) Log.Information("Windower update ({Branch}): the check from earlier still stands, so Windower wasn't asked again", updater.Branch);
                    else _setup.Checks?.Record(_setup.WindowerDir, updater.Branch, first.Checked());
                    // The core now, the resources and addons behind it. Not when the player has already stopped the launch.
                    handed = first.CanSplit && !ct.IsCancellationRequested;
                    if (handed)
                    {
                        Update = first.Result;
                        _rest = first;
                        // What's left of the update's limit, at least a second.
                        _restLimit = TimeSpan.FromTicks(Math.Max((_setup.UpdateLimit - stopwatch.Elapsed).Ticks, TimeSpan.FromSeconds(1).Ticks));
                    }
                    else Update = first.FinishAsync().GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the ride's own timeout gets here. When the player cancels, neither catch
                // takes it, so it leaves through the finally below.
                Log.Warning("Windower's update took longer than {Limit}, the launch carries on without it", _setup.UpdateLimit);
                gaveUp = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Windower's update failed");
                gaveUp = true;
            }
            finally
            {
                // A run the launch owns, disposed on the spot; one handed on is the shared run's to dispose when it's over with.
                if (!handed) first?.Dispose();
            }
            // Whatever happened to the update, the player backing out stops the launch.
            ct.ThrowIfCancellationRequested();
            if (handed)
            {
                Log.Information("Windower update ({Branch}): core files done, the resources and addons carry on behind the login", Update!.Branch);
            }
            else if (Update is { } done) LogUpdate(done);
            // Anything short of a clean update carries on with the files already in the folder, and the player is told so.
            if (!gaveUp && Update is { Errors.Count: 0, LockTimedOut: false }) return;
            UpdateNotice = UpdateNoticeText;
            progress?.Report(LaunchProgress.Notice(UpdateNotice));
        }
    }

    /// <summary>Logs the WindowerUpdater's result, whichever way the update ended.</summary>
    internal static void LogUpdate(WindowerUpdateResult r)
    {
        foreach (string error in r.Errors) Log.Warning("Windower update: {Error}", error);
        if (r.Skipped) Log.Information("Windower update: {Reason}", r.SkipReason);
        Log.Information("Windower update ({Branch}): Hook.dll {Before} -> {After}, {Plugins} plugin(s), {Addons} addon(s)",
            r.Branch, r.HookBefore, r.HookAfter, r.PluginsUpdated.Count, r.AddonsUpdated.Count);
    }
    void ApplyRegistry()
    {
        // Copied before the write, so the warning below names the region the launch used.
        PolRegion regionSnapshot = _setup.Region;

        try { RegistryWritten = GameValues.Apply(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Error(ex, "Could not write Windower's FINAL FANTASY XI settings");
            throw Shown.Mark(new InvalidOperationException("Provenance couldn't set the FINAL FANTASY XI settings for this Windower profile."));
        }

        // With no key written, the launch still goes ahead on the game's existing settings.
        if (RegistryWritten.Count == 0) Log.Warning("No FINAL FANTASY XI settings key for {Region}, the Windower profile's game settings weren't applied", WindowerProfile.RegionName(regionSnapshot));
    }
    static void MakeFolders(string dir)
    {
        try
        {
            using var pins = FolderPins.HoldExactOrThrow(dir, dir, "Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita.");
            bool wanted = true;
            foreach (string folder in new[] { "screenshots", "videos", "scripts" })
            {
                if (pins.Pin(Path.Combine(dir, folder))) continue;
                Log.Warning("Windower's {Folder} folder is a link, so Provenance left it alone", folder);
                // Only a linked scripts folder stops init.txt from being written. Linked
                // screenshots or videos folders are just left alone.
                wanted &= folder != "scripts";
            }
            string init = Path.Combine(dir, "scripts", "init.txt");
            // An init.txt that already exists is never overwritten.
            if (!wanted || File.Exists(init)) return;
            // CreateNew fails if another launch wrote the file after the check above, and that
            // failure is caught below.
            using var stream = new FileStream(init, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(System.Text.Encoding.ASCII.GetBytes(DefaultInit));
        }
        // Lost the race to another launch, or the folder can't be made right now, and the folders don't stop the launch.
        catch (Exception ex) when (!Shown.Is(ex) && ex is IOException or UnauthorizedAccessException)
        {
            // The filter lets marked errors through, so they stop the launch. Only unmarked IO and
            // access errors are logged and passed over here.
            Log.Warning(ex, "Could not make Windower's folders or init.txt");
        }
    }

    void Build(WindowerSettingsFile file)
    {
        string dir = _setup.WindowerDir;
        // Checked only here, after the registry and the folders have already been written.
        string ffxi = _setup.FfxiDir ?? throw Shown.Mark(new DirectoryNotFoundException("Provenance couldn't find the FINAL FANTASY XI folder, so it can't start the game through Windower."));
        // Scanned once for both the lists and the hook block, which both need what's in the folder.
        var found = WindowerLaunchScan.Run(dir, Profile, effective: WindowerAddonList.Effective(file, _setup.Lists, Profile.Name, _setup.SharedExtras),
            cache: _setup.ScanCache ?? WindowerScanCaches.For(dir), leaveOut: _setup.LeaveOut);
        Lists = found.Lists;

        // These three are left off in the hook block.
        var blockProfile = Profile.Clone();
        blockProfile.IncreaseAccountLimit = false;
        blockProfile.EnableFastLogin = false;
        blockProfile.PreventBackgroundThrottling = false;

        Block = WindowerHookBlock.Build(new WindowerHookInput
        {
            Profile = blockProfile,
            // The version from the game settings, not the disk layout the player happens to have.
            Region = _setup.Region,
            PlayOnlinePath = Path.GetDirectoryName(Path.GetFullPath(_setup.PolExe)),
            FfxiPath = ffxi,
            WindowerPath = dir,
            Branch = file.Branch,
            LauncherVersion = found.LauncherVersion,
            HookVersion = found.HookVersion,
            Width = Profile.Width,
            Height = Profile.Height,
            RequiredPlugins = Lists.RequiredPlugins,
            Plugins = Lists.Plugins,
            Addons = Lists.Addons,
        });
        foreach (string w in Block.Warnings) Log.Warning("Windower hook block: {Warning}", w);
        foreach (string skipped in Lists.Skipped) Log.Information("Windower: not loading {What}", skipped);
    }

    void OpenHandover()
    {
        using var security = NamedObjectSecurity.ForHandover();
        var name = @"WindowerMMFSettingsHandler";
        var handle = Kernel32.CreateFileMappingW(new IntPtr(-1), security.Attributes, PageReadWrite, 0, 42180, name);
        // Read straight after the call: when a mapping with this name already exists, Windows
        // still hands back a valid handle to it and only the last error says so, which is why the
        // error is checked as well as the handle.
        int error = Marshal.GetLastPInvokeError();
        if (handle.IsInvalid || error == ErrorAlreadyExists)
        {
            // A mapping already under this name belongs to another launch, so the answer is busy.
            handle.Dispose();
            Log.Warning("Windower's settings mapping couldn't be made new (error {Error})", error);
            throw Shown.Mark(new IOException(BusyText));
        }
        // Kept open past the unmap below, because the mapping's contents only last while a handle
        // to it is open. Dispose is what finally drops them.
        _mapping = handle;

        // The view covers the whole mapping, so the block's bytes have to fit within the size the
        // mapping was made with.
        var view = Kernel32.MapViewOfFile(handle, FileMapWrite, 0, 0, (UIntPtr)42180);
        if (view == IntPtr.Zero) throw new IOException($"Windower's settings mapping couldn't be written (error {Marshal.GetLastPInvokeError()}).");
        try { Marshal.Copy(Block!.Bytes, 0, view, Block.Bytes.Length); }
        finally { Kernel32.UnmapViewOfFile(view); }

        var ready = security.CreateEvent("windower.signal-injection", false, out error);
        // An event that was already there is only used when its owner is Administrators or the system account.
        if (ready.IsInvalid || (error == ErrorAlreadyExists && !OwnedByAdmins(ready)))
        {
            ready.Dispose();
            Log.Warning("Windower's injection event is already there and isn't an admin's, or couldn't be opened (error {Error})", error);
            throw Shown.Mark(new IOException(BusyText));
        }
        _ready = ready;
    }

    /// <summary>Whether the event's owner is Administrators or the system account.</summary>
    static bool OwnedByAdmins(SafeWaitHandle handle)
    {
        // Read from the handle rather than the name, since the name decides nothing by itself.
        if (Advapi32.GetSecurityInfo(handle, KernelObject, OwnerInformation, out IntPtr owner, out _, out _, out _, out IntPtr descriptor) != 0) return false;
        try { return LockedFolder.IsAdminOrSystem(new System.Security.Principal.SecurityIdentifier(owner)); }
        finally { Kernel32.LocalFree(descriptor); }
    }
    public string[] Arguments(string launchId)
    {
        _launchId = launchId;
        return [ "--windower", HookDll, _setup.PolExe, Watcher.HookDllPath ];
    }
    public void Dispose()
    {
        _ready?.Dispose();
        _ready = null;
        _mapping?.Dispose();
        _mapping = null;
        // There is only a PID file to delete once Arguments has been given a launch id.
        if (_launchId != null) FileDelete.Try(HookFiles.PidFile(_launchId));
        if (_holdsTurn)
        {
            _holdsTurn = false;
            // ReleaseMutex only works on the thread that took the turn; from any other thread it
            // throws ApplicationException, which is logged and the handle is closed anyway.
            try { _turn!.ReleaseMutex(); }
            catch (ApplicationException e) { Log.Warning(e, "The Windower launch turn was let go on another thread"); }
        }
        _turn?.Dispose();
        _turn = null;
    }

}
