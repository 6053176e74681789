using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;

namespace Provenance.Common.Game.Windower;

/// <summary>The launcher's add-on profiles, viewed through Windower's own file</summary>
public sealed class WindowerProfiles : ILaunchProfiles
{
    private readonly ISettingsService settings;
    private readonly string dir;
    private readonly WindowerSettingsFile? snapshot;

    /// <summary>
    /// dir goes to Load and Update. With no snapshot, each read loads the file afresh.
    /// </summary>
    public WindowerProfiles(ISettingsService settings, string dir, WindowerSettingsFile? snapshot = null)
    {
        this.settings = settings;
        this.dir = dir;
        this.snapshot = snapshot;
    }

    /// <summary>Read at each use rather than once, so a profile Windower wrote since is there as soon as the user
    ///          looks. A caller that edits several in turn sets a snapshot, to read the file once and change
    ///          nothing underneath itself</summary>
    private WindowerSettingsFile Current => snapshot ?? WindowerSettingsFile.Load(dir);

    public IReadOnlyList<string> List() => [.. Current.Profiles.Select(p => p.Name)];

    public string? NameProblem(string name, string? renaming = null)
    {
        var f = Current;
        // renaming is matched by exact name; if no profile has it, the name is checked as a new
        // one.
        return f.NameProblem(name, renaming == null ? null : f.Profiles.FirstOrDefault(p => p.Name == renaming));
    }

    public string NewName() => Current.NewProfileName();

    public string CopyName(string name, string display)
    {
        var copy = display + " copy";
        // Falls back to a fresh name when the copy name is taken or rejected.
        return NameProblem(copy) == null ? copy : NewName();
    }

    /// <inheritdoc/>
    public string Canonical(string typed) => typed;

    public string Add(string name) => Edit((f, l) => f.Add(name, l).Name);

    public string Duplicate(string source, string name) => Edit((f, l) => f.Duplicate(source, name, l).Name);

    public string Rename(string name, string newName)
    {
        var renamed = "";
        // renamed is set inside change, and Repoint reads it only after Update returns.
        return Edit((f, l) => renamed = f.Rename(name, newName, l).Name, then: () => Repoint(name, renamed));
    }

    public void Delete(string name) => Edit((f, l) =>
    {
        f.Delete(name, l);
        return "";
    }, then: () => Repoint(name, null));

    /// <param name="then">Run between Windower's file and the launcher's, so the settings handlers a change raises
    ///                  read the repointed profile rather than a name Windower no longer has</param>
    private string Edit(Func<WindowerSettingsFile, IDictionary<string, WindowerAddonList>, string> change, Action? then = null)
    {
        // If Update throws, neither the repoint nor the launcher save happens.
        var result = "";

        WindowerSettingsFile.Update(
            dir,
            settings.Current.WindowerAddonLists ??= [],
            (f, l) => result = change(f, l));

        then?.Invoke();
        settings.Save(settings.Current);
        return result;

    }

    private void Repoint(string old, string? replacement) =>
        LaunchProfiles.Repoint(settings, ThirdPartyHook.Windower, old, replacement, s =>
        {
            // Only a setting still naming the old profile moves; on delete it is cleared to "".
            if (LaunchProfiles.Same(s.WindowerProfile, old))
                s.WindowerProfile = replacement ?? "";
        });
}
