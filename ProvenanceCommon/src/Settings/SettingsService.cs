using System.Text.Json;
using System.Text.Json.Nodes;
using Provenance.Common.IO;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Settings;

/// <summary>
/// Loads and saves <see cref="LauncherSettings"/> as JSON in the user's <c>%AppData%</c>.
/// </summary>
public sealed partial class SettingsService : ISettingsService
{
    private readonly string _path;

    private const int ReadTries = 5;
    private const int ReadRetryDelay = 300;
    private bool _saveFailedRaised;

    /// <summary>
    /// The saved file could not be read, for a reason other than its not existing. Writing the file is then given up on:
    /// rewriting it would lose the settings it holds.
    /// </summary>
    private bool _unreadable;
    /// <summary>
    /// Also null after a detection that found nothing, so DetectedRegion goes back to the files on
    /// every ask until one is found.
    /// </summary>
    private PolRegion? _region;

    /// <summary>The settings as this copy last wrote or loaded them, to tell its own changes from another copy's.</summary>
    private JsonObject _known;

    public LauncherSettings Current { get; private set; }

    /// <summary>
    /// Runs <paramref name="run"/> directly when there is no owner thread or it is the one this was called from,
    /// otherwise hands it to the owner.
    /// </summary>
    public void OnOwnerThread(Action run)
    {
        var owner = _owner;
        // Runs inline on the owner's own context, since Post would only queue it and its effect
        // would come after the caller's next lines.
        if (owner is null || SynchronizationContext.Current == owner)
        {
            run();
            return;
        }

        // Post only queues it: this returns before run has run.
        owner.Post(_ => run(), null);
    }

    /// <summary>Raised when the file can't be written. Not raised again until the next save that writes cleanly, so the
    /// message shows once per stretch of failures.</summary>
    public event Action<string>? SaveFailed;

    /// <summary>
    /// Why the saved settings could not be used, in a form worth showing someone: the file was there but couldn't be read
    /// or understood, so the defaults are used instead. Null when the file loaded fine or was simply missing (a first start).
    /// </summary>
    public string? LoadProblem { get; private set; }

    /// <summary>
    /// Why the settings couldn't be saved, in a form worth showing someone. Null while the last save worked, or when an
    /// unreadable file is being protected (see <see cref="WriteFile"/>).
    /// </summary>
    public string? SaveProblem { get; private set; }

    /// <summary>
    /// The install's own region, detected from the PlayOnline files and cached until <see cref="RedetectRegion"/>.
    /// Null means there are no PlayOnline files to look at.
    /// </summary>
    public PolRegion? DetectedRegion => _region ??= PolPaths.TryAutoDetectRegion();

    /// <summary>Look the region up again next time <see cref="DetectedRegion"/> is asked for it, for when the files behind
    /// it may have changed.</summary>
    public void RedetectRegion() => _region = null;

    /// <summary>Record the region just worked out, so asking again doesn't go back to the files.</summary>
    internal void SetDetectedRegion(PolRegion region) => _region = region;

    /// <summary>
    /// With no UserData folder the path is relative, so it resolves against the process's current
    /// directory.
    /// </summary>
    public static string DefaultPath
        => Path.Combine(AppPaths.UserData ?? "Provenance", "settings.json");

    public SettingsService() : this(DefaultPath) { }

    internal SettingsService(string path) : this(path, null) { }

    public SettingsService(string path, SynchronizationContext? owner)
    {
        _owner = owner;
        // The folder is made up front, so the first save has somewhere to write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _path = path;
        Current = Load();
        // This is the baseline Merge compares against: on the first save, only settings that
        // differ from what was loaded count as this copy's changes.
        _known = Node(Current);
    }

    private readonly SynchronizationContext? _owner;

