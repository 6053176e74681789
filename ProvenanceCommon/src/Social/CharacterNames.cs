namespace Provenance.Common.Social;

using System.Text.Json;
using Provenance.Common.Security;
using Serilog;

/// <summary>
/// The names of characters, learned as they're seen -- one shared file,
/// read again whenever its length or when it was written has changed, with
/// names already known kept.  Saving merges with what's in the file, so
/// nothing is deleted from it.
/// </summary>
public sealed class CharacterNames {
    /// <summary>
    /// A file saved under any other version reads as empty.
    /// </summary>
    const int Version = 1;
    readonly Dictionary<string, KnownCharacter?> _known = new(StringComparer.Ordinal);
    readonly string? _path;
    (DateTime Modified, long Length) _fileWas;

    /// <summary>Letters only -- keeps anything hostile away from the
    /// character file the hook's chat capture reads in the game.</summary>
    static readonly System.Text.RegularExpressions.Regex Plain
        = new("^[A-Za-z]{1,15}\\z");

    /// <summary>The text the game's side reads: every world's id and name,
    /// then at most 5,000 characters by world and id, with letters-only
    /// names.</summary>
    internal static string HookText(IEnumerable<KeyValuePair<string, KnownCharacter?>> known) {
        var sb = new System.Text.StringBuilder();
        foreach (var (id, name) in FfxiWorlds.All)
            sb.Append("w ").Append(id).Append(' ').Append(name).Append('\n');
        int n = 0;
        foreach (var (key, c) in known) {
            // Only keys of the form "world:id", both numbers, go to the game; others are skipped.
            var parts = key.Split(':');
            if (parts.Length != 2 || !uint.TryParse(parts[0], out var w) || !ulong.TryParse(parts[1], out var i))
                continue;
            // A looked-up name is preferred over one heard.
            var name = c?.Name.Length > 0 ? c.Name : c?.Heard;
            if (name == null || !Plain.IsMatch(name)) continue;
            // Only lines written count, so skipped keys don't use up the 5,000.
            if (++n > 5000) break;   // no more characters than that
            // The id goes out as low then high 32 bits: world 5 with id 0x100000002 gives "c
            // 00000005 00000002 00000001 Name".
            sb.Append($"c {w:x8} {(uint)i:x8} {(uint)(i >> 32):x8} {name}\n");
        }
        return sb.ToString();
    }

    void TellHook() {
        // Only the copy that's meant to tell the game writes its file.
        if (!_forHook) return;
        // A failed write is only logged; the names stay in memory.
        try { Provenance.Common.Hook.HookFiles.WriteShared("provenance.characters", HookText(_known)); }
        catch (Exception x) { Log.Warning("Character names: {Line}", "the names for the game's chat lines couldn't be written "
            + $"({x.GetType().Name}: {x.Message})"); }
    }

    public CharacterNames(string? path = null, bool forHook = false) {
        // The default instance, with no path given, always writes for the game.
        _forHook = forHook || path == null;
        if (path == null) {
            // With no user data folder, _path stays null: nothing is loaded, saved or written for
            // the game.
            if (AppPaths.UserData is not { } d) return;
            path = Path.Combine(d, "characters.json");
        }
        _path = path;
        Load();
        TellHook();   // the game gets the names known so far
    }

    readonly bool _forHook;

    /// <summary>How many characters are known about.</summary>
    public int Count => _known.Count;

    public KnownCharacter? Get(string key)
        => _known.TryGetValue(key, out var c) ? c : null;

    /// <summary>Remembers something known about a character, so their record
    /// doesn't have to be asked about again straight away -- a name heard
    /// before is kept where what's just come in doesn't have one.  Saved to
    /// the file once it has changed.</summary>
    public void Remember(string key, KnownCharacter c) {
        var was = Get(key);
        if (c.Heard.Length == 0 && was?.Heard is { Length: > 0 })
            c = c with { Heard = was.Heard };   // kept from before
        // Record equality compares every field, so an unchanged fact saves nothing.
        if (c == was) return;
        _known[key] = c;
        Save();
    }

    /// <summary>Takes in a name heard from elsewhere -- letters only, and
    /// only where no name is known and it isn't the one already heard.</summary>
    public bool Learn(string key, string name) {
        if (name is null || !Plain.IsMatch(name)) return false;
        var was = Get(key);
        // A looked-up name always wins, and the same heard name again changes nothing.
        if (was?.Name is { Length: > 0 } || was?.Heard == name) return false;
        Remember(key, (was ?? new KnownCharacter("")) with { Heard = name });
        return true;
    }

