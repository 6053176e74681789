using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Provenance.Common;
using Provenance.Common.Feeds;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Install;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

// The Settings view. One card per game for where they live, and one switch per thing
// the launcher can do. A change is saved the moment it's made; the game's own
// settings are the only ones with a button, because they're only written when asked
// for.
#pragma warning disable MVVMTK0045 // the bindings on these switches read the property; the setter needs to save and raise INCC, which the generator's property isn't
public partial class SettingsViewModel : ObservableObject, System.IDisposable
{
    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;
    private readonly FeedService? _feeds;

    // The run state the cards read: whether accounts are being run, whether
    // PlayOnline's in use, whether the game's running.
    private readonly SettingsContext _context;
    private readonly SessionState _session;

    // Handed to the Large Address Aware change, which holds prestarts while it works.
    private readonly System.Func<System.IDisposable>? _holdPrestarts;
    private readonly System.Func<bool, RegistryKey?>? _gameKey;

    // False until the game card exists. The hooks' events can come in before lines
    // like `Game = new(...)` have run, so anything that follows the profile choosers
    // has to wait.
    private bool _gameReady;

    // Checkboxes bind these.
    [ObservableProperty] private bool _exitAfterGameExits;
    [ObservableProperty] private bool _keepSignedInInTray;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _showTimestamps;
    [ObservableProperty] private int _feedRegionIndex;
    [ObservableProperty] private bool _chatLanguageFilter;
    [ObservableProperty] private int _autoDisconnectIndex;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private bool _largeAddressAwareOn;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LargeAddressAwareEnabled))]
    private bool _largeAddressAwareAvailable;

    // Set while a change is under way.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LargeAddressAwareEnabled))]
    private bool _largeAddressAwareBusy;

    // Which page's open.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowProfileSwitcher), nameof(ShowProfileTools))]
    private SettingsTab _shownTab;

    public OpenLogs Logs { get; } = new();

    /// <summary>
    /// Drops everything from the first '+'. Without the attribute the text is "Version dev".
    /// </summary>
    public string VersionText { get; } = "Version " +
        (typeof(SettingsViewModel).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                 ?.InformationalVersion.Split('+')[0] ?? "dev");

    public IReadOnlyList<string> FeedRegionChoices { get; } = ["Automatic (matches your install)", "North America", "Europe", "Japan"];
    public IReadOnlyList<string> ThemeChoices { get; } = ["Dark", "Light"];

    public IReadOnlyList<string> AutoDisconnectChoices { get; } =
        PolOptions.AutoDisconnectChoices.Select(m => m < 0 ? "Off" : $"{m} minutes").ToList();
    /// <summary>
    /// Parallel to FeedRegionChoices: the index picked is the index saved.
    /// </summary>
    private static readonly string[] FeedRegionCodes = ["auto", "na", "eu", "jp"];

    public HookSettings Hooks { get; }
    public WindowerCard Windower { get; }
    public AshitaCard Ashita { get; }
    public MultiAccountSettings Multi { get; }
    public AutoLoginSettings CharacterLogin { get; }
    public GameSettingsViewModel Game { get; }
    public AddonsPluginsViewModel Addons { get; }
    public BackupSettings Backups { get; }
    public NotificationSettings Notifications { get; }
    public IReadOnlyList<ThemeTile> ThemeTiles { get; }
    public OpenFolder OpenViewerFolder { get; }
    public OpenFolder OpenFfxiFolder { get; }
    public HandlesViewModel Handles { get; }

    public string RegionText { get; }
    public string ViewerFolder { get; }
    public string PolOptionsStatus { get; }
    public string FfxiFolder { get; }

    private static readonly string[] AddonsTargetProperties =
        [nameof(HookSettings.Hook), nameof(HookSettings.WindowerPath),
         nameof(HookSettings.AshitaPath), nameof(HookSettings.WindowerProfile),
         nameof(HookSettings.AshitaBootConfig)];

    /// <summary>The note shown beside the Large Address Aware checkbox.</summary>
    [ObservableProperty]
    private string _largeAddressAwareStatus = "";

    // Whether the profile switcher shows on the open page.
    public bool ShowProfileSwitcher => ShownTab
        is SettingsTab.Game or SettingsTab.WindowerAshita or SettingsTab.AddonsPlugins
        && (Hooks.IsWindower || Hooks.IsAshita)
        // With one list for every profile on Addons there's nothing to pick between here.
        && (ShownTab != SettingsTab.AddonsPlugins || Addons is not { SameListForEveryProfile: true });

    // The Windower/Ashita tools, which drive the hook the switchers target.
    public bool ShowProfileTools => ShownTab == SettingsTab.WindowerAshita
        && (Hooks.IsWindower || Hooks.IsAshita);

    public SettingsViewModel(IDialogs dialogs, ISettingsService settings,
        FeedService? feeds = null, SessionState? session = null,
        System.Func<System.IDisposable>? holdPrestarts = null,
        System.Func<bool, RegistryKey?>? gameKey = null,
        System.Action? stopPrestart = null, HandlesViewModel? handles = null,
        System.Func<bool>? gameRunning = null,
        System.Func<string, string, WindowerUpdater>? windowerUpdater = null)
    {
        // `??=` also rebinds the parameter, so the later `session.` calls can't hit null. The
        // context lambdas read `_session` each time they're called, not once.
        _session = session ??= new SessionState();
        _context = new SettingsContext(
            MultiRunning: () => _session.InMultiRun,
            LoggedIn: () => _session.PolInUse,
            GameRunning: gameRunning ?? PolUpdates.GameRunning);
        _dialogs = dialogs;
        Handles = handles ?? new HandlesViewModel(dialogs, () => null, null, null, null);
        _gameKey = gameKey;
        _settings = settings;
        Hooks = new HookSettings(dialogs, settings, _context, stopPrestart,
            // A re-read rewrites the profile shown and the checkboxes inside, so it stands
            // down while the game's settings showing belong somewhere else.
            GameFollows);
        Windower = new(Hooks, settings, dialogs, newUpdater: windowerUpdater);
        Ashita = new(Hooks);
        Multi = new(Hooks, settings, _context);
        CharacterLogin = new(settings);
        Hooks.Saved += SyncGame;
        Hooks.ProfileEdited += RetargetGameAfterEdit;
        Ashita.Renamed += AshitaRenamed;
        _holdPrestarts = holdPrestarts;
        _feeds = feeds;

        // IndexOf gives -1 for an unknown code, which Max turns into 0, Automatic. A null setting
        // reads as "auto", and " EU" trims and lowers to "eu", index 2.
        _feedRegionIndex = System.Math.Max(0,
            System.Array.IndexOf(FeedRegionCodes, (settings.Current.FeedRegion ?? "auto").Trim().ToLowerInvariant()));

        var region = settings.DetectedRegion;
        RegionText = region switch
        {
            PolRegion.UnitedStates => "North America",
            PolRegion.Europe => "Europe",
            PolRegion.Japan => "Japan",
            _ => "No PlayOnline install found",
        };
        System.Func<GameProduct, string> folder = product =>
            (region is { } r ? PolPaths.TryGetInstallFolder(r, product) : null) ?? "Not found";
        // Re-resolved each time Refresh runs, unlike the folder texts.
        OpenViewerFolder = new(() => region is { } r ? PolPaths.TryGetInstallFolder(r, GameProduct.Viewer) : null);
        OpenFfxiFolder = new(() => region is { } r ? PolPaths.TryGetInstallFolder(r, GameProduct.Game) : null);
        ViewerFolder = folder(GameProduct.Viewer);
        // The file being changed is in the Viewer's folder, so that's the one that
        // mustn't be redirected elsewhere.
        PolOptionsStatus = region is { } r
                           && PolPaths.TryGetInstallFolder(r, GameProduct.Viewer) is { } viewer
                           && FolderPins.Linked(viewer)
            ? "Provenance can't change these settings because your PlayOnline Viewer folder is redirected to another location."
            : "";
        FfxiFolder = folder(GameProduct.Game);

        _exitAfterGameExits = settings.Current.ExitAfterGameExits;
        _keepSignedInInTray = settings.Current.KeepSignedInInTray;
        _minimizeToTray = settings.Current.MinimizeToTray;
        _showTimestamps = settings.Current.ShowTimestamps;
        _themeIndex = System.Array.IndexOf(AppTheme.Names, AppTheme.Normalise(settings.Current.Theme));

        ThemeTiles = [
            .. AppTheme.Names.Select((name, i) => new ThemeTile(name, ThemeChoices[i], i, PickTheme) { Picked = i == _themeIndex }),
        ];
        Notifications = new(settings);
        _largeAddressAwareOn = settings.Current.LargeAddressAware;
        Backups = new(dialogs, settings, _context);
        _chatLanguageFilter = PolOptions.ChatFilter(settings.Current);
        // An unknown stored value also falls back to the first choice.
        _autoDisconnectIndex = System.Math.Max(0,
            System.Array.IndexOf(PolOptions.AutoDisconnectChoices, PolOptions.AutoDisconnect(settings.Current)));
        // Hooks and Multi load before Game is built, so GameStoreForSelection sees the loaded
        // selection. Any Saved raised meanwhile is ignored by SyncGame through `_gameReady`.
        Hooks.Load();
        Multi.Load();
        // Whichever profile the hook the settings asked for chose.
        Game = new(dialogs, region, GameStoreForSelection(), _context.GameRunning);
        Game.Settings = this;
        // Set only after Game and its Settings link exist. SyncGame and the hooks' handlers depend
        // on both.
        _gameReady = true;
        // Built after Game and before the handler below, which calls Addons on every hook property
        // change.
        Addons = new AddonsPluginsViewModel(settings, Hooks.PickedAddonsTarget);
        // Changing a button can change which folder the listed DLLs live in.
        Hooks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(HookSettings.IsAshita) or nameof(HookSettings.IsWindower))
            {
                OnPropertyChanged(nameof(ShowProfileSwitcher));
                OnPropertyChanged(nameof(ShowProfileTools));
            }
            if (System.MemoryExtensions.Contains(AddonsTargetProperties, e.PropertyName))
            {
                Addons.TargetChanged();
            }
        };
        // Switching Addons between one list and one per profile decides which profiles
        // have a pane to switch on the page.
        Addons.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AddonsPluginsViewModel.SameListForEveryProfile))
            {
                OnPropertyChanged(nameof(ShowProfileSwitcher));
            }
        };
        // Seeded before subscribing, so the first phase change only reads again if blocking really
        // changed. `session` is non-null here because of the `??=` above.
        _blockedWas = session.LargeAddressAwareBlocked();
        session.PhaseChanged += OnPhaseChanged;
        session.RunChanged += MultiRunChanged;
    }

    /// <summary>The change the checkbox last started, so it can be waited on without
    /// running WPF's command loop.</summary>
    internal System.Threading.Tasks.Task LargeAddressAwareChange { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Available and not mid-change.
    /// </summary>
    public bool LargeAddressAwareEnabled => LargeAddressAwareAvailable && !LargeAddressAwareBusy;

    /// <summary>Stands in for the game's files in tests.</summary>
    internal Provenance.Common.Game.LargeAddressAwareSwitch.Target? LargeAddressAwareTargetForTest { get; set; }

    private Provenance.Common.Game.LargeAddressAwareSwitch.Target LargeAddressAwareTarget() =>
        LargeAddressAwareTargetForTest
        ?? Provenance.Common.Game.LargeAddressAwareSwitch.For(_settings.DetectedRegion, _session.LargeAddressAwareBlocked);

    /// <summary>Reads the game's files for the notice beside the checkbox, on a background
    /// thread.</summary>
    public async System.Threading.Tasks.Task ReadLargeAddressAwareAsync()
    {
        // The test mode shows made-up values for the client the test machine hasn't got.
        if (_largeAddressAwareForTest || LargeAddressAwareBusy)
        {
            return;
        }
        // Each read takes a ticket. Only the newest ticket may write its result, so overlapping
        // reads (from tab switches or phase changes) can't finish out of order and show an older
        // state.
        var mine = ++_largeAddressAwareReads;
        var reading = await ReadLargeAddressAware();
        // A later read, or the test mode, has its own idea now.
        if (mine != _largeAddressAwareReads || _largeAddressAwareForTest || LargeAddressAwareBusy)
        {
            return;
        }
        LargeAddressAwareAvailable = reading.Available;
        LargeAddressAwareStatus = reading.Note ?? "";
    }

    private System.Threading.Tasks.Task<Provenance.Common.Game.LargeAddressAwareSwitch.Reading> ReadLargeAddressAware()
    {
        var target = LargeAddressAwareTarget();
        // Settings are read here on the calling thread. Only the file read moves to the
        // background.
        var on = _settings.Current.LargeAddressAware;
        var clear = _settings.Current.LargeAddressAwareClearAtStart;
        return System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                return Provenance.Common.Game.LargeAddressAwareSwitch.Read(target, on, clear);
            }
            catch (System.Exception e)
            {
                Serilog.Log.Warning(e, "Could not read Large Address Aware");
                // A failed read leaves the checkbox usable, with no note, rather than disabling
                // it.
                return new Provenance.Common.Game.LargeAddressAwareSwitch.Reading(true, null);
            }
        });
    }

    private int _largeAddressAwareReads;

    /// <summary>The value the previous blocked-check saw, so a phase change that doesn't
    /// change it doesn't read Large Address Aware again.</summary>
    private string? _blockedWas;

    /// <summary>The session's phase changed: the restore note and the Large Address Aware
    /// notice may need redoing.</summary>
    private void OnPhaseChanged()
    {
        // Only refreshed while Backups is the page shown.
        if (ShownTab == SettingsTab.Backups)
        {
            Backups.RefreshRestoreNote();
        }
        // Only read again when whether it's blocked has changed.
        var now = _session.LargeAddressAwareBlocked();
        if (now == _blockedWas)
        {
            return;
        }
        _blockedWas = now;
        _ = ReadLargeAddressAwareAsync();
    }

    private bool _largeAddressAwareForTest;

    /// <summary>Shows the right-hand notice's three outcomes without reading a machine's files.</summary>
    internal void ShowLargeAddressAwareForTest(bool available, bool on, string status, bool busy = false)
    {
        // Set before the properties below, so OnLargeAddressAwareOnChanged sees it and leaves the
        // files alone. Nothing here clears it.
        _largeAddressAwareForTest = true;
        LargeAddressAwareBusy = busy;
        LargeAddressAwareAvailable = available;
        LargeAddressAwareOn = on;
        LargeAddressAwareStatus = status;
    }

    private async System.Threading.Tasks.Task ChangeLargeAddressAwareAsync(bool on)
    {
        // A read that was waiting would come back showing the client as it was before
        // this change and switch the checkbox straight back off.
        _largeAddressAwareReads++;
        LargeAddressAwareBusy = true;
        LargeAddressAwareStatus = "Hang on a moment while Provenance changes this setting.";
        var target = LargeAddressAwareTarget();
        Provenance.Common.Game.LargeAddressAwareSwitch.Outcome outcome;
        try
        {
            outcome = await System.Threading.Tasks.Task.Run(() =>
                Provenance.Common.Game.LargeAddressAwareSwitch.Change(target, on, _holdPrestarts));
        }
        catch (System.Exception e)
        {
            Serilog.Log.Error(e, "Large Address Aware change failed");
            outcome = Provenance.Common.Game.LargeAddressAwareSwitch.Outcome.NextStart;
        }
        // Turning it off didn't go through, so it's cleared at the start of the next launch.
        if (outcome != Provenance.Common.Game.LargeAddressAwareSwitch.Outcome.Done && !on)
        {
            _settings.SaveChange(s => s.LargeAddressAwareClearAtStart = true);
        }
        // Read again now the change is done.
        var reading = await ReadLargeAddressAware();
        LargeAddressAwareBusy = false;
        LargeAddressAwareAvailable = reading.Available;
        // The "Windows won't let" note replaces the read's note only when the client is available
        // and the outcome was Denied.
        LargeAddressAwareStatus = !reading.Available || outcome != Provenance.Common.Game.LargeAddressAwareSwitch.Outcome.Denied
            ? reading.Note ?? ""
            : "Windows won't let Provenance change the PlayOnline Viewer's files, so this setting can't be applied.";
    }

    /// <summary>Looks at the open page again when the window comes back to the front.</summary>
    public void WindowActivated() => Refresh(ShownTab);

    /// <summary>
    /// Stops the poll and lets go of the session's events.
    /// </summary>
    public void Dispose() { _blockTimer?.Stop(); _session.PhaseChanged -= OnPhaseChanged; _session.RunChanged -= MultiRunChanged; }

    /// <summary>A run's started or ended: what the Game tab shows depends on whether one's
    /// under way, and a signed-out account should drop out of or rejoin the lists.</summary>
    public void MultiRunChanged()
    {
        Multi.RunChanged();
        Hooks.NotifyProfilesChanged();
        // The restore note reads the run, so it has to be redone when one starts or ends.
        if (ShownTab == SettingsTab.Backups)
        {
            Backups.RefreshRestoreNote();
        }
    }

    /// <summary>Polls the restore note while the Backups page is open, since nothing raises
    /// an event for it.</summary>
    private System.Windows.Threading.DispatcherTimer? _blockTimer;

    private bool _blockTicking;

    internal void BlockTick() => Backups.RefreshRestoreNote();

    // Runs only while Backups is showing.
    private void WatchBlocks(bool on)
    {
        if (on)
        {
            if (_blockTimer is null)
            {
                // Created once, on the thread that first opens Backups, and reused afterwards.
                // Background priority with a 3-second interval.
                _blockTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background,
                    System.Windows.Threading.Dispatcher.CurrentDispatcher)
                { Interval = System.TimeSpan.FromSeconds(3) };
            }
            // Removing before adding keeps one handler however many times Backups is opened.
            _blockTimer.Tick -= OnBlockTick;
            _blockTimer.Tick += OnBlockTick;
            _blockTimer.Start();
        }
        else
        {
            _blockTimer?.Stop();
        }
    }

    internal bool WatchingBlocks => _blockTimer is { IsEnabled: true };

    // Skips a tick while the last one's still running.
    private async void OnBlockTick(object? sender, System.EventArgs e)
    {
        // A refresh slower than the 3-second interval would otherwise overlap the next tick.
        // `finally` clears the flag even if the refresh throws.
        if (_blockTicking)
        {
            return;
        }
        _blockTicking = true;
        try
        {
            await Backups.RefreshRestoreNoteAsync();
        }
        finally
        {
            _blockTicking = false;
        }
    }

    /// <summary>Which page's open.</summary>
    public void ShowTab(SettingsTab tab)
    {
        ShownTab = tab;
        WatchBlocks(tab == SettingsTab.Backups);
        // If ShowingGame returns false (the prompt was cancelled, or the save left edits), the
        // hook's buttons go back to the profile the game page still shows.
        if (tab == SettingsTab.Game && !ShowingGame())
        {
            PickGameProfile();
        }
        // Runs after the profile is settled, so the Game page reads the store it will show.
        Refresh(tab);
        if (tab == SettingsTab.WindowerAshita)
        {
            // Which HookConfigurations exist, and whether Windower's settled, neither of
            // which the hooks' events change on their own.
            Hooks.ReloadCards();
        }
        if (tab == SettingsTab.AutoLogin)
        {
            // The list can change while the page isn't open.
            CharacterLogin.Load();
        }
    }

    private void Refresh(SettingsTab tab)
    {
        switch (tab)
        {
            case SettingsTab.General:
                OpenViewerFolder.Refresh(); OpenFfxiFolder.Refresh();
                break;
            case SettingsTab.Game:
                _ = ReadLargeAddressAwareAsync();
                Game.OpenScreenshotFolder.Refresh();
                break;
            case SettingsTab.WindowerAshita:
                Hooks.OpenAshitaFolder.Refresh(); Hooks.OpenWindowerFolder.Refresh();
                break;
            case SettingsTab.Backups:
                // Looked at again each time it's opened.
                Backups.Reload();
                break;
        }
    }

    /// <summary>Asks what to do with unsaved game settings: true saves them, false drops
    /// them, null means the page stays where it is.</summary>
    private bool? AskSaveGame(string? which) => _dialogs.Choose("Unsaved game settings",
        "You've changed some game settings" + (which is null ? "" : $" for {which}") + " but haven't saved them yet.",
        "CONTINUE", "Save them first", "Don't save them") switch
    {
        0 => true,
        1 => false,
        _ => null,
    };

    /// <summary>Asks before closing with unsaved game settings; false keeps the window open.</summary>
    internal bool ConfirmClose()
    {
        var choice = _dialogs.Choose("Unsaved game settings",
            "You've changed some game settings but haven't saved them yet.",
            "CLOSE", "Save the changes, then close", "Close without saving");
        if (choice is null)
        {
            return false;
        }
        if (choice == 0)
        {
            Game.SaveCommand.Execute(null);
            // A save that leaves edits behind keeps the window open.
            return !Game.HasUnsavedChanges;
        }
        return true;
    }

    /// <summary>Where the game's settings live for the hook and profile picked: that
    /// profile's file, or the registry when there's none.</summary>
    private IGameSettingsStore GameStoreForSelection()
    {
        // The registry store is also handed to the profile stores below.
        var registry = new RegistryGameStore(_settings.DetectedRegion, _gameKey);
        var current = _settings.Current;
        if (Hooks.IsWindower && Hooks.WindowerDir is { } windowerDir)
        {
            return Hooks.WindowerProfile is { } profile
                ? new WindowerGameStore(windowerDir, profile.Name, registry, profile.Display)
                : new WindowerGameStore(windowerDir, PlayTarget.For(current, null, ThirdPartyHook.Windower).Profile, registry);
        }
        if (Hooks.IsAshita && Hooks.AshitaDir is { } ashitaDir)
        {
            var profileName = Hooks.AshitaBootConfig?.Name
                              ?? PlayTarget.For(current, null, ThirdPartyHook.Ashita).Profile;
            // A missing or empty Ashita profile name falls back to the registry.
            if (profileName is { Length: > 0 })
            {
                return new AshitaGameStore(ashitaDir, profileName, registry, Hooks.AshitaBootConfig?.Display);
            }
        }
        return registry;
    }

    /// <summary>The hooks were saved: points the game's settings at the new selection
    /// unless there are unsaved edits.</summary>
    private void SyncGame()
    {
        if (!_gameReady)
        {
            return;
        }
        var wanted = GameStoreForSelection();
        // Repoints when the store differs or the current one isn't available, but never over
        // unsaved edits.
        if ((wanted.Key != Game.Store.Key || !Game.Available) && !Game.HasUnsavedChanges)
        {
            Game.UseStore(wanted);
        }
    }

    /// <summary>Whether a re-read that repoints the game's settings at the other profile
    /// goes ahead: only while the game's their page's, so flicking a Windower button can't
    /// overwrite settings in the middle of editing them.</summary>
    private bool GameFollows() => ShownTab != SettingsTab.Game || ShowingGame();

    /// <summary>Is the game's hook shown? Asks, not silently dropping settings, if there are
    /// any; a re-read (<see cref="GameFollows"/>) can't.</summary>
    public bool ShowingGame()
    {
        var wanted = GameStoreForSelection();
        // Already on the right store, so there's nothing to ask.
        if (wanted.Key == Game.Store.Key && Game.Available)
        {
            return true;
        }
        if (Game.HasUnsavedChanges)
        {
            var save = AskSaveGame(Game.HasProfile ? $"the {Game.ProfileKind} {Game.ProfileShown}" : null);
            if (save is null)
            {
                return false;
            }
            if (save == true)
            {
                Game.SaveCommand.Execute(null);
                // The save didn't clear the edits, so the page stays where it is rather than
                // dropping them.
                if (Game.HasUnsavedChanges)
                {
                    return false;
                }
            }
        }
        Game.UseStore(wanted);
        return true;
    }

    /// <summary>Puts the hook's buttons back on the profile the game's page was left on.</summary>
    public void PickGameProfile()
    {
        // The registry store has no profile, so there's nothing to point the buttons at.
        if (Game.Store.ProfileName is not { } profile)
        {
            return;
        }
        if (Hooks.IsWindower && Game.Store.Platform == ThirdPartyHook.Windower)
        {
            // Item gives null when that profile no longer exists, and the current pick is kept.
            Hooks.WindowerProfile = HookSettings.Item(Hooks.WindowerProfiles, profile) ?? Hooks.WindowerProfile;
        }
        else if (Hooks.IsAshita && Game.Store.Platform == ThirdPartyHook.Ashita)
        {
            Hooks.AshitaBootConfig = HookSettings.Item(Hooks.AshitaBootConfigs, profile) ?? Hooks.AshitaBootConfig;
        }
    }

    /// <summary>The profile's Save or Delete: pointed at whatever the switcher's next settled
    /// on. Renaming the one shown follows it (the file went with it); creating or deleting a
    /// different one doesn't touch the game's page. <paramref name="ok"/> false means there's
    /// nothing to act on.</summary>
    private void RetargetGameAfterEdit(bool ok, string? renamedFrom)
    {
        if (!ok || Game.Store.ProfileName is not { } shown)
        {
            return;
        }
        if (Game.Store is not
            {
                Platform: var platform,
            } || platform != (Hooks.IsWindower ? ThirdPartyHook.Windower : ThirdPartyHook.Ashita))
        {
            return;
        }
        // Only a rename of the profile shown is followed. Renaming another one falls to the
        // deleted check below.
        if (renamedFrom is not null && shown == renamedFrom)
        {
            // The file went with the name; the switcher's already sitting on what came next.
            Game.Retarget(GameStoreForSelection());
        }
        else if (!Hooks.StillThere(shown))
        {
            Game.UseStore(GameStoreForSelection());
        }
    }

    /// <summary>Ashita's profile was renamed, so the settings table follows.</summary>
    private void AshitaRenamed()
    {
        Multi.Load();
        // Only retargets when the game page shows an Ashita profile whose name matches the
        // selected boot config.
        if (Game.Store.Platform == ThirdPartyHook.Ashita
            && Game.Store.ProfileName == Hooks.AshitaBootConfig?.Name)
        {
            Game.Retarget(GameStoreForSelection());
        }
    }

    private void PickTheme(int index) => ThemeIndex = index;
}
