using System.Text;
using Provenance.Common.Hook;
using Provenance.Common.IO;

namespace Provenance.Common.Social;

/// <summary>
/// One profile's private messages, in the order they came: lines from PlayOnline, lines sent from here
/// and from the game, notices and notes.
///
/// Kept in the messages folder as an encrypted base file (<c>{profileId}.dat</c>); each save after it
/// goes on the journal (<c>{profileId}.journal.dat</c>) as a batch against the base's hash, until the
/// journal is full or lines are deleted and the base is written whole again. The keys of deleted lines
/// PlayOnline still holds are kept apart (<c>{profileId}.deleted.dat</c>), so a capture that brings
/// them again doesn't put them back.
/// </summary>
public sealed class ChatStore
{
    public static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("Provenance PlayOnline chat log v1");
    private static readonly byte[] DeletedEntropy = Encoding.ASCII.GetBytes("Provenance PlayOnline chat log deleted v1");

    private readonly List<ChatEntry> _entries = [];
    /// <summary>Each entry's place in <see cref="_entries"/> by its key.</summary>
    private readonly Dictionary<string, int> _at = new(StringComparer.Ordinal);
    /// <summary>Deleted lines' keys, with the time of each line.</summary>
    private readonly Dictionary<string, long> _deleted = new(StringComparer.Ordinal);
    private readonly EncryptedJsonFile<List<ChatEntry>>? _file;
    private readonly EncryptedJsonFile<Dictionary<string, long>>? _deletedFile;
    private readonly ChatJournal? _journal;

    /// <summary>How many entries the files hold; entries past it go in the next batch as added.</summary>
    private int _savedCount;
    /// <summary>The places below <see cref="_savedCount"/> changed since the last save.</summary>
    private readonly HashSet<int> _changed = [];
    /// <summary>Lines went, so no batch can say it: the next save writes the base whole.</summary>
    private bool _rewrite;
    private bool _deletedDirty;
    private bool _closed;
    private DateTime _savedAt;

    /// <param name="root">Where messages live; null is the messages folder under <see cref="AppPaths.UserData"/>, and without that nothing persists.</param>
    public ChatStore(string profileId, string? root = null)
    {
        ProfileId = profileId;
        root ??= AppPaths.UserData is { } user ? Path.Combine(user, "messages") : null;
        if (root is null)
            return;

        _file = new(Path.Combine(root, profileId + ".dat"), Entropy, "Messages");
        _deletedFile = new(Path.Combine(root, profileId + ".deleted.dat"), DeletedEntropy, "Messages");
        _journal = new ChatJournal(Path.Combine(root, profileId + ".journal.dat"));
        _entries.AddRange(_file.Load() ?? []);
        // Batches written against another base (or none) are left out and cut off.
        _journal.Replay(_file.Hash ?? "", _entries);
        foreach (var (key, time) in _deletedFile.Load() ?? [])
            _deleted[key] = time;
        _savedCount = _entries.Count;
        Index();
    }

    public string ProfileId { get; }

    /// <summary>Counts every change; <see cref="SavedVersion"/> is the one the files hold.</summary>
    public int Version { get; private set; }

    public int SavedVersion { get; private set; }

    /// <summary>Raised after each save that reached the disk.</summary>
    public event Action? Saved;

    public IReadOnlyList<ChatEntry> Entries => _entries;

    /// <summary>How long a line may wait to be sent, with this many queued before it.</summary>
    public static TimeSpan SendExpiry(int queued) => HookLimits.MailInFlight * (1 + queued);

    /// <summary>A line still on its way can't be deleted; everything else can.</summary>
    public static bool CanDelete(ChatEntry e) => !(e.Outgoing && e.State is "sending" or "queued");

    public int Unread => _entries.Count(e => !e.Outgoing && !e.Read);

    public int UnreadFrom(string name, string key) => _entries.Count(e => !e.Outgoing && !e.Read && e.IsWith(name, key));

