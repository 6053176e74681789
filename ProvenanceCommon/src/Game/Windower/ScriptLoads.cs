using Provenance.Common.IO;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// What the scripts in a Windower folder load: the plugin and lua load commands
/// in the profile's init command and in init.txt, with exec calls followed into
/// the other scripts of the folder.
///
/// These are guesses at what Windower/Ashita will actually do, so each is
/// labelled with where it came from. Script files are read only up to a cap,
/// because a linked folder could make any file the size it likes look like one.
/// </summary>
internal static class ScriptLoads
{
    /// <summary>
    /// 1 MiB per script file.
    /// </summary>
    private const int MaxRead = 1 << 20;
    /// <summary>
    /// Limits exec nesting and the total number of files read. The read set also stops exec cycles.
    /// </summary>
    private const int MaxDepth = 8;
    private const int MaxScripts = 64;

    /// <summary>
    /// Where a launch stored in Settings said its addons and plugins, as it
    /// loads them.
    /// </summary>
    public const string InitCommand = "the profile's init command";
    private const string InitTxt = "your init.txt";

    /// <summary>
    /// What <paramref name="initCommand"/> and init.txt load, each mapped to who
    /// or what made Windower/Ashita load it, with exec calls followed through
    /// whatever scripts the folder has.
    /// </summary>
    public static (Dictionary<string, string> Plugins, Dictionary<string, string> Addons)
        Read(string windowerDir, string? initCommand)
    {
        var plugins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var addons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The init command is scanned without an exec list. That means exec isn't followed, only
        // an exact-case plugin_load counts, and only whole-line comments are dropped.
        Scan(WindowerHookBlock.InitCommandAsSent(initCommand), InitCommand, plugins, addons);
        Run(Path.Combine(windowerDir, "scripts"), "init.txt",
            0, new HashSet<string>(StringComparer.OrdinalIgnoreCase), plugins, addons);
        return (plugins, addons);
    }

    /// <summary>
    /// Whether an inline script, here a launch init command, loads any addon.
    /// </summary>
    public static bool LoadsAddon(string script)
    {
        var addons = new Dictionary<string, string>();
        // The label is empty and the plugins found are discarded, because only the addon count
        // matters.
        Scan(script, "", new(), addons);
        return addons.Count > 0;
    }

    private static void Run(string scriptsDir, string name, int depth, HashSet<string> read,
        Dictionary<string, string> plugins, Dictionary<string, string> addons)
    {
        // The set holds resolved paths, so a file reached under two names is read only once.
        if (depth > MaxDepth || read.Count >= MaxScripts || Find(scriptsDir, name) is not { } file ||
            !read.Add(file))
            return;
        var text = TextFiles.ReadHead(file, MaxRead);
        if (text == null)
            return;
        var exec = new List<string>();
        // Every script reached through exec is labelled as init.txt.
        Scan(text, InitTxt, plugins, addons, exec);
        foreach (var e in exec.Distinct(StringComparer.OrdinalIgnoreCase))
            Run(scriptsDir, e, depth + 1, read, plugins, addons);
    }

    private static string? Find(string scriptsDir, string name)
    {
        if (PathInside.Collapse(scriptsDir, name) is not { } p)
            return null;
        // Tries the name as written, then with .txt appended.
        return File.Exists(p) ? p : File.Exists(p + ".txt") ? p + ".txt" : null;
    }

    internal static void Scan(string script, string where,
        Dictionary<string, string> plugins, Dictionary<string, string> addons,
        List<string>? runs = null)
    {
        foreach (var rawLine in script.Split('\n'))
        {
            var commentLine = rawLine;
            if (runs != null)
            {
                // In script files, everything after // on a line is dropped.
                int commentStart = commentLine.IndexOf("//", StringComparison.Ordinal);
                if (commentStart >= 0)
                    commentLine = commentLine[..commentStart];
            }
            if (commentLine.TrimStart().StartsWith("//", StringComparison.Ordinal))
                continue;
            // ';' separates commands on one line.
            foreach (var unit in commentLine.Split(';'))
            {
                var words = unit.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                string Name(int i) => words[i].Trim('"', '\'');
                if (words.Length < 2)
                    continue;
                var first = words[0].ToLowerInvariant();
                // Script files accept load or plugin_load in any case. The init command accepts
                // only plugin_load written exactly.
                if (runs == null ? words[0] == "plugin_load" : (first is "load" or "plugin_load"))
                {
                    // TryAdd keeps the first source found for a name.
                    plugins.TryAdd(Name(1), where);
                }
                else if (first == "lua" && words.Length >= 3
                         && (words[1].ToLowerInvariant() is "load" or "l"))
                {
                    addons.TryAdd(Name(2), where);
                }
                else if (runs != null && words.Length == 2 && words[0] is "exec" or "console_exec")
                {
                    string target = words[1];
                    // Quoted targets aren't followed.
                    if (!target.Contains('"') && !target.Contains('\''))
                        runs.Add(target);
                }
            }
        }
    }
}
