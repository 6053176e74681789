using System.Text;
using System.Text.RegularExpressions;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// An Ashita launch script, and the plugins and addons it loads.
/// <para>
/// A script runs top to bottom and a later <c>/load</c> or <c>/unload</c> wins. So <see cref="Analyse"/> models execution
/// rather than text. It reads the script <i>and the scripts it includes</i>, in execution order, and works out what is loaded.
/// <c>#/load</c> and <c>#/addon load</c> lines in the script itself are switched-off loads that can be turned back on.
/// </para>
/// </summary>
/// <remarks>
/// The text is Latin-1 and split into lines that keep their own endings, so a save writes back every byte that wasn't edited.
/// Switching edits a toggle line in place where the script has one, and inserts a load line otherwise.
/// </remarks>
public sealed partial class AshitaScript {
    private enum Verb { Other, Load, Unload, UnloadAll, Include, Exec, Wait }
    private enum Op { Load, Unload, UnloadAll }

    private const string AddonsPlugin = "addons";
    private const int MaxIncludeDepth = 16;

    /// <summary>A script larger than this isn't read.</summary>
    private const int MaxScriptSize = 1024 * 1024;

    /// <summary>
    /// Bounds the lines walked in included scripts, however often they are included. Include recursion is capped, and include
    /// <i>cycles</i> are stopped by the stack of scripts being walked.
    /// </summary>
    private const int MaxWalked = 100_000;

    /// <param name="Line"><b>Execution position</b>. A command inside an included script takes the include line's position, so
    /// everything after it comes after the whole include chain.</param>
    /// <param name="Seq">The order in which commands were met, across every script walked.</param>
    /// <param name="Unordered">The command ran from a script reached by <c>/exec</c>, so its order against the rest can't be
    /// relied on.</param>
    private readonly record struct Event(
        int Line, int Seq, Op Op, string Name, bool Toggle, bool Active, string Args, bool Unordered);

    private sealed class Loads(bool isAddons) {
        public readonly bool IsAddons = isAddons;
        public readonly Dictionary<string, List<Event>> ByName =
            new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Loaded = [];
        public readonly List<Event> Toggles = [];
        public int UnloadAllSeq = -1;
        public int UnloadAllLine = -1;
        public bool UnloadAllUnordered = false;

        private readonly HashSet<string> _loadedSet = new(StringComparer.OrdinalIgnoreCase);

        public void Add(Event e) {
            if (!ByName.TryGetValue(e.Name, out var byName)) ByName[e.Name] = byName = [];
            // Loaded keeps the first-load order and each name once, ignoring case.
            if (e.Op == Op.Load && _loadedSet.Add(e.Name)) Loaded.Add(e.Name);
            byName.Add(e);
            if (e.Toggle) Toggles.Add(e);
        }

        public void AddUnloadAll(Event e) {
            // Seq only grows, so the last unload all met wins. The line is kept as the highest
            // seen.
            UnloadAllSeq = e.Seq;
            UnloadAllLine = Math.Max(UnloadAllLine, e.Line);
            UnloadAllUnordered |= e.Unordered;
        }
    }

    private sealed class Analysis {
        public readonly Dictionary<string, List<string>> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly Loads Plugins = new(false);
        public readonly Loads Addons = new(true);
        public int Walked;
        public int FirstWait = -1;
        public int Seq;
        public Loads For(bool addon) => addon ? Addons : Plugins;
        public void Add(int line, bool addon, Op op, string name,
            bool toggle, bool active, string args, bool unordered)
        {
            // Seq counts every event across all scripts walked, so it orders events by when they
            // were met.
            var e = new Event(line, Seq++, op, name, toggle, active, args, unordered);
            if (op == Op.UnloadAll) For(addon).AddUnloadAll(e);
            else For(addon).Add(e);
        }
    }

    private readonly record struct Command(Verb Verb, bool Addon, string Name, string Args) {
        public static readonly Command None = new(Verb.Other, false, "", "");
    }
    public sealed record Line(string Text, string Ending);

    private readonly List<Line> lines;
    private readonly string scriptsDir;
    private Analysis? analysis;

    /// <summary>Null for a script that came from memory.</summary>
    public string? FilePath { get; }
    public IReadOnlyList<Line> Lines => lines;
    public bool Changed { get; private set; }

