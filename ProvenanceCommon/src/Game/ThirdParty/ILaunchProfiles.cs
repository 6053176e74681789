namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// The profiles a third-party platform launches with (Windower's profiles, Ashita's boot
/// configurations), as the settings page adds, copies, renames and deletes them.
/// </summary>
public interface ILaunchProfiles
{
    /// <summary>Why <paramref name="name"/> can't be used, or null; <paramref name="renaming"/> is the profile being renamed.</summary>
    string? NameProblem(string name, string? renaming = null);

    /// <summary>A free name for a new profile.</summary>
    string NewName();

    /// <summary>A free name for a copy of <paramref name="name"/>, shown as <paramref name="display"/>.</summary>
    string CopyName(string name, string display);

    /// <summary>The name a typed one is saved under.</summary>
    string Canonical(string typed);

    /// <summary>Adds a profile and returns its name.</summary>
    string Add(string name);

    /// <summary>Copies <paramref name="source"/> to <paramref name="name"/> and returns the copy's name.</summary>
    string Duplicate(string source, string name);

    /// <summary>Renames a profile and returns its new name.</summary>
    string Rename(string name, string newName);

    void Delete(string name);
}
