using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.Windower;
using Provenance.Common.Settings;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// Changing which third-party files a launch turns on, from the log's Add-ons page:
/// the decisions and the moving parts, here in Common, with no window in them. A
/// window decides when to call and owns what that message means on its screen.
/// </summary>
public static class AddonSwitches
{
    private const string SettingsNotSaved =
        "Provenance couldn't save your settings, so your changes will only last until "
        + "Provenance closes.";

    /// <summary>
    /// Switches use-global on and off for <paramref name="key"/>'s own list, and saves.
    /// Turning it on makes the game use the shared list from now on. Turning it off makes
    /// the game use its own list again, starting one from what's listed for it now when
    /// it has none.
    /// </summary>
    public static void SetUseGlobal(ISettingsService settings, string dir, string key, bool value)
    {
        // ??= stores the new dictionary in Current, so a list added below is kept and saved.
        var lists = settings.Current.WindowerAddonLists ??= [];
        lists.TryGetValue(key, out var own);

        if (value)
        {
            // Nothing of its own to switch away from.
            if (own is null)
            {
                // Returns without saving, since nothing changed.
                return;
            }

            own.UseGlobal = true;
        }
        else
        {
            // Read settings.xml before seeding a list from it: an unreadable file throws here, and
            // no own list is started from it.
            var file = Readable(dir);
            if (own is null)
            {
                lists[key] = own = WindowerAddonList.Global(file, settings.Current.WindowerSharedExtras);
            }
            own.UseGlobal = false;
        }

        // Saved on both paths, so use-global is never left changed only in memory.
        SaveSettings(settings);
    }

    /// <summary>
    /// Switches one add-on or plugin on or off in the applicable list: the profile's own
    /// when it lists its own, otherwise Windower's settings file and the shared list.
    /// </summary>
    public static void SwitchWindower(ISettingsService settings, string dir, string profile,
        AddonKind kind, string name, bool on, string? offered)
    {
        var lists = settings.Current.WindowerAddonLists ??= [];
        // A null entry or one set to use-global falls to the shared path.
        if (lists.TryGetValue(profile, out var own) && own is { UseGlobal: false })
        {
            // Only the profile's own list changes; settings.xml stays untouched.
            Toggle(kind == AddonKind.Addon ? own.Addons : own.Plugins, name, on);
            SaveSettings(settings);
        }
        else
        {
            // Read even when only the shared list will change, so an unreadable settings.xml stops
            // the switch before either place is changed.
            var file = Readable(dir);
            var shared = settings.Current.WindowerSharedExtras ??= new();
            var list = kind == AddonKind.Addon ? shared.Addons ?? (shared.Addons = []) : shared.Plugins ?? (shared.Plugins = []);

            // An offered name is turned on in settings.xml; otherwise it goes in the
            // shared list. Turning off removes the name from whichever of the two has it.
            if (on ? offered is not null : Has(kind == AddonKind.Addon ? file.Addons : file.Plugins, name))
            {
                WindowerSettingsFile.Update(dir, f => Toggle(kind == AddonKind.Addon ? f.Addons : f.Plugins, offered ?? name, on));
            }
            // Turning off can run both branches: a name in settings.xml and in the shared list is
            // removed from each. Settings are saved only when the shared list changed.
            if (on ? offered is null : Has(list, name))
            {
                Toggle(list, name, on);
                SaveSettings(settings);
            }
        }
    }