    private AshitaScript(byte[] bytes, string? filePath, string? scriptsDir) {
        // Latin-1 maps each byte to one char and back, so bytes that aren't text survive a load
        // and save unchanged.
        lines = Split(Encoding.Latin1.GetString(bytes)).Select(l => new Line(l.Text, l.Ending)).ToList();
        FilePath = filePath;
        this.scriptsDir = scriptsDir is null
            ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(scriptsDir));
    }

    /// <summary>
    /// A script at a path it doesn't have to live in.
    /// <paramref name="scriptsDir"/> is where its <c>/include</c> lines resolve - given it separately for one opened outside Ashita's tree.
    /// </summary>
    public static AshitaScript Load(string path, string? scriptsDir = null) {
        var full = Path.GetFullPath(path);
        return new AshitaScript(Read(full), full, scriptsDir ?? Path.GetDirectoryName(full));
    }

    /// <summary>
    /// A script by the <see cref="FileName"/> it goes under in <c>config\boot\</c> - resolved into Ashita's <c>scripts/</c>
    /// folder, where that name is relative to and everything it includes lives, never as a path off the name it's handed.
    /// Null when it doesn't exist.
    /// </summary>
    public static AshitaScript? Open(string ashitaDir, string script) {
        var path = PathFor(ashitaDir, script);
        return path is null ? null : Load(path, Path.Combine(ashitaDir, "scripts"));
    }

    /// <summary>A script with no file; its includes resolve under <paramref name="scriptsDir"/> when one is given.</summary>
    public static AshitaScript FromBytes(byte[] bytes, string? scriptsDir = null) =>
        new(bytes, null, scriptsDir);

    private static byte[] Read(string full) {
        try {
            var info = new FileInfo(full);
            // A missing file reads as empty, so Load on a path that doesn't exist gives a script
            // with no lines.
            if (!info.Exists) return [];
            if (info.Length > MaxScriptSize)
                throw Shown.Mark(new IOException(info.Name + " is too big to be an Ashita script."));
            return File.ReadAllBytes(full);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException && !Shown.Is(e)) {
            throw Shown.Mark(new IOException(
                "Provenance couldn't read the Ashita script " + Path.GetFileName(full) + ".", e));
        }
    }

    public byte[] ToBytes() {
        var sb = new System.Text.StringBuilder();
        foreach (var line in lines) sb.Append(line.Text).Append(line.Ending);
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    public void Save() => Save(FilePath ?? throw new InvalidOperationException("This script has no file to save to."), true);

    public void Save(string path, bool backup = true) {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        try {
            SafeWrite.Replace(
                full, ToBytes(),
                Top(dir), backup ? real => File.Exists(real + ".bak") ? SafeWrite.Backup.None : SafeWrite.Backup.Keep : null,
                FoldersTo(full), false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            if (Shown.Is(e)) throw;
            throw SaveFailed(full, e);
        }
        // Cleared only once the write has succeeded; a failed save leaves Changed set.
        Changed = false;
    }

    private static IOException SaveFailed(string full, Exception e) =>
        Shown.Mark(new IOException(
            "Provenance couldn't save the Ashita script " + Path.GetFileName(full) + ".", e));

    private string Top(string dir) {
        // Inside scriptsDir, the scripts folder is the top; otherwise it is the parent of the
        // file's folder.
        if (scriptsDir is not null && PathInside.Contains(scriptsDir, dir)) return scriptsDir;
        return Path.GetDirectoryName(dir) ?? dir;
    }

    private List<string> FoldersTo(string full) {
        var dir = Path.GetDirectoryName(full)!;
        // Outside scriptsDir, only the file's folder and its parent are listed.
        if (scriptsDir is null || !PathInside.Contains(scriptsDir, dir)) return [dir, Path.GetDirectoryName(dir) ?? dir];
        var folders = new List<string> { scriptsDir };
        var rel = Path.GetRelativePath(scriptsDir, dir);
        if (rel != ".") {
            var current = scriptsDir;
            // With scriptsDir C:\A\scripts and the file in C:\A\scripts\x\y, this lists scripts,
            // scripts\x and scripts\x\y.
            foreach (var part in rel.Split('\\')) folders.Add(current = Path.Combine(current, part));
        }
        return folders;
    }

    #region Loads

    /// <summary>The plugins and addons this script loads, in load order.</summary>
    public IReadOnlyList<AshitaScriptLoad> Plugins => Listed(addon: false);
    public IReadOnlyList<AshitaScriptLoad> Addons => Listed(addon: true);

    public AshitaLoad Plugin(string name) => State(Now(false), name);
    public AshitaLoad Addon(string name) => State(Now(true), name);

    /// <summary>
    /// Loads or unloads a plugin. <c>false</c> when there's nothing Provenance can switch, because the script's own commands
    /// decide whether it's loaded.
    /// </summary>
    public bool SetPlugin(string name, bool on) => Set(false, name, on);
    public bool SetAddon(string name, bool on) => Set(true, name, on);

    /// <summary>
    /// The script's file name relative to <c>scripts/</c>: forward slashes become backslashes, and everything from the first
    /// <c>.txt</c> on is replaced by <c>.txt</c>. <see cref="Save(string, bool)"/> confines the write.
    /// </summary>
    public static string FileName(string script) {
        var p = script.Trim().Replace('/', '\\');
        // The match is ordinal, so ".TXT" isn't found. "a/b.txt.old" becomes "a\b.txt", while
        // "b.TXT" becomes "b.TXT.txt".
        var i = p.IndexOf(".txt", StringComparison.Ordinal);
        var stem = i < 0 ? p : p[..i];
        return stem + ".txt";
    }

    /// <summary>
    /// The script file <c>config\boot\&lt;name&gt;.ini</c> makes Ashita run - <c>scripts/</c> under Ashita, <b>not</b> beside
    /// the boot INI. Null when it doesn't exist there.
    /// </summary>
    public static string? PathFor(string ashitaDir, string script) =>
        Resolve(Path.Combine(ashitaDir, "scripts"), script);

    /// <summary>
    /// A launch INI naming <paramref name="script"/> directly needs its own copy - edits through the profile's script would reach
    /// every other launcher that runs the same file. So does one with no script, a script that can't be resolved, or
    /// <c>default.txt</c>.
    /// </summary>
    public static bool NeedsCopy(
        string ashitaDir,
        string? script,
        string bootName,
        IEnumerable<(string Boot, string Script)> configs)
    {
        var resolved = string.IsNullOrWhiteSpace(script) ? null : PathFor(ashitaDir, script);
        if (resolved is null || resolved.Equals(
                PathFor(ashitaDir, "default.txt"), StringComparison.OrdinalIgnoreCase))
            return true;
        var boot = BootStem(bootName);
        foreach (var config in configs) {
            var otherBoot = BootStem(config.Boot);
            // Entries for the same boot, Provenance's own boot files and entries with no script
            // are skipped. Only a different launcher sharing the resolved file forces a copy.
            if (otherBoot.Equals(boot, StringComparison.OrdinalIgnoreCase)
                || otherBoot.Equals("provenance", StringComparison.OrdinalIgnoreCase)
                || otherBoot.StartsWith("provenance.", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(config.Script)) continue;
            var other = PathFor(ashitaDir, config.Script);
            if (other is not null && other.Equals(resolved, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The profile's script copied to a free name under Ashita's own <c>scripts/</c> folder, so its includes keep resolving
    /// there. An empty script when the profile names none.
    /// </summary>
    public static string CopyFor(string ashitaDir, string? script, string bootName) {
        var stem = SafeStem(bootName);
        var original = string.IsNullOrWhiteSpace(script) ? null
            : PathFor(ashitaDir, script)
              ?? throw Shown.Mark(new ArgumentException(
                  "The script " + script + " isn't in Ashita's scripts folder, so Provenance won't copy it."));
        // With no script, the copy is an empty file.
        var bytes = original is null ? [] : Read(original);
        var scripts = Path.GetFullPath(Path.Combine(ashitaDir, "scripts"));
        try {
            Directory.CreateDirectory(scripts);
            // Tries stem.txt, then stem-2.txt, stem-3.txt and so on.
            var free = SafeWrite.CreateFree(scripts, bytes, n => n == 1 ? stem + ".txt" : $"{stem}-{n}.txt");
            if (free is not null) return free;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException && !Shown.Is(e)) {
            throw Shown.Mark(new IOException(
                "Provenance couldn't make a script for " + bootName + " in Ashita's scripts folder.", e));
        }
        throw Shown.Mark(new IOException(
            "Provenance couldn't find a free script name for " + bootName + "."));
    }

    /// <summary>The script name a profile's own launch INI points Ashita at - one name per profile.</summary>
    public static string LaunchCopyName(string bootName) => "provenance." + SafeStem((bootName ?? "")) + ".txt";

    private static string BootStem(string boot) {
        var file = Path.GetFileName(boot.Trim());
        return file.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
    }

    private static string SafeStem(string bootName) {
        // "My Boot.ini" gives "My-Boot". A name made only of other characters trims to empty and
        // falls back to "profile".
        var stem = new string(BootStem(bootName).Select(
            c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        return stem.Length == 0 ? "profile" : stem;
    }

    private static string? Resolve(string scriptsDir, string? script) =>
        PathInside.Collapse(scriptsDir, FileName(script!).TrimStart('\\'));

    private Analysis Analyse() {
        if (analysis is not null) return analysis;
        var a = new Analysis();
        var stack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (FilePath is not null) stack.Add(FilePath);
        Walk(lines.Select(l => l.Text).ToList(), null, false, a, stack);
        return analysis = a;
    }

    private void Walk(IList<string> texts, int? from, bool unordered, Analysis a, HashSet<string> stack) {
        for (var i = 0; i < texts.Count; i++) {
            // Only lines of included scripts count towards MaxWalked; the script itself is always
            // walked in full.
            if (from is not null && a.Walked++ >= MaxWalked) return;
            // Inside an included script every command takes the include line's index. So Line is
            // an index into lines only for commands of the script itself.
            var line = from ?? i;
            // A lone '\r' can remain on a last line that has no '\n'.
            var text = texts[i].TrimEnd('\r');
            if (text.Length == 0) continue;
            if (text[0] == '#') {
                // A # line is a switched-off load only in the script itself; in included scripts
                // it is just a comment.
                var sw = from is null ? Toggle(text[1..]) : null;
                if (sw is { } off) a.Add(line, off.Addon, Op.Load, off.Name, toggle: true, active: false, off.Args, unordered);
                continue;
            }
            if (from is null) {
                // Only the script itself has toggle lines; a load in an included script is a plain load.
                var toggled = Toggle(text);
                if (toggled is { } on) {
                    a.Add(line, on.Addon, Op.Load, on.Name, toggle: true, active: true, on.Args, unordered);
                    continue;
                }
            }
            if (text.StartsWith("/bind ", StringComparison.Ordinal)) continue;      // never a command; may contain ';' in key text '/bind ^q /wave;'
            // Any command may be one of several on its line - every one of them runs, in order, so an include reached
            // through a join is an include, and one planted after a ';' is not missed.
            foreach (var raw in text.Split(';')) {
            var command = Parse(raw.TrimStart(' ', '\t'));
            var argName = command.Name.Trim('"');
            switch (command.Verb) {
                // A load or unload whose name holds %N% is left out, because its name is only
                // known when the script runs with arguments.
                case Verb.Load or Verb.Unload when ArgToken().IsMatch(argName):
                    break;
                case Verb.Load:
                    a.Add(line, command.Addon, Op.Load, argName, toggle: false, active: true, command.Args, unordered);
                    break;
                case Verb.Unload:
                    a.Add(line, command.Addon, Op.Unload, argName, toggle: false, active: true, "", unordered);
                    // Unloading the addons plugin drops every addon, so it counts as an addon
                    // unload all as well.
                    if (!command.Addon && argName.Equals(AddonsPlugin, StringComparison.OrdinalIgnoreCase))
                        a.Add(line, true, Op.UnloadAll, "", toggle: false, active: true, "", unordered);
                    break;
                case Verb.UnloadAll:
                    a.Add(line, command.Addon, Op.UnloadAll, "", toggle: false, active: true, "", unordered);
                    // A plugin /unloadall takes the addons plugin with it, and so every addon.
                    if (!command.Addon)
                        a.Add(line, true, Op.UnloadAll, "", toggle: false, active: true, "", unordered);
                    break;
                // Only the first wait is kept. For a wait in an included script, this is the
                // include line's index.
                case Verb.Wait when a.FirstWait < 0:
                    a.FirstWait = line;
                    break;
                case Verb.Include or Verb.Exec:
                    // /exec makes everything below it unordered, and that carries into anything it
                    // includes in turn.
                    Nested(argName, line, unordered || command.Verb == Verb.Exec, a, stack);
                    break;
            }
            }
        }
    }

    private void Nested(string name, int at, bool unordered, Analysis a, HashSet<string> stack) {
        // The stack holds the top script too when it has a file, so the depth counts it.
        if (scriptsDir is null || ArgToken().IsMatch(name) || stack.Count > MaxIncludeDepth) return;
        var path = Resolve(scriptsDir, name);              // each reference is one script
        if (path is null || stack.Contains(path)) return;                    // include cycle
        // A failed read is cached as null as well, so a script included many times is read at most
        // once per analysis.
        if (!a.Files.TryGetValue(path, out var texts)) a.Files[path] = texts = ReadNested(path);
        if (texts is null) return;
        stack.Add(path);   // for the references under this one only
        Walk(texts, at, unordered, a, stack);
        // Removed after the walk, so a script included twice one after the other isn't taken for a
        // cycle. Only a script already on the way down counts as one.
        stack.Remove(path);
    }

    /// <summary>An included script's lines, or null when it's missing, too big or can't be read.</summary>
    private static List<string>? ReadNested(string path) {
        try {
            if (new FileInfo(path) is not { Exists: true, Length: <= MaxScriptSize }) return null;
            return Split(Encoding.Latin1.GetString(File.ReadAllBytes(path))).Select(l => l.Text).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// A line that is a single plain load - no other command, no argument token and no quoted name - and so can be switched
    /// off with a leading <c>#</c> and back on again.
    /// </summary>
    private static (bool Addon, string Name, string Args)? Toggle(string text) {
        // Any ';' means the line holds more than one command, and commenting it out would switch
        // them all off.
        if (text.Length == 0 || text[0] != '/' || text.Contains(';') || ArgToken().IsMatch(text)) return null;
        var command = Parse(text);
        if (command.Verb != Verb.Load || command.Name.Contains('"')) return null;
        return (command.Addon, command.Name, command.Args);
    }

    /// <summary>A script argument token, <c>%N%</c>.</summary>
    [GeneratedRegex(@"%[0-9]+%")]
    private static partial Regex ArgToken();

    /// <summary>The command a line, or one part of a line, runs - <see cref="Command.None"/> for anything not modelled.</summary>
    private static Command Parse(string text) {
        var (word, rest) = Next(text);
        var (arg, args) = Next(rest);
        if (word.Equals("/addon", StringComparison.OrdinalIgnoreCase)) {
            var (sub, argsAfter) = Next(args);
            // In "/addon load name args", the name is the third word and the rest are its
            // arguments. "kill" unloads like "unload".
            return arg.ToLowerInvariant() switch {
                "load" when sub.Length > 0 => new Command(Verb.Load, true, sub, argsAfter),
                "unload" or "kill" when sub.Length > 0 => new Command(Verb.Unload, true, sub, ""),
                "unloadall" => new Command(Verb.UnloadAll, true, "", ""),
                _ => Command.None,
            };
        }
        return word.ToLowerInvariant() switch {
            "/load" when arg.Length > 0 => new Command(Verb.Load, false, arg, args),
            "/unload" when arg.Length > 0 => new Command(Verb.Unload, false, arg, ""),
            "/unloadall" => new Command(Verb.UnloadAll, false, "", ""),
            "/include" when arg.Length > 0 => new Command(Verb.Include, false, arg, args),
            "/exec" when arg.Length > 0 => new Command(Verb.Exec, false, arg, args),
            "/wait" or "/sleep" or "/pause" => new Command(Verb.Wait, false, "", ""),
            _ => Command.None,
        };
    }

    private static (string Before, string Remainder) Next(string s) {
        var blank = s.TrimStart(' ', '\t');
        var at = blank.IndexOfAny([' ', '\t']);
        // Splits off the first word at a space or tab. "  /load  x  y" gives "/load" and "x  y".
        return at < 0 ? (blank, "") : (blank[..at], blank[(at + 1)..].Trim(' ', '\t'));
    }

    /// <summary>
    /// The names loaded, in first-load order, with their state and the arguments of their toggle line - an active one first.
    /// </summary>
    private List<AshitaScriptLoad> Listed(bool addon) {
        var model = Now(addon);
        return model.Loaded.Select(name => {
            var load = State(model, name);
            // The args of an active toggle come first; empty args become null.
            var args = Toggles(model, name).OrderBy(e => !e.Active).Select(e => e.Args).FirstOrDefault();
            return new AshitaScriptLoad(name, load, args is { Length: > 0 } ? args : null);
        }).ToList();
    }

    private Loads Now(bool addon) => Analyse().For(addon);

    /// <summary>The toggle lines that load a name, switched on or off.</summary>
    private static List<Event> Toggles(Loads loads, string name) =>
        loads.ByName.GetValueOrDefault(name)?.Where(e => e.Toggle).ToList() ?? [];

    /// <summary>
    /// <see cref="AshitaLoad.ByScript"/> when a plain load, an unordered command, or an unload after the first load decides it;
    /// otherwise On or Off by whether any toggle line is active. A name nothing loads is Off, unless an unload all comes at or
    /// after the place a new load line would go.
    /// </summary>
    private AshitaLoad State(Loads loads, string name) {
        var load = int.MaxValue;
        var unload = loads.UnloadAllSeq;
        var unloadAllLine = loads.UnloadAllLine;
        var loaded = false;
        var dynamic = false;
        var unordered = loads.UnloadAllUnordered;
        foreach (var e in loads.ByName.GetValueOrDefault(name) ?? []) {
            // A single plain load, even in an included script, makes the state ByScript, because
            // only toggle lines in the script itself can be edited.
            if (e.Op == Op.Load) { load = Math.Min(load, e.Seq); loaded |= e.Active; dynamic |= !e.Toggle; }
            else { unload = Math.Max(unload, e.Seq); unloadAllLine = Math.Max(unloadAllLine, e.Line); unordered |= e.Unordered; }
        }
        if (dynamic || unordered) return AshitaLoad.ByScript;
        if (load == int.MaxValue) return unloadAllLine < InsertAt(loads) ? AshitaLoad.Off : AshitaLoad.ByScript;
        // Unload is the latest unload all, or unload of this name, by Seq. If any of them is met
        // after the first load, the script itself turns the name off again. For example, a toggle
        // at Seq 3 and /unloadall at Seq 7 gives ByScript.
        return unload > load ? AshitaLoad.ByScript : loaded ? AshitaLoad.On : AshitaLoad.Off;
    }

    /// <summary>
    /// Makes a plugin or addon loaded or unloaded, without moving lines around.
    /// <para>
    /// Switching on re-enables a switched-off toggle line in place where there is one, and inserts a new load line otherwise.
    /// Switching off comments out every active toggle line. <c>false</c> when the script's own commands decide the name's
    /// state, or when a name can't be written on a load line and there's no toggle line for it.
    /// </para>
    /// </summary>
    private bool Set(bool addon, string name, bool on) {
        var model = Now(addon);
        // A name that can't be written on a new load line can still be switched through an
        // existing toggle line.
        if (State(model, name) == AshitaLoad.ByScript || (on && !ValidName(name) && Toggles(model, name).Count == 0)) return false;
        // An addon needs the addons plugin: when only an addon is asked for and the plugin is off, turn the plugin on first.
        if (on && addon && State(Now(false), AddonsPlugin) == AshitaLoad.Off && !Set(false, AddonsPlugin, true)) return false;
        // Edit and Insert clear the cached analysis, so this re-reads the script after any change
        // to the addons plugin.
        model = Now(addon);   // switching the plugin on just now may have changed the model
        var was = State(model, name);
        if (was == AshitaLoad.ByScript) return false;
        if (was == (on ? AshitaLoad.On : AshitaLoad.Off)) return true;
        var toggles = Toggles(model, name);
        if (!on) {
            // Switching off every active toggle line makes Off mean the name is absent.
            foreach (var toggle in toggles.Where(e => e.Active))
                Edit(toggle.Line, "#" + lines[toggle.Line].Text);
            return true;
        }
        // An addon is re-enabled only on a line below the one that loads the addons plugin.
        var after = addon ? AddonsLine() : -1;
        // Picks the first switched-off toggle below the addons load. One above it would load the
        // addon before the plugin it needs.
        var i = toggles.FindIndex(e => !e.Active && e.Line > after);
        if (i >= 0) Edit(toggles[i].Line, lines[toggles[i].Line].Text[1..]);
        else Insert(InsertAt(model), (addon ? "/addon load " : "/load ") + name);
        return true;
    }

    /// <returns>The first line on which the addons plugin is actively loaded, or -1.</returns>
    private int AddonsLine() {
        if (Now(false).ByName.GetValueOrDefault(AddonsPlugin) is not { } loads) return -1;
        // Loads from included scripts count here, at the include line's index.
        return loads.Where(e => e.Op == Op.Load && e.Active).Select(e => e.Line).DefaultIfEmpty(-1).Min();
    }

    private int InsertAt(Loads loads) {
        var wait = Analyse().FirstWait;
        if (wait < 0) wait = lines.Count;   // No wait - the end of the file
        // After the last toggle line before the wait.
        var anchor = loads.Toggles.Where(e => e.Line < wait).Select(e => e.Line).DefaultIfEmpty(-1).Max();
        if (loads.IsAddons) {                // An addon belongs with the addons.
            anchor = Math.Max(anchor, AddonsLine());
            // With no toggle line and no addons load, the addon goes right before the first wait,
            // or at the end of the file.
            return anchor < 0 ? wait : anchor + 1;
        }
        if (anchor >= 0) return anchor + 1;
        // This is the first line that is neither blank nor a comment, so leading comment lines
        // stay on top.
        var first = lines.FindIndex(l => l.Text.TrimEnd('\r') is [_, ..] text && text[0] != '#');
        return Math.Min(first < 0 ? lines.Count : first, wait);   // The top of the file - never past the wait
    }

    /// <summary>
    /// A name that can be written on a load line: 1 to 128 printable ASCII characters, with no space, <c>"</c>, <c>#</c>,
    /// <c>%</c> or <c>;</c>.
    /// </summary>
    private static bool ValidName(string name) =>
        name is [_, ..] and { Length: <= 128 }
        && name.All(c => c > ' ' && c <= '~' && c != '"' && c != '#' && c != '%' && c != ';');

    private void Edit(int index, string text) {
        lines[index] = lines[index] with { Text = text };
        Changed = true;
        analysis = null;
    }

    /// <summary>
    /// Inserts a line with the file's own line ending. At the end of a file whose last line has no ending, that line gets one
    /// and the new line takes its place as the last.
    /// </summary>
    private void Insert(int index, string text) {
        // The first line ending in the file is reused; a file with none gets CRLF.
        var ending = lines.Select(l => l.Ending).FirstOrDefault(e => e.Length > 0) ?? "\r\n";
        if (index == lines.Count && index > 0 && lines[index - 1].Ending.Length == 0) {
            var last = lines[index - 1];
            // A last line without an ending can still end in '\r', since Split only breaks on
            // '\n'. Dropping that '\r' stops "abc\r" becoming "abc\r\r\n".
            lines[index - 1] = new Line(ending == "\r\n" ? last.Text.TrimEnd('\r') : last.Text, ending);
            lines.Add(new Line(text, "")); 
        } else lines.Insert(index, new Line(text, ending));
        Changed = true;
        analysis = null;
    }
    #endregion

    #region Lines

    private static List<(string Text, string Ending)> Split(string text) {
        var list = new List<(string, string)>();
        var start = 0;
        while (start < text.Length) {
            var newline = text.IndexOf('\n', start);
            if (newline < 0) { list.Add((text[start..], "")); break; }
            // For "a\r\nb\nc" this gives ("a","\r\n"), ("b","\n"), ("c",""). A trailing newline
            // adds no empty line, and empty text gives no lines.
            var end = newline > start && text[newline - 1] == '\r' ? newline - 1 : newline;
            list.Add((text[start..end], text[end..(newline + 1)]));
            start = newline + 1;
        }
        return list;
    }
    #endregion
}
