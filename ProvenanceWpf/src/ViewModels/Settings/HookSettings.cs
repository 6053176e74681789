using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

// The third-party hook settings: whether the game starts directly, through Ashita or through
// Windower, their folders, and the boot configuration or profile each one uses.
public partial class HookSettings : ObservableObject, IProfileHost
{
    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;
    private readonly SettingsContext _context;
    private readonly Action _stopPrestart;
    private readonly Func<bool> _gameFollows;
    /// <summary>
    /// While true, the change handlers neither save, ask for a restart, nor undo a pick. Set it
    /// around any assignment made by code rather than by the player.
    /// </summary>
    private bool _loading;
    private readonly UiThread _ui = new();

    public IReadOnlyList<Choice<ThirdPartyHook>> ThirdPartyHookChoices { get; } =
    [
        new(ThirdPartyHook.None, "None"),
        new(ThirdPartyHook.Ashita, "Ashita v4"),
        new(ThirdPartyHook.Windower, "Windower 4"),
    ];

    [ObservableProperty]
    private ThirdPartyHook _hook;

    [ObservableProperty]
    private string _ashitaPath = string.Empty;

    [ObservableProperty]
    private string _windowerPath = string.Empty;

    public StatusLine ThirdPartyHookStatus { get; } = new();
    public StatusLine ProfileStatus { get; } = new();

