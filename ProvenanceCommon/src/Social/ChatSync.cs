using Serilog;

namespace Provenance.Common.Social;

// One capture folded into the durable store: received lines and their read state, returned sends, stored send results,
// and the send queue. Acknowledgement is held in memory until the store is durably written; a crash before then
// re-captures the line and acknowledges it again.
public sealed class ChatSync
{
    private MailSendQueue _sends;
    readonly HashSet<int> _acked;
    readonly HashSet<int> _seenRequests;
    /// <summary>
    /// Once set, this instance never merges a stored capture again.
    /// </summary>
    bool _storeTaken;
    /// <summary>
    /// Each acknowledged Mid with the store version current when it was taken; TakeKept releases it
    /// once that version is saved.
    /// </summary>
    readonly List<(int Mid, int Version)> _held;
    (int Pid, int Version)? _storeDue;
    /// <summary>
    /// The process of the last Merge; a different one clears the per-process sets below.
    /// </summary>
    int? _pid;
    /// <summary>
    /// Thread key to the latest chat Mid, so an opened thread can become a read marker.
    /// </summary>
    readonly Dictionary<string, int> _mids;
    readonly HashSet<int> _toRead;

    public ChatSync(MailSendQueue sends)
    {
        _sends = sends;
        _acked = [];
        _seenRequests = [];
        _held = [];
        _mids = new Dictionary<string, int>(StringComparer.Ordinal);
        _toRead = [];
    }

    // Record that these threads were opened, to be read on the server soon.
    public void NoteRead(IEnumerable<string> keys)
    {
        foreach (var k in keys)
            if (_mids.TryGetValue(k, out var m))
                _toRead.Add(m);
    }

    // The read markers still to send; they leave the set when taken, and RequeueRead puts back those not sent.
    public IReadOnlyList<int> TakeRead()
    {
        // The set has already removed duplicates, and markers go out in ascending Mid order.
        var ms = _toRead.OrderBy(m => m).ToList();
        _toRead.Clear();
        return ms;
    }

    public void RequeueRead(IEnumerable<int> mids) => _toRead.UnionWith(mids);

    public bool IsAcked(int mid) => _acked.Contains(mid);

    public void MarkAcked(IEnumerable<int> mids) => _acked.UnionWith(mids);

    public void Unack(IEnumerable<int> mids)
    {
        foreach (var m in mids)
            _acked.Remove(m);
    }

    // One capture folded in: the stored lines first, then the live messages, so a line shown by both is one line.
    // Reports whether anything changed, the news to show, and the acknowledgements now durable.
    public ChatSyncResult Merge(ChatStore chat, PolSocialSnapshot snap, int? pid, bool blocked,
        IReadOnlyCollection<(string Name, string Key)> open, Func<PolMessage, string?> noticeText,
        Func<string, string> filtered)
    {
        var changed = false;
        var toAck = new List<int>();
        var news = new List<ChatNews>();

        // A different process: what was held for the last one no longer applies.
        if (pid is int p && _pid is int last && p != last)
        {
            _held.Clear();
            _acked.Clear();
            _mids.Clear();
            _toRead.Clear();
            _seenRequests.Clear();
        }

        // Threads without a key take the key of the one friend with that name.
        if (chat.HasKeyless)
            foreach (var f in snap.Friends)
                if (f.Key.Length > 0 && snap.Friends.Count(x => string.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase)) == 1)
                    changed |= chat.Adopt(f.Name, f.Key);

        var dueStore = snap.Stored is not null && !_storeTaken;
        // The stored capture merges before the live messages, so live copies of stored lines find
        // them already there.
        if (dueStore)
            changed |= MergeStored(chat, snap, noticeText, _toRead, _mids);

        changed |= TakeSendResults(chat, snap);

