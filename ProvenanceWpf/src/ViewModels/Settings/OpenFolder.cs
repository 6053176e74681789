using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Game.ThirdParty;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>The "open folder" button, shared by the addons card and the community fixes
/// card, which open the same place. Ties to a root that may or may not be configured or
/// may have no game behind it, so it couldn't be a one-line binding - but the state it
/// gates on IS exposed, because a button disabled by a naming convention answers no
/// question about itself.</summary>
public sealed partial class OpenFolder : ObservableObject
{
    private readonly Func<string?> _folder;

    internal OpenFolder(Func<string?> folder) => _folder = folder;

    /// <summary>Where the button goes - the usable root behind the address, null when there
    /// isn't one, which disables the button. Kept as a function, not bound through a
    /// converter, which keeps the condition a named and testable thing instead of an
    /// expression buried in a XAML attribute.</summary>
    private string? There()
    {
        var path = _folder();

        // A missing, empty or relative path yields null before Usable is called; the Exists check
        // applies to the returned root, not to the configured path.
        return path is { Length: > 0 } && Path.IsPathFullyQualified(path)
               && ThirdPartyHooks.Usable(path) is { } root && Directory.Exists(root)
            ? root
            : null;
    }

    /// <summary>
    /// Recomputed on every read and raises no change by itself; bindings only see a new folder
    /// after Refresh.
    /// </summary>
    public bool Exists => There() is not null;

    /// <summary>Re-read the state, for when the folder may have changed.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Exists));
        OpenCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(Exists))]
    private void Open()
    {
        // Checked again because the folder may have gone since CanExecute was last evaluated.
        var there = There();

        if (there is null)
        {
            return;
        }

        try
        {
            Explorer.ShowFolder(there);
        }
        catch (Exception e)
        {
            // Logged and swallowed, so a failed shell call never escapes the command.
            Log.Warning(e, "Could not open {Folder}", there);
        }
    }
}