    /// <summary>Reads the file again where it has changed since it was last
    /// seen.</summary>
    public void Refresh() {
        if (Load()) TellHook();   // new names: pass them on to the game
    }

    /// <returns>Whether any names were taken in that weren't known
    /// before.</returns>
    bool Load() {
        if (_path == null) return false;
        var fi = new FileInfo(_path);
        // A missing file gives the default stamp, so it's looked at again only once it appears.
        var now = fi.Exists
            ? (fi.LastWriteTimeUtc, fi.Length)
            : default((DateTime, long));
        if (now == _fileWas) return false;   // the same file; nothing to look at
        _fileWas = now;
        var went = _known.Count;
        try {
            foreach (var (key, c) in Read(_path))
                _known.TryAdd(key, c);
        } catch (Exception x) when (x is IOException or UnauthorizedAccessException) {
            _fileWas = default;   // couldn't be read just now: looked at again next time
        }
        var came = _known.Count;
        return came != went;
    }

    /// <summary>Turns the game's answer to a lookup -- <c>done</c> with a
    /// name shown or private, <c>failed:-5324</c> (private) or
    /// <c>failed:no profile</c> (not found) -- into what's to be kept about
    /// it.  Anything else gives null.</summary>
    public static KnownCharacter? FromAnswer(string state, PolCharacterLookup? r) => state switch {
        "done" when r is { NameState: ProfileFieldState.Shown, Name.Length: > 0 }
            => new KnownCharacter(r.Name),
        "done" when r?.NameState == ProfileFieldState.Private
            => new KnownCharacter("", "private"),
        "failed:-5324" => new KnownCharacter("", "private"),
        "failed:no profile" => new KnownCharacter("", "not found"),
        _ => null,
    };

    /// <summary>What a profile read tells: the name where it's shown, or
    /// that it's private.  Null where nothing's known either way, so a
    /// failed read never wipes what was already known.</summary>
    public static KnownCharacter? FromProfile(PolFfxiProfile r) {
        if (r is { NameState: ProfileFieldState.Shown, Name.Length: > 0 })
            return new KnownCharacter(r.Name);
        if (r.NameState == ProfileFieldState.Private)
            return new KnownCharacter("", "private");
        return null;
    }

    static Dictionary<string, KnownCharacter?> Read(string path) {
        try {
            // A file over 4 MiB reads as empty.
            if (!File.Exists(path) || new FileInfo(path).Length > 4 * 1024 * 1024)   // past what anyone would make
                return new();
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
            if (s?.Version != Version) return new();
            // Null records are dropped and missing fields become "", so readers get no null
            // strings.
            return s.Characters.Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => (KnownCharacter?)(kv.Value! with {
                    Name = kv.Value.Name ?? "", Why = kv.Value.Why ?? "",
                    Heard = kv.Value.Heard ?? "" }), StringComparer.Ordinal);
        } catch (Exception x) when (x is IOException and not FileNotFoundException or UnauthorizedAccessException) {
            throw;   // there but held just now: Save mustn't write over it
        } catch { return new(); }   // a damaged file gives nothing
    }

    void Save() {
        if (_path == null) return;
        // Lock gives null where the lock file can't be made; using accepts null, and the save goes
        // ahead.
        using var _ = Lock(_path + ".lock");
        try {
            var fromdisk = Read(_path);
            // For a key in both, memory wins; keys only in the file are kept, so one copy's save
            // never drops another's names.
            foreach (var (k, v) in _known) fromdisk[k] = v;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            Provenance.Common.IO.AtomicFile.Write(_path, JsonSerializer.Serialize(new Saved {
                Version = Version, Characters = fromdisk }));
            // Keys another copy saved are taken in here too.
            foreach (var (k, v) in fromdisk) _known.TryAdd(k, v);
            // Stamping this write stops the next Load reading it back as a change.
            var fi = new FileInfo(_path); _fileWas = (fi.LastWriteTimeUtc, fi.Length);
            TellHook();
        } catch (Exception x) {
            // The change stays in memory and goes out with the next save.
            Log.Warning("Character names: {Line}", $"{Path.GetFileName(_path)} couldn't be saved "
                + $"({x.GetType().Name}: {x.Message})");
        }
    }

    static IDisposable? Lock(string path) {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); return AdminLock.TryAcquireFile(path, TimeSpan.FromSeconds(2)); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return null; }
    }

    sealed class Saved {
        public int Version { get; set; }
        public Dictionary<string, KnownCharacter?> Characters { get; set; } = [];
    }
}

/// <summary>What's known about one character: their name where it's known;
/// why it isn't ("private" or "not found"); and a name heard from
/// elsewhere.</summary>
public sealed record KnownCharacter(string Name, string Why = "", string Heard = "");