        foreach (var m in snap.Messages)
        {
            // The Mid of a chat line, so reading its thread can be reported to the server.
            if (m.IsChat && m.HasBody && m.Mid > 0)
                _mids[m.Key] = m.Mid;

            // Falls back to the message's own sender name when no friend has its key.
            var fromName = snap.Friends.FirstOrDefault(f => f.Key.Length > 0 && f.Key == m.FromKey)?.Name ?? m.From;
            if (m.HasBody)
            {
                string? wording = noticeText(m);
                if (wording is not null)
                {
                    // A notice is acknowledged even when it is ours or already merged, and goes no
                    // further down the loop.
                    if (!Mine(snap, m) && chat.MergeNotice(m, wording))
                    {
                        changed = true;
                        // noticeText must return non-empty wording here. With fromName "Sender"
                        // and wording "Went offline", the line is "Sender went offline".
                        var line = SaysWho(m.Kind) ? $"{fromName} {char.ToLowerInvariant(wording[0])}{wording[1..]}" : wording;
                        news.Add(new ChatNews(ChatNewsKind.Notice, fromName, line, InGame: m.ShownInGame));
                    }

                    if (m.Mid > 0 && _acked.Add(m.Mid))
                        toAck.Add(m.Mid);
                    continue;
                }
            }

            // Both kinds share one set, so each Mid brings news once per process. They are not
            // acknowledged, and they still fall through to the merge below.
            if (m.HasBody && m.Kind == 14 && m.Mid > 0 && _seenRequests.Add(m.Mid))
            {
                Log.Information("A group invitation showed up (from the {Source})", m.IsStored ? "store" : "server");
                news.Add(new ChatNews(ChatNewsKind.GroupInvite, m.From, Mid: m.Mid));
            }

            if (m.HasBody && m.Kind == 1 && m.Mid > 0 && _seenRequests.Add(m.Mid))
            {
                Log.Information("A friend request showed up (from the {Source})", m.IsStored ? "store" : "server");
                news.Add(new ChatNews(ChatNewsKind.FriendRequest, m.From, Mid: m.Mid, InGame: m.ShownInGame));
            }

            // Chat from a blocked sender is acknowledged but never merged or shown.
            if (m.IsChat && m.FromKey.Length > 0 && snap.Blocked.Any(x => x.Key == m.FromKey))
            {
                if (m.Mid > 0 && _acked.Add(m.Mid))
                    toAck.Add(m.Mid);
                continue;
            }

            if (Echo(snap, m, chat))
            {
                changed |= chat.MarkReturned(m.Time, m.Seq, m.FromSlot);
                // Only an echo with a body is acknowledged.
                if (m.HasBody && m.Mid > 0 && _acked.Add(m.Mid))
                    toAck.Add(m.Mid);
                continue;
            }

            // Our own chat line while the send queue is still delivering: the queue owns it, so it is neither merged nor
            // acknowledged here.
            if (m.IsChat && Mine(snap, m) && _sends.Going)
                continue;

            if (chat.MergeIncoming(m))
            {
                changed = true;
                news.Add(new ChatNews(ChatNewsKind.Message, fromName, filtered(m.Text.Length > 0 ? m.Text : m.Subject), InGame: m.ShownInGame));
            }

            // Only chat with a body is acknowledged; other kinds that reach here stay
            // unacknowledged.
            if (m.HasBody && m.IsChat && m.Mid > 0 && _acked.Add(m.Mid))
                toAck.Add(m.Mid);
        }

        var (sendsChanged, again) = PumpSends(chat, snap, pid, blocked);
        changed |= sendsChanged;
        // Open threads are marked read only when something changed, and only those with unread
        // lines.
        if (changed)
            foreach (var (name, key) in open)
                if (chat.UnreadFrom(name, key) > 0)
                    NoteRead(chat.MarkRead(name, key));
        chat.SaveIfDue(DateTime.UtcNow);