    private LauncherSettings Load()
    {
        if (!File.Exists(_path))
        {
            // Not an error: a fresh install has no settings file, and the defaults FirstStart returns are the right ones.
            Log.Information("No settings.json, starting as a new install");
            return LauncherSettings.FirstStart();
        }

        string json;
        try
        {
            // HoldLock gives null when the lock can't be had. using accepts null, so the read then
            // goes ahead unlocked.
            using var _ = HoldLock();
            json = ReadText();
        }
        catch (FileNotFoundException)
        {
            // Removed while we waited for the lock.
            return LauncherSettings.FirstStart();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file was there the whole time, just couldn't be read. Don't shadow it with defaults: the next save would
            // rewrite over it and lose every setting the user had put in.
            Log.Warning(ex, "Could not read settings.json, leaving it as it is");
            // From here on WriteFile returns false without touching the file.
            _unreadable = true;
            LoadProblem = $"Provenance couldn't read your settings file ({_path}), so it started with the default settings. "
                        + "It won't save over the file, so changes you make this time won't be kept. "
                        + "Close anything else using it and start Provenance again.";
            return LauncherSettings.FirstStart();
        }

        Exception? parseError = null;
        try
        {
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(json);
            // A file holding only JSON null deserialises to null and is treated as damaged, like
            // one that throws.
            if (loaded is not null) return loaded;
        }
        catch (Exception ex)
        {
            parseError = ex;
        }
        // Go with the defaults instead of failing to start over a settings file.
        Log.Warning(parseError, "Could not parse settings.json, falling back to defaults");
        // A damaged file isn't protected the way an unreadable one is: the next save replaces it,
        // so this copy is where its contents survive. Each damaged load overwrites the last copy.
        var kept = _path + ".bad";
        bool keptCopy;
        try { File.Copy(_path, kept, overwrite: true); keptCopy = true; }
        catch { keptCopy = false; }
        LoadProblem = "Provenance couldn't read your settings file, so it started with the default settings. "
                    + (keptCopy ? $"There's a copy of the old file at {kept}." : "Provenance couldn't keep a copy of it.");
        return LauncherSettings.FirstStart();
    }

    public bool Save(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Set before writing, so the program uses these settings even when the write fails. Write
        // may raise LastHomeSlot on this same object, which Current then shows.
        Current = settings;
        return Write(settings);
    }

    /// <summary>Apply a change to the settings, safely against a copy of Provenance that's open elsewhere on this machine:
    /// take the saved file's settings as they are now, change those, and write them back. This copy's own settings change
    /// too, so Provenance acts on the change even when the file can't be saved.</summary>
    public void SaveChange(Action<LauncherSettings> change)
    {
        // Apply the change to this copy's settings first, so the program acts on it even when saving the file doesn't happen.
        change(Current);
        // change runs up to three times on different objects: Current, the file's settings and a
        // copy of the last-known ones. It must set values rather than toggle or add to them. The
        // lock is held from reading the file to writing it, so another copy can't save in between;
        // because it's reentrant, the nested takes below join it.
        using var _ = HoldLock();
        if (!File.Exists(_path))
        {
            // Nothing to bring along: the change is simply this copy's set of settings.
            Write(Current);
            return;
        }

        // This thread already holds the lock, so ReadSaved gets it at once. Null here means the
        // file is gone or didn't parse, or the outer take failed and the half-second wait ran out
        // too.
        var saved = ReadSaved();
        if (saved is not null)
        {
            // Write what the saved file holds now, plus this change.
            var before = Node(saved);
            change(saved);
            var settings = Node(saved);
            // An unchanged file isn't rewritten. A failed write leaves _known as it was, so
            // Current's change still differs from it and the next save carries it.
            if (!JsonNode.DeepEquals(before, settings) && !WriteFile(settings, before))
                return;
            // What this copy last knew of the file takes the change too, so a later save doesn't count it as undone.
            var reloaded = _known.Deserialize<LauncherSettings>(JsonOptions)!;
            change(reloaded);
            _known = Node(reloaded);
            return;
        }
        // The file was unreadable or damaged at startup, so Current is what goes in; for an
        // unreadable one WriteFile still declines.
        if (LoadProblem is not null)
        {
            // The file couldn't be used at startup; what this copy has (and the change) is the one thing that can go in it.
            Write(Current);
            return;
        }
        // Nothing is written: the file loaded at startup, so writing Current whole could replace
        // settings another copy has since saved.
        Log.Warning("settings.json couldn't be read again, so a change is only kept until Provenance closes");
    }

