/*
 * Commands behind the add, copy, rename and delete profile buttons. Each one first checks its Can*
 * flag. It then asks CurrentProfiles for an ILaunchProfiles wrapper matching the active hook:
 * Windower profiles or Ashita boot configurations. A name or confirmation comes from the dialogs,
 * and the edit goes to ChangeProfiles, which rebuilds the lists, saves and reloads. A null from
 * CurrentProfiles or the dialog ends the command with nothing changed.
 */
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

// The profile buttons: add, copy, rename and delete act on the hook folder's files straight away.
public partial class HookSettings
{
    /// <summary>
    /// KeepAfterDelete is what a delete hands back to ChangeProfiles. For Ashita it is null, so the
    /// list refresh falls back to the current or saved choice.
    /// </summary>
    private sealed record ProfileSet(ILaunchProfiles Profiles, string Label, HookProfileItem Selected, string KeepAfterDelete);

    // What the profile buttons act on: the kind the hook's folder holds, and which one is selected.
    private ProfileSet CurrentProfiles(bool needsSelected, bool readWindower = true)
    {
        if (IsWindower && WindowerDir is { } dir && (!needsSelected || WindowerProfile is not null))
        {
            // With readWindower false, settings.xml is not loaded and the wrapper gets null;
            // DeleteProfile uses this.
            var current = readWindower ? ReadWindower(dir) : null;
            // ReadWindower has already reported the failure, so returning null just makes the
            // command stop.
            if (readWindower && current is null) return null;
            return new(new WindowerProfiles(_settings, dir, current), "a Windower profile", WindowerProfile, "");
        }
        if (IsAshita && AshitaDir is { } aDir && (!needsSelected || AshitaBootConfig is not null))
            return new(new AshitaProfiles(_settings, aDir, PlayOnlineLanguage), "a boot configuration", AshitaBootConfig, null);
        // Null when no hook is in use, its folder isn't usable, or a selection is required but
        // missing.
        return null;
    }

    [RelayCommand]
    private void AddProfile()
    {
        if (!CanManageProfiles || CurrentProfiles(false) is not { } profiles)
            return;
        // The prompt starts from NewName's suggestion and validates each entry with NameProblem.
        var name = AskName("Add " + profiles.Label, "What should the new " + ProfileNoun + " be called?", profiles.Profiles.NewName(),
            n => profiles.Profiles.NameProblem(n));
        if (name is not null)
            ChangeProfiles(() => profiles.Profiles.Add(name), "Provenance couldn't add the " + ProfileNoun + ".");
    }

    [RelayCommand]
    private void DuplicateProfile()
    {
        if (!CanCopyProfile || CurrentProfiles(true) is not { } profiles || profiles.Selected is not { } selected)
            return;
        var name = AskName("Duplicate " + profiles.Label, "What should the copy of " + selected.Display + " be called?",
            profiles.Profiles.CopyName(selected.Name, selected.Display), n => profiles.Profiles.NameProblem(n));
        if (name is not null)
            ChangeProfiles(() => profiles.Profiles.Duplicate(selected.Name, name), "Provenance couldn't copy the " + ProfileNoun + ".");
    }

    [RelayCommand]
    private void RenameProfile()
    {
        if (!CanChangeProfile || CurrentProfiles(true) is not { } profiles || profiles.Selected is not { } selected)
            return;
        // Ashita's display label can differ from its file name, so the prompt then says it is the
        // file being renamed.
        var asking = IsAshita && selected.Display != selected.Name
            ? "What should the file for " + selected.Display + " be called?"
            : "What should " + selected.Display + " be called?";
        var name = AskName("Rename " + profiles.Label, asking, selected.Name, n => profiles.Profiles.NameProblem(n, selected.Name));
        // Retyping the same name, judged by its canonical form, changes nothing. The old name goes
        // to ProfileEdited as renamedFrom.
        if (name is not null && profiles.Profiles.Canonical(name) != selected.Name)
            ChangeProfiles(() => profiles.Profiles.Rename(selected.Name, name), "Provenance couldn't rename the " + ProfileNoun + ".", selected.Name);
    }

    [RelayCommand]
    private void DeleteProfile()
    {
        if (!CanChangeProfile || CurrentProfiles(true, readWindower: false) is not { } profiles || profiles.Selected is not { } selected)
            return;
        var text = IsAshita
            ? $"Delete the boot configuration {selected.Display}? {(selected.Display == selected.Name ? "The file is" : "Its file, " + selected.Name + ", is")} removed from Ashita's config\\boot folder, and this can't be undone."
            : $"Delete the Windower profile {selected.Display}? Its settings are removed from Windower's settings.xml, and this can't be undone.";
        if (!_dialogs.Confirm("Delete " + ProfileNoun, text, "DELETE", ConfirmStyle.Destructive))
            return;
        // Returning KeepAfterDelete keeps the refresh from trying to reselect the deleted name.
        ChangeProfiles(() => { profiles.Profiles.Delete(selected.Name); return profiles.KeepAfterDelete; }, "Provenance couldn't delete the " + ProfileNoun + ".");
    }
}