    /// <summary>The time and seq of the newest unread line from this person; (0, 0) without one.</summary>
    public (long Wall, long Id) NewestUnread(string name, string key) =>
        _entries.Where(e => !e.Outgoing && !e.Read && e.IsWith(name, key))
            .Select(e => (e.Time, e.Seq)).DefaultIfEmpty().Max();

    /// <summary>The conversation with one person, oldest first.</summary>
    public IEnumerable<ChatEntry> With(string name, string key) =>
        _entries.Where(e => e.IsWith(name, key)).OrderBy(e => e.Time);

    /// <summary>Everyone with lines here: one id per person (their key, or their name without case),
    /// their latest line, and every name they've had.</summary>
    public IEnumerable<(string Id, ChatEntry Entry, IReadOnlyCollection<string> Names)> Writers =>
        _entries.GroupBy(e => e.PeerKey.Length > 0 ? "k:" + e.PeerKey : "n:" + e.Peer.ToUpperInvariant())
            .Select(g => (g.Key, g.Last(),
                (IReadOnlyCollection<string>)g.Select(e => e.Peer).ToHashSet(StringComparer.OrdinalIgnoreCase)));

    /// <summary>Some line has no key for its person.</summary>
    public bool HasKeyless => _entries.Any(e => e.PeerKey.Length == 0);

    /// <summary>Gives the key to the lines with this name and no key.</summary>
    public bool Adopt(string name, string key)
    {
        var changed = false;
        for (var i = 0; i < _entries.Count; i++)
            if (_entries[i].PeerKey.Length == 0 && string.Equals(_entries[i].Peer, name, StringComparison.OrdinalIgnoreCase))
                changed |= Put(i, _entries[i] with { PeerKey = key });
        return changed;
    }

    /// <summary>The name last seen with a key, "" when none.</summary>
    public string NameFor(string key) =>
        key.Length == 0 ? "" : _entries.LastOrDefault(e => e.PeerKey == key)?.Peer ?? "";

    /// <summary>Marks what came from this person read; the keys of the lines it marked.</summary>
    public IReadOnlyList<string> MarkRead(string name, string key)
    {
        var marked = new List<string>();
        for (var i = 0; i < _entries.Count; i++)
            if (_entries[i] is { Outgoing: false, Read: false } e && e.IsWith(name, key) && Put(i, e with { Read = true }))
                marked.Add(e.Key);
        return marked;
    }

    /// <summary>Whether the line with this key came to me and has been read.</summary>
    public bool IsReadChat(string key) => At(key) is { Outgoing: false, Read: true };

    /// <summary>Takes in a chat line from PlayOnline; true only when it's new. A line already here
    /// only takes the read mark it comes with. My own line, sent from elsewhere, goes in as sent.</summary>
    public bool MergeIncoming(PolMessage m)
    {
        if (!m.IsChat || !m.HasBody)
            return false;
        if (_at.TryGetValue(m.Key, out var i))
        {
            if (m.Read && !_entries[i].Read)
                Put(i, _entries[i] with { Read = true });
            return false;
        }

        var to = NameFor(m.ToKey) is { Length: > 0 } known ? known : m.ToKey.Split('#')[0];
        return Add(new ChatEntry(m.Key, m.IsMe ? to : m.From, m.IsMe, m.Subject, m.Text, m.Time, m.IsMe || m.Read, m.State)
        {
            PeerKey = m.IsMe ? m.ToKey : m.FromKey,
            Seq = m.Seq,
            FromSlot = m.FromSlot,
            ToOther = m.ToKey.Length > 0 ? !m.ToMe : null,
            UserData = m.Key,
        });
    }

    /// <summary>Takes in a notice (an answer, a group's news) in the wording given; true when it's new.</summary>
    public bool MergeNotice(PolMessage m, string wording) =>
        Add(new ChatEntry(m.Key, m.From, false, m.Subject, wording, m.Time, m.Read, m.State)
        {
            PeerKey = m.FromKey,
            Seq = m.Seq,
            FromSlot = m.FromSlot,
            UserData = m.Key,
        });