    private bool Write(LauncherSettings settings)
    {
        using var _ = HoldLock();
        var saved = ReadSaved();
        if (saved is not null)
        {
            // Another copy of Provenance on this machine can have moved the last home slot given out since this copy took its
            // settings: keep the higher of the two, unless this copy moved it itself since it last wrote or loaded them.
            if (saved.LastHomeSlot > settings.LastHomeSlot
                && JsonNode.DeepEquals(Node(settings)["LastHomeSlot"], _known["LastHomeSlot"]))
                settings.LastHomeSlot = saved.LastHomeSlot;
        }

        var node = Node(settings);
        // What the file as found this time holds after this copy's changes are applied over it.
        var before = saved is null ? null : Node(saved);
        // With no readable file there is nothing to merge into, and this copy's settings go in
        // whole. Take a setting last known as 5: if it is 7 here and 5 in the file, the result is
        // 7; if it is still 5 here and 9 in the file, the result is 9.
        var merged = before is null ? node : Merge(node, _known, before);

        // A merge that leaves the file as it is skips the write but still counts as saved. With no
        // readable file, it always writes.
        if ((before is not null && JsonNode.DeepEquals(merged, before)) || WriteFile(merged, before))
        {
            // _known takes this copy's settings, not the merge. Values taken from the file then
            // still differ from Current's, while Current's equal _known, so the file's keep
            // winning on the next save instead of being undone.
            _known = node;
            return true;
        }
        return false;
    }

    /// <summary>Write <paramref name="settings"/> to the file; <paramref name="before"/> is what the file held, for the log.</summary>
    private bool WriteFile(JsonObject settings, JsonObject? before)
    {
        // An unreadable file is left alone rather than replaced, so the settings it holds aren't lost.
        if (_unreadable)
            return false;
        try
        {
            // Reentrant, so inside Write this only counts up on the thread's outer hold.
            using (HoldLock())
                AtomicFile.Write(_path, settings.ToJsonString(JsonOptions));
            SaveProblem = null;
            _saveFailedRaised = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save settings.json");
            // Only the first reason is kept, so a retry that fails for another cause can't swap the message out.
            SaveProblem ??= ex.Message;
            // Raised at most once per stretch of failures.
            if (!_saveFailedRaised)
            {
                _saveFailedRaised = true;
                SaveFailed?.Invoke(ex.Message);
            }
            return false;
        }
        // Kept in its own try, so a failure describing the change can't turn a finished write into
        // a false return.
        try { Log.Debug("Settings saved: {Changed:l}", SettingsDiff.Changed(before, settings)); }
        catch (Exception ex) { Log.Debug(ex, "Couldn't say what the settings save changed"); }
        return true;
    }

    /// <summary>Every setting of <paramref name="settings"/> as it's written to the file.</summary>
    private static JsonObject Node(LauncherSettings settings)
        => JsonSerializer.SerializeToNode(settings, JsonOptions)!.AsObject();

