using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game.Windower;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Serilog;
using System.IO;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The Windower card: the per-profile settings Provenance keeps in Windower's settings.xml (the console keybind and the Windows key),
/// the switch between Windower's stable and development branches, and starting a new settings.xml when the old one can't be read.
/// </summary>
public partial class WindowerCard : ObservableObject
{
    private readonly IProfileHost _hook;
    private readonly ISettingsService _settings;
    private readonly IDialogs _dialogs;
    private readonly Func<string, string, WindowerUpdater> _newUpdater;

    /// <summary>What one disk read found: the settings file, why it couldn't be read, the selected profile in it and the version text.
    /// Built off the window thread and shown on it.</summary>
    private sealed record CardRead(WindowerSettingsFile? File, string? Problem, WindowerProfile? Profile, string? Version);

    private CardWork _work = new();
    internal Task WindowerWork { get; private set; } = Task.CompletedTask;

    /// <summary>True while <see cref="Load"/> is putting the profile back in the boxes, so that the change never gets written back out.</summary>
    private bool _loadingCard;

    /// <summary>Counts <see cref="Load"/> calls, so that only the latest read is shown.</summary>
    private int _loads;
    public IReadOnlyList<ConsoleKeyChoice> ConsoleKeys { get; } = WindowerKeyNames.Pickable();