        // Set before TakeKept so the current process passes its check.
        _pid = pid;
        // Held at the version that includes this capture's changes, so no acknowledgement goes out
        // before a write that contains them.
        foreach (var m in toAck)
            _held.Add((m, chat.Version));
        // With no pid the stored capture is not marked taken, so the next capture merges it again.
        if (dueStore && pid is int sp)
        {
            _storeTaken = true;
            _storeDue = (sp, chat.Version);
        }
        return new ChatSyncResult(changed, again, TakeKept(chat, pid), news);
    }

    // The sending half alone, for a capture with no new messages: results from the wire, then the queue.
    public (bool Changed, bool SendsChanged) MergeSends(ChatStore chat, PolSocialSnapshot snap, int? pid, bool blocked)
    {
        var changed = TakeSendResults(chat, snap);
        var (pumped, sendsChanged) = PumpSends(chat, snap, pid, blocked);
        chat.SaveIfDue(DateTime.UtcNow);
        return (changed | pumped, sendsChanged);
    }

    // The server's outcomes: a sent or failed report settles its line and leaves the queue, and a report naming a slot
    // records where the line was sent from.
    bool TakeSendResults(ChatStore chat, PolSocialSnapshot snap)
    {
        var changed = false;
        foreach (var (mid, outcome, ms, tick, fromSlot, wire) in snap.AllSends)
        {
            // Only "sent" or an outcome beginning with "failed" settles a line; anything else, or
            // an empty Mid, is ignored.
            if (mid.Length == 0 || outcome is not ("sent" or ['f', 'a', 'i', 'l', 'e', 'd', ..]))
                continue;
            changed |= chat.SetSendState(mid, outcome, ms, tick);
            _sends.Finished(mid);
        }
        // A negative FromSlot names no slot.
        foreach (var (mid, _, _, _, fromSlot, wire) in snap.SendResults.Where(x => x.FromSlot >= 0))
            changed |= chat.SetSentFrom(mid, fromSlot, wire);
        return changed;
    }

    // Returned lines and the hook's queue first, then delivery.
    (bool Changed, bool SendsChanged) PumpSends(ChatStore chat, PolSocialSnapshot snap, int? pid, bool blocked)
    {
        var changed = false;
        foreach (var (time, seq, fromSlot) in snap.Returned)
            changed |= chat.MarkReturned(time, seq, fromSlot);
        foreach (var (mid, to) in snap.SendQueue)
            _sends.HookSays(mid, to);

        var sendsChanged = _sends.Pump(chat, pid, blocked);
        // After the returns, so a line that just came back is not expired.
        changed |= chat.ExpireSending(ChatStore.SendExpiry(_sends.Queued), _sends.StillPending());
        return (changed, sendsChanged);
    }

    // The Mids a write has made durable, handed back once and forgotten here; a stored capture already written is
    // deleted then too. Nothing for a process that is no longer the current one.
    public IReadOnlyList<int> TakeKept(ChatStore chat, int? pid)
    {
        // A null pid on only one side also counts as a different process, and the held Mids stay
        // held.
        if (pid != _pid)
            return [];
        var saved = chat.SavedVersion;
        if (_storeDue is (var sp, var sv) && sv <= saved)
        {
            SocialSnapshotFiles.DeleteStore(sp);
            _storeDue = null;
        }
        var keep = _held.Where(h => h.Version <= saved).Select(h => h.Mid).ToList();
        _held.RemoveAll(h => h.Version <= saved);
        return keep;
    }

    // Ours by who wrote it: marked as ours, or from our own key.
    internal static bool Mine(PolSocialSnapshot snap, PolMessage m) => m.IsMe || (snap.MyKey.Length > 0 && m.FromKey == snap.MyKey);

    // Our own chat line coming back: addressed to ourselves, or matching a line this store sent.
    internal static bool Echo(PolSocialSnapshot snap, PolMessage m, ChatStore chat) =>
        m.IsChat && Mine(snap, m) && ((m.ToMe && m.ToKey.Length > 0 && m.ToKey == m.FromKey) || chat.SentAt(m.Time, m.Seq, m.FromSlot));

    // Most notices read after their sender's name; these two kinds stand on their own.
    static bool SaysWho(int kind) => kind is not (18 or 19);

    // The game's own sent lines, each once: those already recorded are skipped, the rest go to the thread of their
    // addressee, found by key, by name, or by the name the store knows for the key. Reports whether any was added.
    public static bool MergeGameSent(ChatStore chat, PolSocialSnapshot snap, IEnumerable<PolSentLine> lines)
    {
        var kept = false;
        Func<long, long, int, bool> echoed = chat.SentLines();
        foreach (var s in lines)
        {
            if (echoed(s.Time, s.Seq, s.FromSlot))
                continue;
            var name = snap.Friends.FirstOrDefault(f => f.Key.Length > 0 && f.Key == s.ToKey)?.Name
                ?? (s.To.Length > 0 ? s.To : chat.NameFor(s.ToKey));
            // A line with neither a name nor a key is dropped.
            if (name.Length > 0 || s.ToKey.Length > 0)
                kept |= chat.AddGameSent(name, s);
        }
        return kept;
    }

    /// <summary>
    /// Unlike the live loop, nothing merged here is acknowledged.
    /// </summary>
    static bool MergeStored(ChatStore chat, PolSocialSnapshot snap, Func<PolMessage, string?> noticeText,
        HashSet<int> toRead, Dictionary<string, int> mids)
    {
        // The game's own sent lines first.
        var changed = MergeGameSent(chat, snap, snap.Stored!.Sent);

        foreach (var m in snap.Stored!.Received)
        {
            // Chat from a blocked sender is skipped.
            if (!m.IsChat || m.FromKey.Length == 0 || !snap.Blocked.Any(x => x.Key == m.FromKey))
            {
                if (Echo(snap, m, chat))
                {
                    // An own line that came back marks its send as returned rather than showing twice.
                    changed |= chat.MarkReturned(m.Time, m.Seq, m.FromSlot);
                    continue;
                }

                string? wording = noticeText(m);
                if (wording is not null)
                {
                    // Notices of our own are not merged.
                    if (!Mine(snap, m))
                        changed |= chat.MergeNotice(m, wording);
                    continue;
                }

                changed |= chat.MergeIncoming(m);

                // Its Mid is remembered, and an unread line in a thread already read is to be marked read on the server.
                if (m.IsChat && m.Mid > 0)
                {
                    mids[m.Key] = m.Mid;
                    // An unread line in a thread the store already shows as read is queued to be
                    // marked read on the server.
                    if (!m.Read && chat.IsReadChat(m.Key))
                        toRead.Add(m.Mid);
                }
            }
        }

        // The earliest stored line bounds the deleted-line records kept.
        var reach = snap.Stored!.Sent.Select(s => s.Time).Concat(snap.Stored.Received.Select(m => m.Time)).Where(t => t > 0).ToList();
        if (reach.Count > 0)
            chat.PruneDeleted(reach.Min());
        return changed;
    }

}