    /// <summary>
    /// What <paramref name="file"/> holds once <paramref name="mine"/> - this copy's settings - are applied over it:
    /// a setting this copy changed since <paramref name="was"/> takes this copy's value, any other takes the file's.
    /// The keyed lists (profiles, accounts, addon lists) merge entry by entry.
    /// </summary>
    private static JsonObject Merge(JsonObject mine, JsonObject? was, JsonObject file, bool lists = true)
    {
        var merged = new JsonObject();
        // Only this copy's property names go in, so a property that only the file has is dropped
        // from what's written.
        foreach (var (name, kept) in mine)
        {
            var wasValue = was?[name];
            // Inside an entry lists is false, so a list nested in an entry merges as one value. ""
            // marks a list held as an object keyed by property name.
            var key = !lists ? null : name switch
            {
                "Profiles" => "Id",
                "MultiAccounts" => "ProfileId",
                "WindowerAddonLists" => "",
                _ => null,
            };
            JsonNode? value;
            if (!file.TryGetPropertyValue(name, out var saved))
                value = kept; // not anywhere in the file
            else if (key is not null)
                value = MergeKeyed(kept, wasValue, saved, key); // a key list: each entry merged with its own counterpart
            else if (JsonNode.DeepEquals(kept, wasValue)) value = saved; // unchanged here: the file's value stands
            else value = kept; // changed this session: the new choice goes in
            // Cloned because a JsonNode can belong to only one parent; adding one still inside
            // mine or file throws.
            merged[name] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>
    /// One key list's entries, each merged with its own entry from what this copy last wrote (<paramref name="was"/>) and
    /// from the file as it stands now (<paramref name="file"/>). Where the shape isn't as expected, the list as a whole is
    /// this copy's when it changed it, otherwise the file's.
    /// </summary>
    private static JsonNode? MergeKeyed(JsonNode? mine, JsonNode? was, JsonNode? file, string key)
    {
        var mineEntries = Entries(mine, key);
        if (mineEntries is null || Entries(file, key) is not { } fileEntries)
            return !JsonNode.DeepEquals(mine, was) ? mine : file;
        // With no usable last-written list, every entry here counts as added this session, and the
        // file's others as added by the other copy.
        var wasEntries = Entries(was, key) ?? new OrderedDictionary<string, JsonNode?>();
        var merged = new Dictionary<string, JsonNode?>();
        foreach (var (id, kept) in mineEntries)
        {
            if (!wasEntries.TryGetValue(id, out var wasValue))
                merged[id] = kept; // added this session
            else if (fileEntries.TryGetValue(id, out var fileValue))
                merged[id] = kept is JsonObject keptObject && fileValue is JsonObject fileObject
                    ? Merge(keptObject, wasValue as JsonObject, fileObject, lists: false)
                    : (!JsonNode.DeepEquals(kept, wasValue) ? kept : fileValue); // changed this session, or not
            // in neither branch: removed by the other copy
        }
        // An entry that both the file and the last-written list have, but this copy doesn't, was
        // removed here, so it stays out.
        foreach (var (id, kept) in fileEntries)
            if (!wasEntries.ContainsKey(id) && !mineEntries.ContainsKey(id))
                merged[id] = kept; // added by the other copy
        // This copy's order stands when it reordered the entries it shares with what it last wrote; otherwise the file's does.
        var reordered = !mineEntries.Keys.Where(wasEntries.ContainsKey).SequenceEqual(wasEntries.Keys.Where(mineEntries.ContainsKey));
        string[] order = [.. (reordered ? mineEntries.Keys.Concat(fileEntries.Keys) : fileEntries.Keys.Concat(mineEntries.Keys))
            .Distinct().Where(merged.ContainsKey)];
        return key == ""
            ? new JsonObject(order.Select(id => new KeyValuePair<string, JsonNode?>(id, merged[id]?.DeepClone())))
            : new JsonArray(order.Select(id => merged[id]?.DeepClone()).ToArray<JsonNode?>());
    }

    /// <summary>A key list as an ordered dictionary in the order it's listed: an object's own properties
    /// (<paramref name="key"/> <c>""</c>), or each array entry by its <paramref name="key"/> string. Null where the shape
    /// isn't this, or an entry has no <paramref name="key"/> string, or several entries have the same one.
    /// </summary>
    private static OrderedDictionary<string, JsonNode?>? Entries(JsonNode? node, string key)
    {
        var entries = new OrderedDictionary<string, JsonNode?>();
        if (key == "")
        {
            if (node is not JsonObject map)
                return null;
            foreach (var (id, value) in map)
                entries.Add(id, value);
        }
        else
        {
            if (node is not JsonArray list)
                return null;
            foreach (var value in list)
            {
                // An id that isn't a JSON string, such as a number, also gives null, and the whole
                // list falls back.
                if (value is not JsonObject entry || entry[key] is not JsonValue id || !id.TryGetValue<string>(out var text) || !entries.TryAdd(text, value))
                    return null;
            }
        }
        return entries;
    }

    /// <summary>A per-user lock covering every read and write of the settings file, so a second copy of Provenance doesn't
    /// read it halfway through a replace. A save that can't take it within the timeout goes on without it.</summary>
    public IDisposable? HoldLock()
    {
        // Reentrant, so the nested takes in Write, WriteFile and ReadSaved on this thread count up
        // on one hold instead of waiting on it. An unset AdminLock.Dir throws from PathFor and
        // lands here, and the settings are then used without the lock.
        try { return AdminLock.TryAcquire(AdminLock.PerUser("settings"), TimeSpan.FromSeconds(3), reentrant: true); }
        catch (Exception ex) { Log.Warning(ex, "Could not take the settings lock; going on without it"); return null; }
    }

    /// <summary>The file as it is now, read under the same lock <see cref="Save"/> writes under, or null when the lock
    /// can't be taken within half a second, the file is missing, or it doesn't read as settings.</summary>
    public LauncherSettings? ReadSaved()
    {
        try
        {
            // A caller already holding the lock gets it at once through reentrancy. One that
            // doesn't gives up sooner than HoldLock and returns null instead of reading unlocked.
            using var heldLock = AdminLock.TryAcquire(AdminLock.PerUser("settings"), TimeSpan.FromMilliseconds(500), reentrant: true);
            if (heldLock is null || !File.Exists(_path)) return null;
            using var stream = SharedFile.OpenRead(_path);
            return JsonSerializer.Deserialize<LauncherSettings>(stream);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read settings.json again");
            return null;
        }
    }

    /// <summary>
    /// There's no naming policy, so properties keep their declared names, and Merge matches
    /// "Profiles", "MultiAccounts" and "WindowerAddonLists" by those names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