    /// <summary>What <see cref="HookVersion"/> says about the installed Hook.dll. Empty when it couldn't be read.</summary>
    [ObservableProperty] private string _versionText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConsoleKeyText))] private ConsoleKeyChoice? _consoleKey;

    /// <summary>True while the console keybind waits for a key: <see cref="ConsoleKeyText"/> says so instead of showing the keybind, and
    /// Escape and the next key go to <see cref="CancelConsoleKey"/> and <see cref="PressConsoleKey"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConsoleKeyText))] private bool _waitingForConsoleKey;

    /// <summary>Escape's scan code.</summary>
    private const int EscapeCode = 1;

    [ObservableProperty] private bool _allowWinKey;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowerBranchName))] private bool _windowerDev;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowerBranchEnabled))] private bool _switchingBranch;

    /// <summary>Why Windower's settings.xml couldn't be read, or null when it could.</summary>
    [ObservableProperty] private string? _windowerSettingsProblem;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardEnabled), nameof(WindowerBranchEnabled), nameof(CanStartNewWindowerSettings))]
    private bool _reading;

    /// <summary>True when the disk read found settings.xml broken; cleared when it reads again.</summary>
    private bool _settingsUnparseable;

    public WindowerCard(IProfileHost hook, ISettingsService settings, IDialogs dialogs,
        Func<string, string, WindowerUpdater>? newUpdater = null)
    {
        _newUpdater = newUpdater ?? ((dir, branch) => new WindowerUpdater(dir, branch));
        _hook = hook;
        _settings = settings;
        _dialogs = dialogs;
        hook.WindowerReload += Load;
        // The enabled flags read the hook's state, so they're raised again whenever the profiles
        // change.
        hook.ProfilesChanged += () =>
        {
            OnPropertyChanged(nameof(CardEnabled));
            OnPropertyChanged(nameof(WindowerBranchEnabled));
            OnPropertyChanged(nameof(CanStartNewWindowerSettings));
        };
    }

    internal CardWork Work => _work;

    /// <summary>True when the whole card is live: the Windower folder is set and not linked, the settings file read, a profile is
    /// selected and no read is running.</summary>
    public bool CardEnabled =>
        _hook.WindowerDir is not null && !_hook.WindowerLinked && WindowerSettingsProblem is null && _hook.WindowerProfile is not null && !Reading;

    /// <summary>True while the branch can be switched: the Windower folder is set and not linked, the settings file read, and no switch
    /// or read is running.</summary>
    public bool WindowerBranchEnabled =>
        _hook.WindowerDir is not null && !_hook.WindowerLinked && WindowerSettingsProblem is null && !SwitchingBranch && !Reading;

    public string WindowerBranchName => BranchName(Branch);

    /// <summary>Clears the card, reads Windower's settings off the window thread and shows them when the read lands, unless a later
    /// Load has started since.</summary>
    private void Load()
    {
        var mine = ++_loads;
        _loadingCard = true;
        try
        {
            WindowerSettingsProblem = null;
            _settingsUnparseable = false;
            WaitingForConsoleKey = false;
        }
        finally
        {
            _loadingCard = false;
        }

        if (_hook.IsWindower && _hook.WindowerDir is { } dir)
        {
            var profile = _hook.WindowerProfile?.Name;
            // Taken once, so that ReadCard and Show agree on whether to skip the version and
            // branch checkbox. That holds even if a switch starts or ends during the read.
            var switching = SwitchingBranch;
            // Disables the card and the branch toggle until Show runs.
            Reading = true;
            _ = _work.Run(() => ReadCard(dir, profile, switching), r =>
            {
                // Only the newest Load may show its read. An older read landing late is dropped,
                // and Reading stays true until the newest one lands.
                if (mine == _loads) Show(r, switching);
            });
        }
        else
        {
            Reading = false;
        }

        _hook.NotifyProfilesChanged();
    }

    /// <summary>Reads settings.xml, the named profile in it and, unless a branch switch is running (<paramref name="switching"/>), the
    /// version text. Runs off the window thread and writes nothing the window reads: <see cref="Show"/> does.</summary>
    private CardRead ReadCard(string dir, string? profile, bool switching)
    {
        WindowerSettingsFile? file = null;
        string? problem = null;
        try
        {
            file = WindowerSettingsFile.Load(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Something else has it open; the next Load tries again
            Log.Warning(ex, "Could not read Windower's settings.xml");
            problem = $"Provenance couldn't read Windower's settings.xml. Close anything that has it open, then open Settings again.";
        }

        // The version is skipped mid-switch while the files may be changing. A file that couldn't
        // be read counts as stable.
        var version = switching ? null : HookVersion(dir, file?.Dev == true ? "dev" : "stable");
        // The profile is only looked up in a file that parsed. With no file or no selected
        // profile, Show falls back to Insert and the Windows key off.
        var live = file is not null && file.LoadError is null && profile is not null ? Find(file, profile) : null;
        return new CardRead(file, problem, live, version);
    }

    /// <summary>Window-thread half of <see cref="Load"/>: puts what <see cref="ReadCard"/> found in the boxes. While a branch switch is
    /// running (<paramref name="switching"/>) the branch checkbox and version text are left as they are.</summary>
    private void Show(CardRead r, bool switching)
    {
        _loadingCard = true;
        try
        {
            WindowerSettingsProblem = r.Problem;
            // A parse failure replaces any read problem. Only this case sets _settingsUnparseable,
            // so a locked file never offers the new-file button.
            if (r.File?.LoadError is { } why)
            {
                Log.Warning("Windower's settings.xml couldn't be read: {Why}", why);
                _settingsUnparseable = true;
                WindowerSettingsProblem = r.File.Unreadable("start a new one here. The old one's kept next to it.");
            }

            ConsoleKey = Choice(r.Profile?.ConsoleKey ?? WindowerKeys.Insert);
            AllowWinKey = r.Profile?.AllowWinKey ?? false;
            if (!switching)
            {
                WindowerDev = r.File?.Dev ?? false;
                VersionText = r.Version ?? "";
            }
        }
        finally
        {
            _loadingCard = false;
            // Cleared in finally so the card doesn't stay disabled if putting the values in the
            // boxes throws.
            Reading = false;
        }

        _hook.NotifyProfilesChanged();
    }

    /// <summary>The settings.xml profile with this name, or the unnamed one for an empty name.</summary>
    private static WindowerProfile? Find(WindowerSettingsFile file, string name) =>
        file.Profiles.FirstOrDefault(x => x.Name == name) ?? file.Find(name) ?? (name.Length == 0 ? file.Unnamed : null);

    /// <summary>The pickable console key with this scan code, or a new choice for a key that isn't in the list.</summary>
    private ConsoleKeyChoice? Choice(WindowerKey key) =>
        ConsoleKeys.FirstOrDefault(c => c.Key.ScanCode == key.ScanCode) ?? new(key, WindowerKeyNames.Display(key));

    /// <summary>
    /// Also the branch name handed to the updater and to SwitchBranchAsync.
    /// </summary>
    private string Branch => WindowerDev ? "dev" : "stable";

    private static string BranchName(string branch) => branch == "dev" ? "Development" : "Stable";

    /// <summary>Says whether Hook.dll is installed and which one. Runs off the window thread, since it reads files in the folder.</summary>
    private string HookVersion(string dir, string branch)
    {
        // Checked first so a missing Hook.dll gives its own message instead of an updater error.
        if (!File.Exists(Path.Combine(dir, "Hook.dll")))
            return "Hook.dll isn't installed yet. Provenance gets it the next time you log in.";

        try
        {
            return $"Hook.dll {_newUpdater(dir, branch).BranchInfo().HookFile} is installed.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read Windower's versions");
            // Only file and access errors give empty text. Anything else escapes from the read.
            return "";
        }
    }

    /// <summary>
    /// A null choice shows as Insert, the same default Show uses.
    /// </summary>
    public string ConsoleKeyText => WaitingForConsoleKey ? "PRESS KEY NOW, ESC TO CANCEL"
        : $"{(ConsoleKey ?? Choice(WindowerKeys.Insert))!.Display.ToUpperInvariant()} (CLICK TO EDIT)";

    /// <summary>
    /// A second click cancels the wait. Waiting never starts while the card is disabled.
    /// </summary>
    [RelayCommand]
    private void EditConsoleKey() => WaitingForConsoleKey = !WaitingForConsoleKey && CardEnabled;

    public void CancelConsoleKey() => WaitingForConsoleKey = false;

    public void PressConsoleKey(int code)
    {
        if (!WaitingForConsoleKey)
            return;

        // Escape cancels the wait and is never bound as the console key.
        if (code == EscapeCode)
        {
            WaitingForConsoleKey = false;
            return;
        }

        var choice = ConsoleKeys.FirstOrDefault(c => c.Key.ScanCode == code);
        // A key that isn't pickable is ignored, and the card keeps waiting for another.
        if (choice is null)
            return;

        WaitingForConsoleKey = false;
        // Setting the key writes it to settings.xml through OnConsoleKeyChanged.
        ConsoleKey = choice;
    }

    /// <summary>Writes one per-profile setting into Windower's settings.xml, off the window thread.</summary>
    private void SaveWindowerProfile(Action<WindowerProfile> change)
    {
        // Both are taken on the window thread. With no folder or no profile, nothing is written
        // and no status changes.
        if (_hook.WindowerDir is not { } dir || _hook.WindowerProfile is not { } item)
            return;

        // Taken here: the write runs off the window thread
        var lists = _settings.Current.WindowerAddonLists ??= [];
        // Kept so the latest write can be awaited.
        WindowerWork = _work.Run(() =>
        {
            try
            {
                WindowerSettingsFile.Update(dir, lists, (file, _) =>
                {
                    // Looked up again in the file as Update read it. A missing unnamed profile is
                    // added, but a missing named one fails the write.
                    var profile = Find(file, item.Name) ?? (item.Name.Length == 0 ? file.GetOrAddUnnamed() : throw Shown.Mark(new InvalidOperationException(
                        $"The profile {item.Display} isn't in Windower's settings.xml any more.")));
                    change(profile);
                });
                _settings.Save(_settings.Current);
                // Exceptions are returned rather than thrown so the window-thread half can report
                // them in the profile status.
                return (Exception?)null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }, ex =>
        {
            if (ex is not null)
            {
                Log.Warning(ex, "Could not save a Windower profile setting");
                _hook.ProfileStatus.Fail(ErrorText.Of(ex, "Provenance couldn't save that to Windower's settings.xml."));
            }
            else
            {
                _hook.ProfileStatus.Clear();
            }
        });
    }

    /// <summary>Flips Windower between its two branches, only while <see cref="WindowerBranchEnabled"/>.</summary>
    [RelayCommand]
    private void FlipWindowerBranch()
    {
        if (WindowerBranchEnabled)
            WindowerDev = !WindowerDev;
    }

    /// <summary>Writes the checkbox back to whatever settings.xml says Windower is on.</summary>
    private async Task PutBranchBack(string dir)
    {
        var dev = await _work.Run(() => _hook.ReadWindower(dir) is { } file && file.Dev);
        _loadingCard = true;
        // Set under _loadingCard so putting the checkbox back doesn't fire OnWindowerDevChanged
        // and start another switch. A missing file reads as stable.
        try { WindowerDev = dev; } finally { _loadingCard = false; }
    }

    /// <summary>Prepares Windower's files for the other branch, then sets the flag in settings.xml. When that fails, the checkbox goes
    /// back to what settings.xml says.</summary>
    private async Task SwitchBranchAsync(string branch)
    {
        if (_hook.WindowerDir is not { } dir)
            return;

        _hook.ProfileStatus.Clear();
        // Disables the branch toggle and makes any Load during the switch leave the checkbox and
        // version text alone.
        SwitchingBranch = true;
        try
        {
            var updater = _newUpdater(dir, branch);
            // A false result leaves settings.xml on the old branch, so the checkbox goes back to
            // match it.
            if (!await updater.PrepareBranchSwitchAsync())
            {
                _hook.ProfileStatus.Fail("Provenance couldn't switch Windower's branch. Try again in a moment.");
                await PutBranchBack(dir);
                return;
            }

            // the files are in place before settings.xml names the branch
            var lists = _settings.Current.WindowerAddonLists ??= [];
            // Awaited, so a failure here reaches the catch below and the checkbox goes back.
            await _work.Run(() =>
            {
                WindowerSettingsFile.Update(dir, lists, (file, _) => file.Dev = branch == "dev");
                _settings.Save(_settings.Current);
                return true;
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Windower branch switch failed");
            _hook.ProfileStatus.Fail(ErrorText.Of(ex, "Provenance couldn't switch Windower's branch. Try again in a moment."));
            await PutBranchBack(dir);
        }
        finally
        {
            // Cleared before Load, so that read fetches the version text and the branch checkbox
            // again.
            SwitchingBranch = false;
            Load();
        }
    }

    #region Settings.xml

    /// <summary>Gates the new-file button: it should only appear when the settings file was found broken on the disk.</summary>
    public bool CanStartNewWindowerSettings => _settingsUnparseable && _hook.WindowerDir is not null && !_hook.WindowerLinked;

    /// <summary>Moves the broken settings.xml aside and starts a new one with just the Default profile, after a confirmation.</summary>
    [RelayCommand]
    private void StartNewWindowerSettings()
    {
        // The same checks as CanStartNewWindowerSettings, apart from the parse flag.
        if (_hook.WindowerDir is not { } dir || _hook.WindowerLinked)
            return;

        if (!_dialogs.Confirm("Start a new settings file",
            "Windower's settings.xml can't be read. Provenance will keep it next to the new one, and the new one starts with just the Default profile.",
            "START A NEW ONE"))
            return;

        WindowerWork = _work.Run(() =>
        {
            try
            {
                // A broken file still loads, with LoadError set, so it can be moved aside and
                // written out again as the new settings.xml.
                var old = WindowerSettingsFile.Load(dir);
                var aside = old.MoveBadFileAside(dir);
                old.Save(dir);
                return (aside, (Exception?)null);
            }
            catch (Exception ex)
            {
                return ((string?)null, ex);
            }
        }, r =>
        {
            if (r.Item2 is { } ex)
            {
                Log.Warning(ex, "Could not set Windower's settings.xml aside");
                _hook.ProfileStatus.Fail(ErrorText.Of(ex, "Provenance couldn't set Windower's settings.xml aside."));
            }
            else
            {
                // No path back from MoveBadFileAside leaves an empty status.
                _hook.ProfileStatus.Show(r.Item1 is null ? "" : $"Windower's old settings.xml is kept as {Path.GetFileName(r.Item1)}.");
            }

            _hook.RefreshThirdPartyHookLists();
            _hook.SaveThirdPartyHook();
            // Runs after success and failure alike, so the boxes and the new-file button follow
            // what's on the disk.
            Load();
        });
    }
    #endregion

    partial void OnConsoleKeyChanged(ConsoleKeyChoice? value)
    {
        // Writes only for user changes. Load and Show set the boxes under _loadingCard, and a null
        // choice is never written.
        if (!_loadingCard && value is not null)
            SaveWindowerProfile(p => p.ConsoleKey = value.Key);
    }

    partial void OnAllowWinKeyChanged(bool value)
    {
        if (!_loadingCard)
            SaveWindowerProfile(p => p.AllowWinKey = value);
    }

    partial void OnWindowerDevChanged(bool value)
    {
        // Programmatic changes under _loadingCard (Show, PutBranchBack) never start a switch.
        if (!_loadingCard)
            WindowerWork = SwitchBranchAsync(value ? "dev" : "stable");
    }

    partial void OnWindowerSettingsProblemChanged(string? value)
    {
        // The problem text is mirrored onto the hook, so whatever reads it there stays in step
        // with the card.
        _hook.WindowerProblem = value;
        _hook.NotifyProfilesChanged();
    }
}
