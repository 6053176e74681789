using System.Collections.ObjectModel;
using System.IO;
using Provenance.Common;
using Provenance.Common.Game.Ashita;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The profile card's Ashita rows - the title of the boot configuration an Ashita profile
/// uses, and which script runs with it and with which arguments.
///
/// <para>All of it lives in Ashita's boot configuration, and the scripts shown are the
/// files that are really in Ashita's <c>scripts</c> folder. Both are read and written off
/// the page's thread, so a file Ashita holds can't hold the page up. The rest of the
/// shared state is the host's, reached back through the <see cref="IProfileHost"/>
/// rather than kept here a second time.</para>
/// </summary>
public partial class AshitaCard : ObservableObject
{
    /// <summary>The script line that runs no script.</summary>
    const string NoScript = "None";

    private readonly IProfileHost _hook;

    // Whichever work the boot configuration is read and written on, so that neither
    // holds the page up.
    private readonly CardWork _work = new();

    /// <summary>
    /// The last read or write started on the boot configuration. It completes after its
    /// result has been applied to the card.
    /// </summary>
    internal Task Pending { get; private set; } = Task.CompletedTask;

    // How many Load passes have started. Only the newest one applies what it read, so an
    // older read that comes back late doesn't overwrite the card.
    private int _loads;

    /// <summary>The installed Ashita scripts, for the script dropdown.</summary>
    public ObservableCollection<string> AshitaScripts { get; } = [];

    [ObservableProperty] private string _ashitaName = "";
    [ObservableProperty] private string? _ashitaScript;
    [ObservableProperty] private string _ashitaScriptArgs = "";
    [ObservableProperty] private bool _ashitaCardEnabled;
    [ObservableProperty] private string _ashitaCardNote = "";

    // The page sets the dropdowns while loading this card, which would read like the
    // user choosing and write a configuration back on every open.
    private bool _loadingCard;

    public AshitaCard(IProfileHost hook)
    {
        _hook = hook;
        hook.AshitaReload += Load;
    }

    /// <summary>
    /// Raised once a rename has been saved, so the page can refresh the tiles that show
    /// the old name.
    /// </summary>
    internal event Action? Renamed;

    internal CardWork Work => _work;

    /// <summary>
    /// The boot configuration the profile's Ashita uses, in Ashita's boot folder.
    /// <c>null</c> when there is no Ashita folder or no boot configuration.
    /// </summary>
    private string? AshitaFile =>
        _hook.AshitaDir is { } dir && _hook.AshitaBootConfig is { } boot
            ? Path.Combine(AshitaBootFiles.Folder(dir), boot.Name)
            : null;

    /// <summary>Reads the title, the script and its arguments out of the boot configuration.</summary>
    private void Load()
    {
        // Each Load takes a new number before anything else, so a read started by an earlier pass
        // sees it is no longer the newest and drops its result.
        int mine = ++_loads;
        // Clearing the collection and fields raises the change handlers, which must not treat
        // these blanks as the user's edits and save them.
        _loadingCard = true;
        try
        {
            AshitaScripts.Clear();
            AshitaCardNote = "";
            // The card stays disabled until a read succeeds, which is what keeps SaveAshita from
            // writing while nothing valid is shown.
            AshitaCardEnabled = false;

            // Blank rather than the previous profile's values until this boot
            // configuration has been read.
            AshitaName = "";
            AshitaScript = null;
            AshitaScriptArgs = "";
        }
        finally
        {
            _loadingCard = false;
        }

        // With no Ashita profile or no boot configuration the card is left blank and disabled.
        if (_hook.IsAshita && AshitaFile is { } path)
        {
            // Read on another thread, since Ashita may have the file open.
            string? dir = _hook.AshitaDir;
            // Worked out here, from the name at the time of this pass, rather than when the read
            // comes back.
            var example = AshitaBootFiles.IsShippedExample(_hook.AshitaBootConfig!.Name);
            Pending = _work.Run(() => ReadBoot(dir!, path), r =>
            {
                if (mine == _loads)
                {
                    Show(r, example);
                }
            });
        }

        // Raised straight away for the blanked card; Show raises it again once the read is
        // applied.
        _hook.NotifyProfilesChanged();
    }

    /// <summary>
    /// The script folder's files and the boot configuration as read, or the reason the
    /// configuration could not be read. <see cref="Show"/> says what to do about it.
    /// </summary>
    private sealed record BootRead(
        List<string> Scripts,
        AshitaBootConfig? Config,
        Exception? Failure);

