/*
 * Holds each group's entries in memory and persists them all to one encrypted file per profile,
 * which the constructor loads. Add appends and trims to the newest KeepPerGroup entries, then
 * saves at most once per SaveEvery. Delete and Clear save at once, and Flush writes anything still
 * pending. After Discard nothing is marked dirty or saved again. Without a root or UserData,
 * nothing persists.
 */
using System.Text;
using Provenance.Common.Hook;
using Provenance.Common.IO;

namespace Provenance.Common.Social;

/// <summary>One group's line as Provenance keeps it.</summary>
public sealed record GroupChatEntry(string Id, long Time, string Name, string Text, bool Me)
{
    /// <summary>
    /// Time holds Unix seconds, shown in local time.
    /// </summary>
    public DateTimeOffset When => DateTimeOffset.FromUnixTimeSeconds(Time).ToLocalTime();

    public static GroupChatEntry Mine(string name, string text)
        => new(HookFiles.NewToken(), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), name, text, true);

    /// <summary>A line from the DLL's file; one with no timestamp gets Provenance's clock.</summary>
    public static GroupChatEntry From(GroupChatLine l)
        => new(HookFiles.NewToken(), l.Time > 0 ? l.Time : DateTimeOffset.UtcNow.ToUnixTimeSeconds(), l.Name, l.Text, l.Me);
}

/// <summary>
/// Encrypted group chat (<c>{profileId}.groups.dat</c>), by group name. Each
/// group keeps its own 1000 lines.
/// </summary>
public sealed class GroupChatLog
{
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("Provenance PlayOnline group chat log v1");
    public const int KeepPerGroup = 1000;
    public static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);

    public string ProfileId { get; } = "";
    private readonly EncryptedJsonFile<Dictionary<string, List<GroupChatEntry>>>? _file;
    /// <summary>
    /// Case-insensitive, so "Ops" and "OPS" share one list.
    /// </summary>
    private readonly Dictionary<string, List<GroupChatEntry>> _groups = new(StringComparer.OrdinalIgnoreCase);
    private bool _dirty, _closed;
    private DateTime _savedAt;

    /// <param name="root">Where messages live; null is the messages folder under <see cref="AppPaths.UserData"/>, and without that nothing persists.</param>
    public GroupChatLog(string profileId, string? root = null)
    {
        ProfileId = profileId;
        if (root == null)
        {
            // Leaving _file null makes every Save return false.
            if (AppPaths.UserData == null) return;              // nothing persists
            root = Path.Combine(AppPaths.UserData, "messages");
        }
        _file = new(Path.Combine(root, profileId + ".groups.dat"), Entropy, "Group chat log", true);
        // Loaded groups are copied into _groups to keep its case-insensitive lookup; a null load
        // leaves the log empty.
        if (_file.Load(wait: true) is { } groups)
            foreach (var (group, lines) in groups) _groups[group] = lines;
    }

    /// <summary>
    /// An unknown group gets a fresh empty list that is not stored.
    /// </summary>
    public IReadOnlyList<GroupChatEntry> Lines(string group) => _groups.TryGetValue(group, out var l) ? l : new List<GroupChatEntry>();
    /// <summary>
    /// Once closed, setting true has no effect.
    /// </summary>
    public bool Dirty { get => _dirty; private set => _dirty = value && !_closed; }

    public void Add(string group, IEnumerable<GroupChatEntry> lines)
    {
        if (!_groups.TryGetValue(group, out var mine)) _groups[group] = mine = [];
        int before = mine.Count;
        mine.AddRange(lines);
        if (mine.Count == before) return;                       // a redelivery changed nothing
        // Drops the oldest from the front: 990 held plus 20 added is 1010, so the first 10 go.
        if (mine.Count > KeepPerGroup) mine.RemoveRange(0, mine.Count - KeepPerGroup);
        Dirty = true;
        SaveIfDue(DateTime.UtcNow);
    }

    /// <summary>
    /// _savedAt starts at DateTime.MinValue, so the first call is due. After a save at t=0, an Add
    /// at t=2 stays dirty until a later due call or Flush.
    /// </summary>
    public void SaveIfDue(DateTime now) { if (Dirty && now - _savedAt >= SaveEvery) { _savedAt = now; Save(); } }
    public void Flush() { if (Dirty) Save(); }

    /// <summary>Remove one line or several; true only when something went.</summary>
    public bool Delete(string group, string id) => Delete(group, [id]);
    public bool Delete(string group, IReadOnlyCollection<string> ids)
    {
        // False when the group is unknown or no id matched.
        if (!_groups.TryGetValue(group, out var lines) || lines.RemoveAll(e => ids.Contains(e.Id)) == 0) return false;
        Dirty = true;
        Save();
        return true;
    }

    public bool Clear(string group)
    {
        if (!_groups.Remove(group)) return false;
        Dirty = true;
        Save();
        return true;
    }

    public void Discard() { _closed = true; _dirty = false; }

    public bool Save()
    {
        // On failure Dirty stays true, so Flush or a later SaveIfDue tries again.
        if (_file == null || _closed || !_file.Save(_groups)) return false;
        Dirty = false;
        _savedAt = DateTime.UtcNow;
        return true;
    }
}