    /// <summary>A line the game sent, under the addressee's name; true when it's new.</summary>
    public bool AddGameSent(string name, PolSentLine s) =>
        Add(new ChatEntry(s.Key, name, true, s.Subject, s.Text, s.Time, true, s.State)
        {
            PeerKey = s.ToKey,
            Seq = s.Seq,
            FromSlot = s.FromSlot,
            ToOther = s.ToOther,
            UserData = s.Key,
        });

    /// <summary>A line typed here, on its way under the token the send queue gives it.</summary>
    public void AddOutgoing(string name, string key, string text, string token) =>
        Add(new ChatEntry("out:" + token, name, true, "", text, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true, "sending")
        {
            PeerKey = key,
        });

    /// <summary>A line of Provenance's own in the conversation, read already.</summary>
    public void AddNote(string name, string key, string text) =>
        Add(new ChatEntry("note:" + ShortId.New(12), name, false, "", text, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true, "")
        {
            PeerKey = key,
        });

    /// <summary>
    /// Settles a line typed here. A line already sent or failed keeps its state; a time from PlayOnline
    /// takes the place of the one it was typed at, with its seq.
    /// </summary>
    public bool SetSendState(string token, string state, long time, long seq)
    {
        if (!_at.TryGetValue("out:" + token, out var i))
            return false;
        var e = _entries[i];
        var settled = e.State == "sent" || e.State.StartsWith("failed", StringComparison.Ordinal);
        return Put(i, e with
        {
            State = settled ? e.State : state,
            Time = time > 0 ? time : e.Time,
            Seq = time > 0 ? seq : e.Seq,
        });
    }

    public bool SetSendStates(IEnumerable<(string Token, string State)> states)
    {
        var changed = false;
        foreach (var (token, state) in states)
            changed |= SetSendState(token, state, 0, 0);
        return changed;
    }

    /// <summary>Where a line typed here went from, and whether to someone else.</summary>
    public bool SetSentFrom(string token, int fromSlot, bool toOther) =>
        _at.TryGetValue("out:" + token, out var i) && Put(i, _entries[i] with { FromSlot = fromSlot, ToOther = toOther });

    /// <summary>Whether a line sent from here or the game has this time, seq and slot.</summary>
    public bool SentAt(long time, long seq, int fromSlot) =>
        time > 0 && _entries.Any(e => e.Outgoing && e.Time == time && e.Seq == seq && e.FromSlot == fromSlot);

    /// <summary><see cref="SentAt"/> over the lines as they are now, for a run of lookups.</summary>
    public Func<long, long, int, bool> SentLines()
    {
        var sent = _entries.Where(e => e.Outgoing).Select(e => (e.Time, e.Seq, e.FromSlot)).ToHashSet();
        return (time, seq, fromSlot) => time > 0 && sent.Contains((time, seq, fromSlot));
    }

    /// <summary>A line of mine came back from PlayOnline, so it went: it reads as sent.</summary>
    public bool MarkReturned(long time, long seq, int fromSlot)
    {
        var changed = false;
        for (var i = 0; time > 0 && i < _entries.Count; i++)
            if (_entries[i] is { Outgoing: true } e && e.Time == time && e.Seq == seq && e.FromSlot == fromSlot)
                changed |= Put(i, e with { State = "sent" });
        return changed;
    }

