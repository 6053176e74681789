using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Settings;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

public partial class HookSettings
{
    partial void OnHookChanged(ThirdPartyHook oldValue, ThirdPartyHook newValue)
    {
        // While logged in, the hook already loaded stays loaded, so a switch needs a restart:
        // declined, the platform goes back to what it was.
        var restart = !_loading && _context.LoggedIn();
        if (restart && !_dialogs.Confirm("Restart Provenance?", RestartText(oldValue, newValue), "RESTART"))
        {
            // The reset is deferred to after this change has finished. Assigning Hook from inside
            // its own change handler would not stick.
            Later(() => PutPlatformBack(oldValue));
            return;
        }
        // During a load this save returns at once. PlatformSwitched is told whether the player
        // made the switch.
        SaveThirdPartyHook();
        PlatformSwitched?.Invoke(!_loading);
        if (_loading)
            return;
        // Only switching to a hook stops the prestart. Switching to None leaves it alone.
        if (newValue != ThirdPartyHook.None)
            _stopPrestart?.Invoke();
        ReloadCards();
        if (restart)
        {
            // This must be set before closing, because the window reads it only once it has
            // closed.
            RestartWanted = true;
            Later(() => CloseRequested?.Invoke());
        }
    }

    // A new folder means new lists, saved straight away.
    partial void OnAshitaPathChanged(string value)
    {
        OpenAshitaFolder.Refresh();
        // The folder button is refreshed even while loading. The lists and the save are left to
        // Load.
        if (_loading)
            return;
        RefreshThirdPartyHookLists();
        SaveThirdPartyHook();
        AshitaReload?.Invoke();
    }

    partial void OnWindowerPathChanged(string value)
    {
        OpenWindowerFolder.Refresh();
        if (_loading)
            return;
        RefreshThirdPartyHookLists();
        SaveThirdPartyHook();
        WindowerReload?.Invoke();
    }

    // Neither of the two decides anything about the other: what that one picked stays as it is.
    partial void OnAshitaBootConfigChanged(HookProfileItem oldValue, HookProfileItem newValue)
    {
        if (_loading)
            return;
        // If _gameFollows refuses, the pick is undone and nothing is saved.
        if (!_gameFollows())
        {
            Later(() => UndoPick(() => AshitaBootConfig = oldValue)); // deferred: the combo box hasn't finished this change yet
            return;
        }
        SaveThirdPartyHook();
        AshitaReload?.Invoke();
    }

    partial void OnWindowerProfileChanged(HookProfileItem oldValue, HookProfileItem newValue)
    {
        if (_loading)
            return;
        // Same rule as the Ashita pick: a refused change is undone, not saved.
        if (!_gameFollows())
        {
            Later(() => UndoPick(() => WindowerProfile = oldValue)); // deferred: the combo box hasn't finished this change yet
            return;
        }
        SaveThirdPartyHook();
        WindowerReload?.Invoke();
    }
}