    // The chosen Ashita boot configuration and the chosen Windower profile are kept side by side,
    // so choosing one never clobbers the other. Which of the two is shown follows the platform.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedProfile))]
    private HookProfileItem _ashitaBootConfig;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedProfile))]
    private HookProfileItem _windowerProfile;

    public ObservableCollection<HookProfileItem> AshitaBootConfigs { get; } = new();
    public ObservableCollection<HookProfileItem> WindowerProfiles { get; } = new();

    // The single switcher shows the list and the selection of the platform in use.
    public ObservableCollection<HookProfileItem> SwitcherProfiles => IsAshita ? AshitaBootConfigs : WindowerProfiles;
    /// <summary>
    /// A null from the view is ignored, so a list being cleared or swapped under the switcher never
    /// wipes the stored choice. Setting it writes only the current platform's field.
    /// </summary>
    public HookProfileItem SelectedProfile { get => IsAshita ? AshitaBootConfig : WindowerProfile; set { if (value is null) return; if (IsAshita) AshitaBootConfig = value; else WindowerProfile = value; } }
    public string ProfileNoun => IsAshita ? "boot configuration" : "profile";
    public string ProfileSwitcherName => IsAshita ? "Ashita boot configuration" : "Windower profile";
    public string ProfileSwitcherLabel => IsAshita ? "Editing Ashita boot configuration:" : "Editing Windower profile:";
    public OpenFolder OpenAshitaFolder { get; }
    public OpenFolder OpenWindowerFolder { get; }

    internal HookSettings(IDialogs dialogs, ISettingsService settings, SettingsContext context, Action stopPrestart, Func<bool> gameFollows)
    {
        _dialogs = dialogs;
        _settings = settings;
        _context = context;
        _stopPrestart = stopPrestart;
        _gameFollows = gameFollows;
        OpenAshitaFolder = new(() => HookFolder.Usable(AshitaPath));
        OpenWindowerFolder = new(() => HookFolder.Usable(WindowerPath));
    }

    internal event Action Saved;
    internal event Action ListsRefreshed;
    internal event Action<bool> PlatformSwitched;
    public event Action WindowerReload;
    public event Action AshitaReload;
    internal event Action AccountsReload;
    public event Action ProfilesChanged;
    internal event Action<bool, string> ProfileEdited;
    internal event Action CloseRequested;

    public bool IsAshita => Hook == ThirdPartyHook.Ashita;
    public bool IsWindower => Hook == ThirdPartyHook.Windower;

    // The hook, folder and profile a launch starting now would use. Reads the boxes, not the
    // saved settings.
    internal AddonsTarget PickedAddonsTarget() => Hook switch
    {
        ThirdPartyHook.Ashita => new(ThirdPartyHook.Ashita, AshitaDir, AshitaBootConfig?.Name ?? _settings.Current.AshitaBootConfig ?? ""),
        ThirdPartyHook.Windower => new(ThirdPartyHook.Windower, WindowerDir, WindowerProfile?.Name ?? PlayTarget.For(_settings.Current, null, ThirdPartyHook.Windower).Profile),
        _ => new(ThirdPartyHook.None, null, ""),
    };

    private string AskName(string title, string prompt, string start, Func<string, string> check) =>
        _dialogs.Ask(title, prompt, start, 255, false, check);

    // Runs 'action' on the UI thread after the current change has finished, or right away when
    // there is no UI thread to post to.
    private void Later(Action action)
    {
        if (_ui.Available)
        {
            _ui.Post(action);
            return;
        }
        action();
    }

    // The folder the hook uses, if it's a Windower folder at all; 'null' otherwise.
    public string WindowerDir
    {
        get
        {
            var dir = HookFolder.Usable(WindowerPath);
            return dir is not null && WindowerInstall.IsFolder(dir) ? dir : null;
        }
    }

    // Whether the Windower folder is reached through a link.
    public bool WindowerLinked { get { var dir = WindowerDir; return dir is not null && FolderPins.Linked(dir); } }

    // The folder the hook uses, if it's an Ashita folder at all.
    public string AshitaDir
    {
        get
        {
            var dir = HookFolder.Usable(AshitaPath);
            return dir is not null && AshitaInstall.IsFolder(dir) ? dir : null;
        }
    }

    // Putting the stored settings into the controls.
    internal void Load()
    {
        // Setting Hook and the paths here must not ask for a restart, save, or rebuild the lists.
        // The detected install wins over the stored path, and the stored path is kept when
        // detection finds nothing.
        _loading = true;
        var saved = _settings.Current;
        Hook = saved.ThirdPartyHookPlatform;
        AshitaPath = AshitaInstall.Detect(saved.AshitaPath) ?? saved.AshitaPath;
        WindowerPath = WindowerInstall.Detect(saved.WindowerPath) ?? saved.WindowerPath;
        _loading = false;
        var windower = PlayTarget.For(saved, null, ThirdPartyHook.Windower);
        var ashita = PlayTarget.For(saved, null, ThirdPartyHook.Ashita);
        // The saved targets' names are passed so the refresh picks them rather than the current
        // selections. The refresh guards its own assignments.
        RefreshThirdPartyHookLists(windower.Profile, ashita.Profile);
        // A selection that isn't the saved target's is cleared rather than shown.
        _loading = true;
        // This only applies when the saved target names a profile. Otherwise the refresh's
        // fallback pick stays.
        if (ashita.Profile.Length > 0 && AshitaBootConfig is not null && !ashita.Is(AshitaBootConfig.Name)) AshitaBootConfig = null;
        if (windower.Profile.Length > 0 && WindowerProfile is not null && !windower.Is(WindowerProfile.Name)) WindowerProfile = null;
        _loading = false;
        UpdateThirdPartyHookStatus();
        ReloadCards();
    }

    /// <summary>
    /// An exact match wins over a case-insensitive one. For example, "Default.ini" finds
    /// "default.ini" only if no "Default.ini" exists. A null name finds nothing.
    /// </summary>
    internal static HookProfileItem Item(IEnumerable<HookProfileItem> items, string name) =>
        name is null ? null
        : items.FirstOrDefault(i => i.Name == name) ?? items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // Whether 'name' is still in the current platform's list.
    internal bool StillThere(string name) => IsWindower ? Item(WindowerProfiles, name) is not null : Item(AshitaBootConfigs, name) is not null;

    // Tells the folder buttons and whatever shows each hook's files to re-read them.
    internal void ReloadCards()
    {
        OpenAshitaFolder.Refresh();
        OpenWindowerFolder.Refresh();
        WindowerReload?.Invoke();
        AshitaReload?.Invoke();
    }

    // The lists, from what's in each folder now.
    // 'windowerKeep'/'ashitaKeep': the profiles to keep picked; otherwise the current or saved
    // choices, falling back to the folder's own first name when that one isn't there.
    public void RefreshThirdPartyHookLists(string windowerKeep = null, string ashitaKeep = null)
    {
        windowerKeep ??= WindowerProfile?.Name ?? _settings.Current.WindowerProfile;
        ashitaKeep ??= AshitaBootConfig?.Name ?? _settings.Current.AshitaBootConfig;
        // The caller's flag is restored rather than reset to false, so an enclosing load stays
        // guarded.
        var wasLoading = _loading;
        _loading = true;
        try
        {
            // Clearing and refilling changes the selections through the bindings. Under _loading
            // that doesn't save, call _gameFollows, or revert.
            AshitaBootConfigs.Clear();
            foreach (var (internalName, label) in AshitaBootFiles.Names(AshitaDir)) AshitaBootConfigs.Add(new(internalName, label));

            WindowerProfiles.Clear();
            var names = WindowerInstall.Profiles(WindowerDir);
            foreach (var name in names) WindowerProfiles.Add(new(name, WindowerInstall.DisplayName(name, names)));

            // Otherwise Ashita's default.ini, or the first one, or none if there are none.
            var ashita = Item(AshitaBootConfigs, ashitaKeep)
                ?? AshitaBootConfigs.FirstOrDefault(c => c.Name.Equals("default.ini", StringComparison.OrdinalIgnoreCase))
                ?? AshitaBootConfigs.FirstOrDefault();
            AshitaBootConfig = ashita;
            WindowerProfile = Item(WindowerProfiles, windowerKeep) ?? WindowerProfiles.FirstOrDefault();
        }
        finally { _loading = wasLoading; }
        // These fire after _loading is restored, so listeners see the final lists and selections.
        ListsRefreshed?.Invoke();
        NotifyProfilesChanged();
    }

    private void UpdateThirdPartyHookStatus()
    {
        // The null check on WindowerDir must come before the link check, because FolderPins.Linked
        // is given WindowerDir.
        var (text, fail) = Hook switch
        {
            ThirdPartyHook.Ashita when AshitaDir is null
                => (HookFolder.DriveProblem(AshitaPath) ?? "Couldn't find Ashita v4 in that folder.", true),
            ThirdPartyHook.Ashita
                => ("The game starts through Ashita with the boot configuration picked at the top.", false),

            ThirdPartyHook.Windower when WindowerDir is null
                => (HookFolder.DriveProblem(WindowerPath) ?? "Couldn't find Windower 4 in that folder.", true),
            ThirdPartyHook.Windower when FolderPins.Linked(WindowerDir)
                => ("Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita.", true),
            ThirdPartyHook.Windower
                => ("The game starts through Windower with the profile picked at the top.", false),

            _ => ("The game starts directly, without Windower or Ashita.", false),
        };
        ThirdPartyHookStatus.Set(text, fail);
        // These are computed from Hook and have no change notification of their own, so each Hook
        // change must raise them here.
        OnPropertyChanged(nameof(IsAshita));
        OnPropertyChanged(nameof(IsWindower));
        OnPropertyChanged(nameof(ProfileSwitcherLabel));
        OnPropertyChanged(nameof(ProfileSwitcherName));
        OnPropertyChanged(nameof(ProfileNoun));
        OnPropertyChanged(nameof(SwitcherProfiles));
        OnPropertyChanged(nameof(SelectedProfile));
        NotifyProfilesChanged();
    }

    public void SaveThirdPartyHook()
    {
        if (_loading)
            return;
        // The lambda captures these as they are now, not as the properties stand whenever it runs.
        var (platform, ashitaPath, windowerPath, ashitaBootConfig, windowerProfile) = (Hook, AshitaPath, WindowerPath, AshitaBootConfig?.Name, WindowerProfile?.Name);
        _settings.SaveChange(s =>
        {
            s.ThirdPartyHookPlatform = platform; // never clear the folders, so switching back still finds them
            s.AshitaPath = ashitaPath;
            s.WindowerPath = windowerPath;
            // A missing selection keeps the saved name instead of erasing it.
            if (ashitaBootConfig is not null) s.AshitaBootConfig = ashitaBootConfig;
            if (windowerProfile is not null) s.WindowerProfile = windowerProfile;
        });
        UpdateThirdPartyHookStatus();
        Saved?.Invoke();
    }

    // The settings window reads this once it closes and restarts the launcher when it's set.
    // Set when a switch of platform was confirmed while logged in.
    public bool RestartWanted { get; private set; }

    /// <summary>
    /// For example, Windower to None gives: "You're already logged in, so Windower is still loaded.
    /// Provenance needs to restart to stop using Windower."
    /// </summary>
    public static string RestartText(ThirdPartyHook from, ThirdPartyHook to) =>
        $"{(from == ThirdPartyHook.None ? "You're already logged in without Windower or Ashita." : "You're already logged in, so " + PlatformName(from) + " is still loaded.")} Provenance needs to restart to {(to == ThirdPartyHook.None ? "stop using " + PlatformName(from) : "switch to " + PlatformName(to))}.";

    private static string PlatformName(ThirdPartyHook hook) => hook switch
    {
        ThirdPartyHook.Ashita => "Ashita",
        ThirdPartyHook.Windower => "Windower",
        _ => "no Windower or Ashita",
    };

    // After the restart goes unconfirmed: back to what it was.
    private void PutPlatformBack(ThirdPartyHook hook) => UndoPick(() => Hook = hook);

    // A pick put back by code rather than by the player.
    private void UndoPick(Action undo)
    {
        _loading = true;
        // Guarded so that putting it back neither asks again nor saves. The finally still clears
        // the flag if the change handler throws.
        try { undo(); } finally { _loading = false; }
    }

    [RelayCommand]
    private void BrowseAshita()
    {
        var folder = _dialogs.PickFolder("Choose your Ashita v4 folder");
        if (folder is not null)
            AshitaPath = folder;
    }

    [RelayCommand]
    private void BrowseWindower()
    {
        var folder = _dialogs.PickFolder("Choose your Windower 4 folder");
        if (folder is not null)
            WindowerPath = folder;
    }

    // Set while there is a problem with the Windower folder to show instead of a profile.
    public string WindowerProblem { get; set; }

    // Profiles can only be changed while no game is running, in a usable folder of the hook in use.
    public bool CanManageProfiles => !_context.MultiRunning()
        && (IsWindower ? WindowerDir is not null && !WindowerLinked && WindowerProblem is null
            : IsAshita && AshitaDir is not null);
    /// <summary>
    /// Copying accepts any selection. Rename and delete exclude Ashita's shipped examples and a
    /// Windower profile with an empty or null name.
    /// </summary>
    public bool CanCopyProfile => CanManageProfiles && (IsWindower ? WindowerProfile is not null : AshitaBootConfig is not null);
    public bool CanChangeProfile => CanManageProfiles
        && (IsWindower ? WindowerProfile?.Name?.Length > 0 : AshitaBootConfig is { } c && !AshitaBootFiles.IsShippedExample(c.Name));

    public void NotifyProfilesChanged()
    {
        // These are computed, so anything that changes their inputs must call this.
        OnPropertyChanged(nameof(CanManageProfiles));
        OnPropertyChanged(nameof(CanCopyProfile));
        OnPropertyChanged(nameof(CanChangeProfile));
        ProfilesChanged?.Invoke();
    }

    /// <summary>
    /// Any region other than US and Asia gets 2.
    /// </summary>
    private int PlayOnlineLanguage => _settings.DetectedRegion switch { PolRegion.UnitedStates => 1, PolRegion.Japan => 3, _ => 2 };

    // Runs a profile change, reports a failure, rebuilds the lists keeping the name the change
    // returned, and saves. 'renamedFrom' is the old name after a rename.
    private void ChangeProfiles(Func<string> change, string failed, string renamedFrom = null)
    {
        string name = null;
        var changed = false;
        // On failure the name stays null, so the refresh falls back to the current selection and
        // then the saved one.
        try { name = change(); changed = true; ProfileStatus.Clear(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Changing the Windower profile or Ashita boot configuration failed"); ProfileStatus.Fail(ErrorText.Of(ex, failed)); }

        // For example, after deleting Ashita's "mine.ini", a null keep falls back to "mine.ini",
        // which is gone, so default.ini or the first file is picked.
        if (IsWindower) RefreshThirdPartyHookLists(windowerKeep: changed ? name : null);
        else RefreshThirdPartyHookLists(ashitaKeep: changed ? name : null);
        ProfileEdited?.Invoke(changed, renamedFrom);
        // The refresh chose its selection under _loading, so this save is what persists it.
        SaveThirdPartyHook();
        AccountsReload?.Invoke();
        ReloadCards();
    }
}