    /// <summary>
    /// Lines typed here that are still on their way after <paramref name="after"/>, but for those the
    /// send queue still holds, can't be known to have gone: they read as unconfirmed.
    /// </summary>
    public bool ExpireSending(TimeSpan after, IReadOnlySet<string>? pending)
    {
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)after.TotalSeconds;
        var changed = false;
        for (var i = 0; i < _entries.Count; i++)
            if (_entries[i] is { Outgoing: true, State: "sending" or "queued" } e && e.Time <= cutoff
                && pending?.Contains(e.Key) != true)
                changed |= Put(i, e with { State = "unconfirmed" });
        return changed;
    }

    /// <summary>Drops a line that failed to send; true when it went.</summary>
    public bool RemoveFailed(string key)
    {
        if (At(key) is not { Failed: true })
            return false;
        Remove([key]);
        return true;
    }

    /// <summary>Deletes one line that may be deleted; true when it went.</summary>
    public bool Delete(string key) => DeleteKeys([key]) == 1;

    /// <summary>Deletes the lines with these keys that may be deleted, keeping the keys of those
    /// PlayOnline holds; how many went.</summary>
    public int DeleteKeys(IEnumerable<string> keys)
    {
        var gone = keys.Select(At).OfType<ChatEntry>().Where(CanDelete).ToList();
        foreach (var e in gone.Where(e => e.UserData.Length > 0))
        {
            _deleted[e.Key] = e.Time;
            _deletedDirty = true;
        }
        return Remove(gone.Select(e => e.Key).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>Forgets deleted lines older than <paramref name="before"/>: PlayOnline no longer
    /// holds anything that old to bring them back.</summary>
    public void PruneDeleted(long before)
    {
        foreach (var key in _deleted.Where(d => d.Value < before).Select(d => d.Key).ToList())
        {
            _deleted.Remove(key);
            _deletedDirty = true;
        }
    }

    /// <summary>Saves when something changed and the last save is <see cref="SaveEvery"/> ago.</summary>
    public void SaveIfDue(DateTime now)
    {
        if (Dirty && now - _savedAt >= SaveEvery)
        {
            _savedAt = now;
            Save();
        }
    }

    /// <summary>Saves whatever is pending without waiting for the interval.</summary>
    public void Flush()
    {
        if (Dirty)
            Save();
    }

    /// <summary>After this nothing is saved: the profile is going.</summary>
    public void Discard() => _closed = true;

    private bool Dirty => !_closed && (Version != SavedVersion || _deletedDirty);

    private bool Save()
    {
        // Without a folder nothing persists, so every version counts as kept.
        if (_file is null || _journal is null || _deletedFile is null)
        {
            SavedVersion = Version;
            Saved?.Invoke();
            return true;
        }
        if (_deletedDirty && !_deletedFile.Save(_deleted))
            return false;
        _deletedDirty = false;

        var version = Version;
        if (_rewrite || _journal.Full || _file.Hash is null)
        {
            if (!_file.Save(_entries))
                return false;
            // The journal's batches were written against the old base; an unreadable one is kept aside.
            _journal.MakeWay();
            _journal.Reset();
        }
        else if (!_journal.Append(new ChatJournal.Batch(_file.Hash, _savedCount,
                     _changed.ToDictionary(i => i, i => _entries[i]), _entries.Skip(_savedCount).ToList())))
            return false;

        _savedCount = _entries.Count;
        _changed.Clear();
        _rewrite = false;
        SavedVersion = version;
        Saved?.Invoke();
        return true;
    }

    private ChatEntry? At(string key) => _at.TryGetValue(key, out var i) ? _entries[i] : null;

    private void Index()
    {
        _at.Clear();
        for (var i = 0; i < _entries.Count; i++)
            _at[_entries[i].Key] = i;
    }

    /// <summary>Adds a line unless one with its key is here or was deleted.</summary>
    private bool Add(ChatEntry e)
    {
        if (_at.ContainsKey(e.Key) || _deleted.ContainsKey(e.Key))
            return false;
        _at[e.Key] = _entries.Count;
        _entries.Add(e);
        Version++;
        return true;
    }

    private bool Put(int i, ChatEntry next)
    {
        if (_entries[i] == next)
            return false;
        _entries[i] = next;
        if (i < _savedCount)
            _changed.Add(i);
        Version++;
        return true;
    }

    private int Remove(IReadOnlyCollection<string> keys)
    {
        var count = _entries.RemoveAll(e => keys.Contains(e.Key));
        if (count == 0)
            return 0;
        // Places moved, so no batch can name them: the base is written whole next.
        _rewrite = true;
        _changed.Clear();
        Index();
        Version++;
        return count;
    }
}
