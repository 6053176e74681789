using System.Text;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.IO;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Game.Ashita;

/// <summary>The boot configurations in Ashita's <c>config\boot</c> folder: listing them, naming, creating, copying, renaming and deleting
/// them, and writing the copy Provenance starts the game through.</summary>
public static class AshitaBootFiles
{
    /// <summary>Provenance's own copies of Ashita's configurations all start this way, so a player's configuration never takes the
    /// name of one of ours.</summary>
    private const string CopyPrefix = "provenance";

    /// <summary>The command line every configuration Provenance starts the game with gets.</summary>
    private const string PlainCommand = "/game eAZcFcB";

    /// <summary>E.g. <c>C:\Program Files (x86)\Ashita 4\config\boot</c>, where <see cref="Create"/> gives Ashita its boot configurations.</summary>
    public static string Folder(string ashitaDir) => Path.Combine(ashitaDir, "config", "boot");

    /// <summary>What the launch copy of a configuration is called, in the same folder as the configuration it copies.</summary>
    public static string LaunchCopyName(string? source) =>
        !string.IsNullOrWhiteSpace(source) ? $"{CopyPrefix}.{Path.GetFileNameWithoutExtension(source)}.ini" : $"{CopyPrefix}.ini";

    /// <summary>Whether a file name is one of Provenance's own launch copies.</summary>
    public static bool IsLaunchCopy(string fileName) =>
        fileName.Equals($"{CopyPrefix}.ini", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith($"{CopyPrefix}.", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a file name is one of the examples Ashita ships.</summary>
    public static bool IsShippedExample(string fileName) => Examples.Contains(fileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>The first of Ashita's retail examples that's installed, if any.</summary>
    public static string? ExampleFor(string ashitaDir) =>
        Examples.Take(2).FirstOrDefault(example => File.Exists(Path.Combine(Folder(ashitaDir), example)));

    /// <summary>The boot configurations' file names, sorted, without Provenance's own copies.</summary>
    public static IReadOnlyList<string> List(string? ashitaDir)
    {
        // No folder yet gives an empty list rather than an error.
        if (ashitaDir is null) return Array.Empty<string>();
        string folder = Folder(ashitaDir);
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // A "*.ini" pattern can also match longer extensions such as ".inix", so the extension is
        // checked again exactly; launch copies are left out.
        return Directory.GetFiles(folder, "*.ini").Select(Path.GetFileName).OfType<string>()
            .Where(n => Path.GetExtension(n).Equals(".ini", StringComparison.OrdinalIgnoreCase) && !IsLaunchCopy(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Each boot configuration's file name with the name to show for it: its launcher name, or the file name without one, and the
    /// file name after it where two configurations share a launcher name.</summary>
    public static IReadOnlyList<(string, string)> Names(string ashitaDir)
    {
        // Each file pairs with its launcher name, or its own file name when it has none.
        List<(string, string)> named = List(ashitaDir).Select(f => (f, LauncherName(ashitaDir, f) ?? f)).ToList();
        // Only shared launcher names get the file name added: if a.ini and b.ini are both named
        // "Main", they show as "Main (a.ini)" and "Main (b.ini)". A file shown by its own name
        // never gets a suffix.
        return named.Select(n => (n.Item1,
                n.Item2 != n.Item1 && named.Count(o => o.Item2.Equals(n.Item2, StringComparison.OrdinalIgnoreCase)) > 1
                    ? $"{n.Item2} ({n.Item1})"
                    : n.Item2))
            .ToList();
    }

    /// <summary>The name to show for one boot configuration, its file name when it has none.</summary>
    public static string ShownName(string ashitaDir, string fileName) =>
        Names(ashitaDir).FirstOrDefault(n => n.Item1.Equals(fileName, StringComparison.OrdinalIgnoreCase)).Item2 ?? fileName;

    /// <summary>The configuration's own launcher name, or null when it has none or can't be read.</summary>
    private static string? LauncherName(string ashitaDir, string fileName)
    {
        try
        {
            string? name = AshitaIniFile.Load(Path.Combine(Folder(ashitaDir), fileName)).Get("ashita.launcher", "name")?.Trim();
            // A blank launcher name counts as none, so the file name is shown instead.
            return name is { Length: > 0 } ? name : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable configuration is still listed, under its file name.
            return null;
        }
    }

    /// <summary>Whether a name is a plain .ini file name.</summary>
    public static bool IsBootFileName(string boot) =>
        FileNames.IsPlainFileName(boot) && boot.EndsWith(".ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds Windows device names, so a name like "con.ini" is refused.
    /// </summary>
    private static bool IsIniFileName(string name) => IsBootFileName(name) && !FileNames.IsDeviceName(name);

    /// <summary>What's wrong with a name for a new boot configuration, or null when it's fine.</summary>
    public static string? NameProblem(string fileName, string? ashitaDir = null)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return "Give the boot configuration a name.";
        // Any folder part, "..", or a forward slash is refused, so the file can only land directly
        // in the boot folder.
        if (fileName != Path.GetFileName(fileName) || fileName.Contains("..") || fileName.Contains('/'))
            return "A boot configuration's name can't have a folder in it.";
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName.Contains(';'))
            return "That name has characters Windows or Ashita don't allow in a file name.";
        if (fileName.StartsWith('.')) return "A boot configuration's name can't start with a dot.";
        if (!Path.GetExtension(fileName).Equals(".ini", StringComparison.OrdinalIgnoreCase))
            return "A boot configuration's name has to end in .ini.";
        if (!IsIniFileName(fileName)) return "Windows doesn't allow that name.";
        string stem = Path.GetFileNameWithoutExtension(fileName).Trim();
        // A stem wrapped in single quotes, such as "'main'.ini", is refused.
        if (stem.Length >= 2 && stem[0] == '\'' && stem[^1] == '\'')
            return "A boot configuration's name can't start and end with a quote.";
        if (!AshitaIniFile.FitsCodePage(fileName))
            return "That name has characters Ashita can't read with this PC's language for non-Unicode programs.";
        // Launch copies are skipped by List and overwritten at each start, so the prefix is kept
        // for them.
        if (IsLaunchCopy(fileName)) return "Provenance uses that name for its own copies, choose another one.";
        if (IsShippedExample(fileName)) return "That's one of Ashita's example files, choose another name.";
        if (Path.GetFileNameWithoutExtension(fileName).Length > 203) return "That name is too long.";
        // The launch copy's full path, not this file's, is measured in ANSI bytes, since
        // "main.ini" here becomes "provenance.main.ini" in the same folder; anything over 259 is
        // refused.
        if (ashitaDir is not null && AshitaIniFile.AnsiLength(Path.GetFullPath(Path.Combine(Folder(ashitaDir), LaunchCopyName(fileName)))) > 259)
            return "That name is too long for Ashita in this folder.";
        return null;
    }

    /// <summary>The boot folder, created when missing, refused when it or the config folder is a link.</summary>
    private static string BootFolder(string ashitaDir)
    {
        ThirdPartyHooks.RequireDrive(ashitaDir);
        string config = Path.GetFullPath(Path.Combine(ashitaDir, "config"));
        string folder = Path.Combine(config, "boot");
        // Checked before creating, so the folder isn't made through a link.
        LinkCheck.Refuse(config, folder);
        Directory.CreateDirectory(folder);
        // Checked again after creating, since either folder can become a link between the first
        // check and the creation.
        LinkCheck.Refuse(config, folder);
        return folder;
    }

    /// <summary>The path for a new file, after checking its name is allowed and free.</summary>
    private static string NewFile(string ashitaDir, string name)
    {
        string? problem = NameProblem(name, ashitaDir);
        if (problem is not null) throw Shown.Mark(new ArgumentException(problem));
        string path = Path.Combine(BootFolder(ashitaDir), name);
        if (File.Exists(path)) throw Shown.Mark(new IOException($"There's already a boot configuration called {name}."));
        // The .bak beside the file is checked too, because Rename and Delete move and delete it
        // along with the file.
        LinkCheck.Refuse(path, $"{path}.bak");
        return path;
    }

    /// <summary>One of Ashita's boot configurations that exists. <paramref name="change"/> also refuses Ashita's examples and links.</summary>
    private static string Existing(string ashitaDir, string name, bool change)
    {
        ThirdPartyHooks.RequireDrive(ashitaDir);
        if (string.IsNullOrWhiteSpace(name) || !IsIniFileName(name) || IsLaunchCopy(name))
            throw Shown.Mark(new ArgumentException($"{name} isn't a boot configuration Provenance can change."));
        if (change && IsShippedExample(name))
            throw Shown.Mark(new ArgumentException($"{name} is one of Ashita's example files. Duplicate it and change the copy instead."));
        string config = Path.GetFullPath(Path.Combine(ashitaDir, "config"));
        string path = Path.Combine(config, "boot", name);
        if (!File.Exists(path)) throw Shown.Mark(new FileNotFoundException($"{name} isn't in Ashita's config\\boot folder any more.", path));
        // Only changes check for links, on both folders, the file and its backup; reading a copy
        // source doesn't.
        if (change) LinkCheck.Refuse(config, Path.Combine(config, "boot"), path, $"{path}.bak");
        return path;
    }

    /// <summary>Holds the config and boot folders while a change works on them.</summary>
    private static FolderPins Hold(string ashitaDir)
    {
        string config = Path.GetFullPath(Path.Combine(ashitaDir, "config"));
        return FolderPins.HoldFollowingLinksAboveOrThrow(config, Path.Combine(config, "boot"));
    }

    /// <summary>A fresh boot configuration: a copy of Ashita's own example when there is one, or <see cref="Template"/> without it.</summary>
    public static string Create(string ashitaDir, string name, bool fromExample, int playOnline = 2)
    {
        string path = NewFile(ashitaDir, name);
        // The launcher name is the trimmed stem: "Main Box.ini" is shown as "Main Box".
        string display = Path.GetFileNameWithoutExtension(name).Trim();
        AshitaIniFile ini;
        if (fromExample && ExampleFor(ashitaDir) is { } example)
        {
            ini = AshitaIniFile.Load(Path.Combine(Folder(ashitaDir), example));
            ini.Set("ashita.launcher", "name", display);
            // Every registry entry the example sets goes back to -1
            foreach (string key in ini.Entries("ffxi.registry").Select(entry => entry.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                ini.Set("ffxi.registry", key, "-1");
        }
        else
        {
            ini = AshitaIniFile.FromText(Template(display, playOnline));
        }
        // Set after both branches, so every new configuration has it whether it came from the
        // example or the template.
        ini.Set("ffxi.registry", "0021", "1");

        ini.Save(path);
        return path;
    }

    /// <summary>A copy of a boot configuration under a new name.</summary>
    public static string Duplicate(string ashitaDir, string source, string name)
    {
        string original = Existing(ashitaDir, source, change: false);
        string path = NewFile(ashitaDir, name);
        using (FolderPins pins = Hold(ashitaDir))
            File.Copy(pins.Real(original), pins.Real(path));
        FollowName(path, source);
        return path;
    }

    /// <summary>Renames a boot configuration with its backup, and drops its launch copy.</summary>
    public static string Rename(string ashitaDir, string name, string newName)
    {
        string path = Existing(ashitaDir, name, change: true);
        string target;
        // A case-only rename would fail NewFile's exists check on a case-insensitive file system,
        // so only the name rules are applied here.
        if (name.Equals(newName, StringComparison.OrdinalIgnoreCase))
        {
            string? recase = NameProblem(newName, ashitaDir);
            if (recase is not null) throw Shown.Mark(new ArgumentException(recase));
            target = Path.Combine(Path.GetDirectoryName(path)!, newName);
        }
        else
        {
            target = NewFile(ashitaDir, newName);
        }

        using (FolderPins pins = Hold(ashitaDir))
        {
            string from = pins.Real(path), to = pins.Real(target);
            File.Move(from, to);
            // A backup left behind under the new name is overwritten by this file's own backup.
            if (File.Exists(from + ".bak")) File.Move(from + ".bak", to + ".bak", overwrite: true);
            // The launch copy is named after the old file name, so it is found through the old
            // name.
            DropLaunchCopy(pins, ashitaDir, name);
        }
        // Runs after the pins are released; it is best-effort and can't undo the rename.
        FollowName(target, name);
        return target;
    }

    /// <summary>A configuration whose launcher name is its old file name without the extension gets the new file name's instead.
    /// Best-effort: the file itself has already been renamed or copied.</summary>
    private static void FollowName(string path, string oldFileName)
    {
        try
        {
            AshitaIniFile ini = AshitaIniFile.Load(path);
            string old = Path.GetFileNameWithoutExtension(oldFileName).Trim();
            // Only a launcher name equal to the old stem follows the file; a name the player chose
            // is kept.
            if (!string.Equals(ini.Get("ashita.launcher", "name")?.Trim(), old, StringComparison.OrdinalIgnoreCase)) return;
            ini.Set("ashita.launcher", "name", Path.GetFileNameWithoutExtension(path).Trim());
            ini.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>Deletes a boot configuration with its backup and its launch copy.</summary>
    public static void Delete(string ashitaDir, string name)
    {
        string path = Existing(ashitaDir, name, change: true);
        using (FolderPins pins = Hold(ashitaDir))
        {
            // File.Delete doesn't throw for a missing file, so a configuration without a backup
            // still deletes cleanly.
            File.Delete(pins.Real(path));
            File.Delete(pins.Real(path + ".bak"));
            DropLaunchCopy(pins, ashitaDir, name);
        }
    }

    /// <summary>Deletes the launch copy made for a configuration, if there is one.</summary>
    private static void DropLaunchCopy(FolderPins pins, string ashitaDir, string name) =>
        FileDelete.Try(pins.Real(Path.Combine(Folder(ashitaDir), LaunchCopyName(name))));

    /// <summary>Ashita's PlayOnline language code for the region of the PlayOnline install.</summary>
    internal static int LanguageCodeFor(string polExe) => ThirdPartyHooks.RegionOfPol(polExe) switch
    {
        PolRegion.Japan => 1,
        PolRegion.Europe => 3,
        _ => 2,
    };

    /// <summary>The text of a boot configuration made without an example, named <paramref name="name"/> and set to PlayOnline's
    /// <paramref name="playOnline"/> language.</summary>
    public static string Template(string name, int playOnline) => $"""
        [ashita.launcher]
        autoclose = 1
        name = {name}

        [ashita.boot]
        file =
        command = {PlainCommand}
        gamemodule = ffximain.dll
        script = default.txt
        args =

        [ashita.language]
        playonline = {playOnline}
        ashita = 2

        [ashita.polplugins]
        sandbox = 0

        [ffxi.registry]
        0042 = -1
        padexsin000 = -1
        padguid000 = -1
        padmode000 = -1
        padsin000 = -1

        """.ReplaceLineEndings("\r\n");

    /// <summary>The examples Ashita ships; the first two are the retail ones.</summary>
    private static readonly string[] Examples = ["example-retail.ini", "example.ini", "example-privateserver.ini"];

    /// <summary>The copy of one of Ashita's boot configurations Provenance starts the game through, in the same folder as the configuration it
    /// copies, with PlayOnline's path and the plain command line in it. Checked after writing: a copy Ashita wouldn't read as written is
    /// deleted and refused.</summary>
    public static string WriteLaunchCopy(string ashitaDir, string? source, string polExe, int playOnline,
        IReadOnlyList<string>? leaveOut = null, bool skipMovie = false)
    {
        // Null or empty means no source, and the template is used; anything else has to be a bare
        // file name.
        if (source is { Length: > 0 } && !FileNames.IsPlainFileName(source))
            throw new ArgumentException("The boot configuration has to be a file in Ashita's config\\boot folder.", nameof(source));
        string folder = Path.GetDirectoryName(polExe)!;
        if (!AshitaIniFile.FitsCodePage(polExe))
            throw Shown.Mark(new InvalidOperationException($"Ashita can't start PlayOnline from {folder}, the folder's name has characters Ashita can't read. Install PlayOnline in a folder with a plain name to play through Ashita."));
        // An empty configuration is used only to run the value check on PlayOnline's path before
        // anything is written.
        if (AshitaIniFile.FromText("").ValueProblem("ashita.boot", "file", polExe) is not null)
            throw Shown.Mark(new InvalidOperationException($"Ashita can't start PlayOnline from {folder}, that path is too long for Ashita or has characters it can't take."));
        string boot = BootFolder(ashitaDir);
        // "main.ini" gives "provenance.main.ini"; no source gives "provenance.ini".
        string copy = Path.Combine(boot, LaunchCopyName(source));
        if (!AshitaIniFile.FitsCodePage(copy))
            throw Shown.Mark(new InvalidOperationException(source is not null && !AshitaIniFile.FitsCodePage(source)
                ? $"Ashita can't read the name of the boot configuration {source}. Give it a name with plain letters and numbers."
                : $"Ashita can't run from {ashitaDir}, the folder's name has characters it can't read."));
        if (AshitaIniFile.AnsiLength(copy) > 259)
            throw Shown.Mark(new InvalidOperationException($"The path to Provenance's copy of {source ?? "the boot configuration"} is too long for Ashita. A shorter boot configuration name fixes it."));
        string? existing = string.IsNullOrWhiteSpace(source) ? null : Path.Combine(boot, source);
        if (existing is not null && !File.Exists(existing))
            throw Shown.Mark(new FileNotFoundException($"The Ashita boot configuration {source} isn't in Ashita's config\\boot folder any more. Choose another one in Settings.", existing));
        // Without a source, the copy is built from the template and takes the prefix as its
        // launcher name.
        AshitaIniFile ini = existing is not null ? AshitaIniFile.Load(existing) : AshitaIniFile.FromText(Template(CopyPrefix, playOnline));
        ini.Set("ashita.boot", "file", polExe);
        ini.Scrub(null, "command");
        ini.Set("ashita.boot", "command", PlainCommand);
        // The PlayOnline plugins Provenance takes over are turned off, with their arguments
        foreach (string name in AshitaPolPlugins.TakeoverNames)
        {
            ini.Set("ashita.polplugins", name, "0");
            ini.Scrub("ashita.polplugins.args", name);
        }
        using FolderPins pins = Hold(ashitaDir);
        // Runs before the save so the launch copy points at the changed script.
        if (leaveOut is { Count: > 0 }) LeaveOutAddons(ashitaDir, ini, source, leaveOut);
        if (skipMovie)
            ini.Set("ffxi.registry", "0022", "0");
        ini.Save(copy);
        // The file is read back the way Ashita reads it; a copy that doesn't read right is
        // deleted, so it never stays behind for a later start.
        if (!ReadsRight(copy, polExe))
        {
            FileDelete.Try(pins.Real(copy));
            throw Shown.Mark(new InvalidOperationException($"Provenance couldn't make a copy of {source ?? "its boot configuration"} that Ashita reads the way it should, so it won't start Ashita with it. Check the file for odd line breaks or characters."));
        }
        return copy;
    }

    /// <summary>Turns off the script's loading of the named addons, in a copy of the script the launch copy then uses. A script that can't be
    /// opened is left alone; a failure only logs a warning, the configuration's own script runs.</summary>
    private static void LeaveOutAddons(string ashitaDir, AshitaIniFile ini, string? bootName, IReadOnlyList<string> names)
    {
        try
        {
            string? scriptName = ini.Get("ashita.boot", "script");
            AshitaScript? script = !string.IsNullOrWhiteSpace(scriptName) ? AshitaScript.Open(ashitaDir, scriptName) : null;
            // No script, or one that can't be opened, leaves the configuration as it is.
            if (script is null) return;
            // Addons that are already off or not in the script need nothing.
            foreach (string name in names) switch (script.Addon(name))
            {
                case AshitaLoad.On:
                    script.SetAddon(name, false);
                    break;
                case AshitaLoad.ByScript:
                    Log.Warning("Ashita's {Addon} is loaded by a script Provenance can't change, so it still loads", name);
                    break;
            }
            // An unchanged script writes no copy, and the configuration keeps its own script.
            if (!script.Changed) return;
            string copyName = AshitaScript.LaunchCopyName(bootName);
            script.Save(AshitaScript.PathFor(ashitaDir, copyName));
            // Switched only after the script copy is saved, so the configuration never names a
            // script that wasn't written.
            ini.Set("ashita.boot", "script", copyName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not keep Ashita's addon from loading, the boot configuration's own script runs");
        }
    }

    /// <summary>Whether Windows' own INI reader, in the ANSI code page Ashita uses, reads the copy's file and command as written and no
    /// taken-over PlayOnline plugin turned on.</summary>
    private static bool ReadsRight(string path, string polExe)
    {
        Encoding ansi = AshitaIniFile.Ansi();
        string Get(string key)
        {
            byte[] buffer = new byte[4096];
            // A value longer than the buffer comes back cut short and compares unequal, so the
            // copy is refused.
            return ansi.GetString(buffer, 0, Kernel32.GetPrivateProfileStringA("ashita.boot", key, "", buffer, buffer.Length, path));
        }
        byte[] raw = new byte[65536];
        // The section comes back as key=value entries separated by NULs; the empty pieces at the
        // end fail the Length check.
        int rawLength = Kernel32.GetPrivateProfileSectionA("ashita.polplugins", raw, raw.Length, path);
        bool tunnelling = ansi.GetString(raw, 0, rawLength).Split('\0')
            .Select(entry => entry.Split('=', 2))
            .Any(kv => kv.Length == 2 && AshitaPolPlugins.IsTakeover(kv[0].Trim()) && kv[1].Trim() == "1");
        // Exact comparison, so any trimming or change the reader makes to the path or command
        // fails the check.
        return Get("file") == polExe && Get("command") == PlainCommand && !tunnelling;
    }
}