    /// <summary>
    /// Switches one add-on or plugin on or off in the <paramref name="bootName"/> boot
    /// configuration. Gives the boot its own copy of its script when the change would
    /// otherwise reach another boot too. Returns a note to show when a boot gets its own
    /// script here, else null.
    /// </summary>
    public static string? SwitchAshita(string dir, string bootName, AddonKind kind, string key,
        string shownName, bool on)
    {
        // Returns false when the name can't be written as a line of the script.
        bool Change(AshitaScript s) => kind == AddonKind.Plugin ? s.SetPlugin(key, on) : s.SetAddon(key, on);

        var boot = BootPath(dir, bootName);
        var config = AshitaBootConfig.Load(boot);
        // POL plugins live in the boot configuration itself, not in a script, so a change to one
        // never needs a copy.
        if (kind == AddonKind.PolPlugin)
        {
            config.SetPolPlugin(key, on);
            config.Save(boot);
            return null;
        }

        var scriptName = config.Script;
        var script = OpenScript(dir, scriptName);
        // Tried first on the script, or on a blank one when none opened, so a name that can't be
        // written throws before any file is written.
        if (!Change(script ?? AshitaScript.FromBytes([], null)))
        {
            throw Shown.Mark(new InvalidOperationException(string.IsNullOrWhiteSpace(scriptName)
                ? $"Provenance couldn't change {shownName} for this boot configuration."
                : $"Provenance couldn't change {shownName} in the script {AshitaScript.FileName(scriptName)}."));
        }

        // A script that didn't open always goes to the copy, as does one another boot also reads.
        if (script is not null && !AshitaScript.NeedsCopy(dir, scriptName, bootName,
                Scripts(dir, scriptName)))
        {
            script.Save();
            return null;
        }

        // Write the copy before the boot's configuration is pointed at it: a copy that
        // doesn't write isn't there to point at, and the boot would have lost its plugin.
        var name = AshitaScript.CopyFor(dir, scriptName, bootName);
        // Worked out before the try so the catch can remove it.
        var copyPath = AshitaScript.PathFor(dir, name);
        try
        {
            var copy = AshitaScript.Open(dir, name);
            // The result is left unchecked: the same change already succeeded at the check above.
            Change(copy);
            copy.Save();
            config.Script = name;
            config.Save(boot);
        }
        catch
        {
            // A copy the boot configuration doesn't point at is read by nothing: remove
            // it and its backup.
            if (!PointsAt(boot, name))
            {
                foreach (var leftover in new[] { copyPath, copyPath + ".bak" })
                {
                    try { File.Delete(leftover); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }

            // The original error still goes up after the cleanup.
            throw;
        }

        Serilog.Log.Information("Gave the Ashita boot configuration {Boot} its own script {Script}",
            bootName, name);
        return string.IsNullOrWhiteSpace(scriptName)
            ? $"This boot configuration now has its own script, {name}."
            : $"This boot configuration now has its own script, {name} (a copy of {AshitaScript.FileName(scriptName)}), so {AshitaScript.FileName(scriptName)} stays as it is.";
    }

    /// <summary>The path of an Ashita boot configuration by its own file name.</summary>
    public static string BootPath(string dir, string bootName)
        => Path.Combine(AshitaBootFiles.Folder(dir), bootName);

    /// <summary>
    /// Opens an Ashita boot configuration's script by its own name, or a blank one in
    /// its folder for a boot configuration with no script.
    /// </summary>
    public static AshitaScript? OpenScript(string dir, string? name) => string.IsNullOrWhiteSpace(name)
        ? AshitaScript.FromBytes([], Path.Combine(dir, "scripts"))
        : AshitaScript.Open(dir, name);

    /// <summary>Whether a name can be a line exactly as this platform writes one.</summary>
    public static bool Loadable(AddonKind kind, string name) => kind == AddonKind.PolPlugin
        ? Loadable(name)
        : AshitaScript.FromBytes([], null).SetPlugin(name, true);

    // A POL plugin name is loadable when a boot configuration accepts it.
    private static bool Loadable(string name)
    {
        try
        {
            // A blank configuration held only in memory; nothing is written.
            new AshitaBootConfig(AshitaIniFile.FromText("")).SetPolPlugin(name, true);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// What's shown when <paramref name="file"/>'s settings.xml couldn't be read: why,
    /// and the way out.
    /// </summary>
    public static string Unreadable(WindowerSettingsFile file)
    {
        Serilog.Log.Warning("Windower's settings.xml couldn't be read: {Why}", file.LoadError);
        return file.Unreadable("choose Start a new settings file under Windower/Ashita to set it aside and start again. Until then its list can't be changed here.");
    }

    /// <summary>
    /// Saves, and throws an error meant to be shown when the settings couldn't be saved.
    /// </summary>
    private static void SaveSettings(ISettingsService settings)
    {
        // Current stays changed in memory when the save fails, which is why the message says the
        // change lasts only until closing.
        if (!settings.Save(settings.Current))
        {
            throw Shown.Mark(new IOException(SettingsNotSaved));
        }
    }

    /// <summary>
    /// Loads Windower's settings.xml, or throws an error meant to be shown saying why it
    /// couldn't be read.
    /// </summary>
    private static WindowerSettingsFile Readable(string dir)
    {
        var file = WindowerSettingsFile.Load(dir);
        return file.LoadError is null ? file : throw Shown.Mark(new InvalidOperationException(Unreadable(file)));
    }

    private static bool Has(List<string> names, string name)
        => names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Case-insensitive. Switching on keeps the spelling given and adds nothing when any casing is
    /// already there. Switching off removes every casing.
    /// </summary>
    private static void Toggle(List<string> names, string name, bool on)
    {
        if (!on)
        {
            names.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
        else if (!names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            names.Add(name);
        }
    }

    private static bool PointsAt(string bootPath, string script)
    {
        try
        {
            // Reloaded from disk, so what counts is what the save actually left behind, not the
            // in-memory config.
            return string.Equals(AshitaBootConfig.Load(bootPath).Script, script, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Can't tell, and deleting a copy something may still be pointed at would
            // point it at nothing: leave it.
            return true;
        }
    }

    // Every boot configuration with its script; one that can't be read counts as using
    // the fallback.
    private static List<(string Name, string? Script)> Scripts(string dir, string? fallback)
        => AshitaBootFiles.List(dir).Select(n => { try { return (n, AshitaBootConfig.Load(BootPath(dir, n)).Script!); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (n, fallback); } }).ToList();
}
