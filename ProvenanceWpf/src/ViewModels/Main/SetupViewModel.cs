using System;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Provenance.Wpf.ViewModels.Settings;

using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// The first-run page: it looks for Windower and Ashita, shows what it found for each, lets the player browse
/// for either folder and records a single choice of client, or neither.
/// </summary>
public partial class SetupViewModel : ObservableObject
{
    internal const string LookingText = "Looking for Windower and Ashita...";
    internal const string NotFoundText = "Not found. Press Browse to choose its folder.";

    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;
    private bool _looked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowerText), nameof(AshitaText))]
    private bool _looking;

    /// <summary>The saved path, or what the scan found where it was absent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowerText))]
    [NotifyCanExecuteChangedFor(nameof(UseWindowerCommand))]
    private string? _windowerFolder;

    /// <summary>The saved path, or what the scan found where it was absent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AshitaText))]
    [NotifyCanExecuteChangedFor(nameof(UseAshitaCommand))]
    private string? _ashitaFolder;

    /// <summary>Whether the first run's choice is still to be made.</summary>
    public bool Pending => _settings.Current.SetupPending;

    /// <summary>The folder, or the not-found line once the scan is done; empty while it's still looking.</summary>
    public string WindowerText => WindowerFolder ?? (_looked ? NotFoundText : "");

    /// <summary>The folder, or the not-found line once the scan is done; empty while it's still looking.</summary>
    public string AshitaText => AshitaFolder ?? (_looked ? NotFoundText : "");

    public StatusLine Status { get; } = new();

    /// <summary>The scan this page is waiting on.</summary>
    internal Task? Looked { get; private set; }

    /// <summary>Raised once the choice is made or the page is dismissed; true when the client setting changed.</summary>
    internal event Action<bool>? Finished;

    public SetupViewModel(IDialogs dialogs, ISettingsService settings)
    {
        _dialogs = dialogs;
        _settings = settings;
    }

    /// <summary>
    /// Starts looking once; later calls return the same scan. A failed scan still leaves the page answering
    /// with Browse.
    /// </summary>
    internal Task Look() => Looked ??= LookAsync();

    private async Task LookAsync()
    {
        Looking = true;
        Status.Show(LookingText);
        FoundHooks found;
        try
        {
            // The scan runs on the thread pool. The await resumes on the calling context before
            // the properties below are set.
            found = await Task.Run(ThirdPartyHookFinder.Find);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Looking for Windower and Ashita failed");
            // Empty lists make FirstOrDefault null. Unless a saved path still checks out, the page
            // falls back to the not-found text and Browse.
            found = new FoundHooks([], []);
        }

        LauncherSettings current = _settings.Current;
        // A saved path that is still a usable install is kept over the first one the scan found.
        WindowerFolder ??= WindowerProblem(current.WindowerPath) is null ? current.WindowerPath : found.Windower.FirstOrDefault();
        AshitaFolder ??= AshitaProblem(current.AshitaPath) is null ? current.AshitaPath : found.Ashita.FirstOrDefault();
        // _looked must be true before Looking changes. That change refreshes both texts, and they
        // would stay empty otherwise.
        _looked = true;
        Looking = false;
        // Clears only the looking line; a Browse error shown during the scan stays.
        if (Status.Text == LookingText)
        {
            Status.Clear();
        }
    }

    /// <summary>
    /// Null when <paramref name="dir"/> is a usable Windower install folder, else what's wrong with it: reached
    /// through a link, a drive problem, or no install there.
    /// </summary>
    private static string? WindowerProblem(string? dir)
    {
        var real = HookFolder.Usable(dir);
        if (real is not null && WindowerInstall.IsFolder(real))
        {
            // Only Windower is refused when reached through a link; Ashita has no such check.
            return FolderPins.Linked(real)
                ? "Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita."
                : null;
        }

        // A drive problem's message is preferred over the generic not-found line.
        return HookFolder.DriveProblem(dir) ?? "Couldn't find Windower 4 in that folder.";
    }

    /// <summary>Null when <paramref name="dir"/> is an Ashita install folder, else what's wrong with it.</summary>
    private static string? AshitaProblem(string? dir)
    {
        var real = HookFolder.Usable(dir);
        return real is not null && AshitaInstall.IsFolder(real)
            ? null
            : HookFolder.DriveProblem(dir) ?? "Couldn't find Ashita v4 in that folder.";
    }

    [RelayCommand]
    private void BrowseWindower()
    {
        var picked = Browsed("Choose your Windower 4 folder", WindowerProblem);
        if (picked is not null)
        {
            WindowerFolder = picked;
        }
    }

    [RelayCommand]
    private void BrowseAshita()
    {
        var picked = Browsed("Choose your Ashita v4 folder", AshitaProblem);
        if (picked is not null)
        {
            AshitaFolder = picked;
        }
    }

    /// <summary>
    /// Picks a folder for whichever client, keeping a real install and turning down a wrong folder with what's
    /// wrong with it.
    /// </summary>
    private string? Browsed(string title, Func<string?, string?> problemWith)
    {
        var picked = _dialogs.PickFolder(title);
        if (picked is null)
        {
            return null;
        }

        if (problemWith(picked) is { } problem)
        {
            Status.Fail(problem);
            return null;
        }

        // Only an earlier error is cleared; other status text stays.
        if (Status.IsError)
        {
            Status.Clear();
        }

        return picked;
    }

    /// <summary>
    /// Only checks for a folder. Whether it is usable is checked in Use, which also covers scan
    /// results never checked before.
    /// </summary>
    private bool CanUseWindower() => WindowerFolder is not null;

    [RelayCommand(CanExecute = nameof(CanUseWindower))]
    private void UseWindower() => Use(ThirdPartyHook.Windower, WindowerFolder, WindowerProblem);

    private bool CanUseAshita() => AshitaFolder is not null;

    [RelayCommand(CanExecute = nameof(CanUseAshita))]
    private void UseAshita() => Use(ThirdPartyHook.Ashita, AshitaFolder, AshitaProblem);

    [RelayCommand]
    private void UseNeither() => Finish(s => s.ThirdPartyHookPlatform = ThirdPartyHook.None);

    /// <summary>
    /// Adopts the chosen client and its folder, after checking the folder once more; a folder that fails the
    /// check answers with its problem and nothing is saved.
    /// </summary>
    /// <param name="platform">The client to record as chosen.</param>
    /// <param name="dir">The folder to record for it.</param>
    /// <param name="problemWith">The check for that client's install folder.</param>
    private void Use(ThirdPartyHook platform, string? dir, Func<string?, string?> problemWith)
    {
        // Guards a direct call; the commands can't run with a null folder.
        if (dir is null)
        {
            return;
        }

        if (problemWith(dir) is { } problem)
        {
            Status.Fail(problem);
            return;
        }

        Finish(s =>
        {
            s.ThirdPartyHookPlatform = platform;
            // Only the chosen client's path is written; the other one's stays as it was.
            if (platform == ThirdPartyHook.Windower)
            {
                s.WindowerPath = dir;
            }
            else
            {
                s.AshitaPath = dir;
            }
        });
    }

    /// <summary>Records the choice, drops the pending flag, and raises whether the client setting changed.</summary>
    private void Finish(Action<LauncherSettings> pick)
    {
        // Read before saving, so choosing the client already set raises Finished(false).
        var was = _settings.Current.ThirdPartyHookPlatform;
        _settings.SaveChange(s =>
        {
            pick(s);
            // Cleared in the same save as the choice, so a saved choice never leaves setup
            // pending.
            s.SetupPending = false;
        });
        Status.Clear();
        // Pending is computed from settings, so nothing raises its change automatically.
        OnPropertyChanged(nameof(Pending));
        Finished?.Invoke(_settings.Current.ThirdPartyHookPlatform != was);
    }

    /// <summary>Dismissed with no choice: the pending flag is dropped and nothing else changes.</summary>
    internal void Done()
    {
        // Once pending is dropped, a later dismissal does nothing and Finished isn't raised again.
        if (!Pending)
        {
            return;
        }

        _settings.SaveChange(s => s.SetupPending = false);
        OnPropertyChanged(nameof(Pending));
        Finished?.Invoke(false);
    }
}