    private static BootRead ReadBoot(string dir, string path)
    {
        // Outside the try, since Scripts turns its own read failures into an empty list.
        var scripts = Scripts(dir).ToList();
        try
        {
            return new(scripts, AshitaBootConfig.Load(path), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The scripts are still worth showing when only the configuration can't be read.
            return new(scripts, null, ex);
        }
    }

    /// <summary>Shows what the page read. The scripts first, then the card.</summary>
    private void Show(BootRead r, bool example)
    {
        _loadingCard = true;
        try
        {
            // "None" always comes first in the list, ahead of the sorted file names.
            AshitaScripts.Add(NoScript);
            foreach (var s in r.Scripts)
            {
                AshitaScripts.Add(s);
            }

            // On a failed read the card keeps the blanks and stays disabled, so nothing can be
            // saved over a file that wasn't read.
            if (r.Config is not { } c)
            {
                Log.Warning(r.Failure, "Could not read the boot configuration");
                AshitaCardNote = "Provenance couldn't read this boot configuration.";
                return;
            }

            AshitaName = c.Name ?? "";

            // A script the folder doesn't hold is still added to the list, so the
            // configuration's choice shows rather than reading as None.
            var script = string.IsNullOrWhiteSpace(c.Script) ? NoScript : c.Script;
            if (!AshitaScripts.Contains(script))
            {
                AshitaScripts.Add(script);
            }

            AshitaScript = script;
            AshitaScriptArgs = c.ScriptArgs ?? "";

            // One of Ashita's own example files is left exactly as it is, so the card
            // stays disabled with a note pointing at how to get an editable copy.
            AshitaCardEnabled = !example;
            if (example)
            {
                AshitaCardNote = "This is one of Ashita's example files, which Provenance doesn't change. Duplicate it to make one of your own.";
            }
        }
        finally
        {
            _loadingCard = false;
        }

        _hook.NotifyProfilesChanged();
    }

    /// <summary>
    /// The scripts Ashita could be pointed at: the names of the <c>.txt</c> files in its
    /// <c>scripts</c> folder, sorted.
    /// </summary>
    private static IEnumerable<string> Scripts(string dir)
    {
        try
        {
            var folder = Path.Combine(dir, "scripts");
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.txt")
                    .Select(Path.GetFileName)
                    .OfType<string>()
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : [];
        }
        // A folder that can't be read is the same as one with no scripts in it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Rewrites the boot configuration with the change, keeping the rest as it was.
    /// A failure is reported on the profile's status and the card is read again.
    /// </summary>
    private void SaveAshita(Action<AshitaBootConfig> change, Action? saved = null)
    {
        // A disabled card (an example file, an unread or missing configuration) never writes.
        if (!AshitaCardEnabled || AshitaFile is not { } path)
        {
            return;
        }

        // Replaces Pending, so waiting on it covers only this save, not an earlier read.
        Pending = _work.Run(() =>
        {
            try
            {
                // Read again at save time so only the one changed value differs from what is on
                // disk.
                var c = AshitaBootConfig.Load(path);
                change(c);
                // An unchanged value leaves the file untouched.
                if (c.Ini.Changed)
                {
                    c.Save(path);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }, ex =>
        {
            if (ex is null)
            {
                _hook.ProfileStatus.Clear();
                saved?.Invoke();
                return;
            }
            Log.Warning(ex, "Could not save the boot configuration");
            _hook.ProfileStatus.Fail(ErrorText.Of(ex, "Provenance couldn't save that to the boot configuration."));
            // Reading the card again puts back what the file really holds and starts a new pass,
            // so older reads are dropped.
            Load();
        });
    }

    partial void OnAshitaNameChanged(string value)
    {
        if (_loadingCard)
        {
            return;
        }

        // Trimmed before it goes in, so a padded title isn't saved as a change.
        SaveAshita(c => c.Name = value.Trim(), () =>
        {
            // The hook lists and the page's tiles show this name.
            _hook.RefreshThirdPartyHookLists(null, null);
            Renamed?.Invoke();
        });
    }

    partial void OnAshitaScriptChanged(string? value)
    {
        // A cleared selection saves nothing.
        if (_loadingCard || value is null)
        {
            return;
        }

        // "None" is stored as an empty script.
        SaveAshita(c => c.Script = value == NoScript ? "" : value);
    }

    partial void OnAshitaScriptArgsChanged(string value)
    {
        if (_loadingCard)
        {
            return;
        }
        SaveAshita(c => c.ScriptArgs = value.Trim());
    }
}
