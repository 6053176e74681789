namespace Provenance.Common.Social;
using Provenance.Common.Hook;

/// <summary>
/// The queue of character lookups the game is asked for, one at a time:
/// friends who are online whose character is new to them, or whose name
/// came back private and hasn't been asked about again yet.  A lookup that
/// takes too long is set aside, so a late answer can still be taken in.
///
/// We do not read someone's profile unless they're online.
/// </summary>
public sealed class CharacterLookups {
    /// <summary>
    /// The second field holds the friend's key as used in _seen, not a character; Next copies it
    /// into _askingFor.
    /// </summary>
    readonly List<(PolFriendGame Friend, string Seen)> _queue = [];
    readonly HashSet<string> _asked = new(StringComparer.Ordinal);
    /// <summary>
    /// Friend key to the character whose request couldn't be sent; while an entry is here, that
    /// character stays in _asked.
    /// </summary>
    readonly Dictionary<string, string> _unsent = new(StringComparer.Ordinal);
    Dictionary<string, string> _zones = new(StringComparer.Ordinal);

    /// <summary>Characters queued because they turned up on a friend who
    /// changed character, with nothing known about why they'd be unnamed;
    /// cleared once they've been asked about.</summary>
    readonly HashSet<string> _zoneDue = new(StringComparer.Ordinal);

    /// <summary>The friend whose character is being asked about.</summary>
    string _askingFor = "";

    /// <summary>
    /// Friend key to the character they were on in the last list, or "" where they were offline or
    /// pending.
    /// </summary>
    Dictionary<string, string> _seen = new(StringComparer.Ordinal);
    readonly CharacterNames _names;

    /// <summary>Asks that were given up on as overdue, so their answers can
    /// still be heard when they arrive late.  At most eight are kept.</summary>
    readonly List<(string Token, PolFriendGame Friend)> _late = [];

    readonly HookJobWatch _watch = new();
    DateTime _last = DateTime.MinValue;

    public CharacterLookups(CharacterNames names) { _names = names; }

    public PolFriendGame? Asking { get; private set; }
    public string Token => _watch.Token ?? "";
    public int Queued => _queue.Count;

    /// <summary>Who it isn't worth asking about.</summary>
    public Func<PolFriendGame, bool> Skip { get; set; } = _ => false;
    /// <summary>
    /// Null where no zone is known for the character.
    /// </summary>
    public string Zone(string key) => _zones.GetValueOrDefault(key);

    /// <summary>Looks at who's online and queues anyone whose character
    /// should be asked about: a character newly seen on a friend that
    /// nothing is known about, or one whose name came back private and
    /// hasn't been asked about again.</summary>
    public void Seen(IReadOnlyCollection<PolFriend> friends) {
        if (friends.Count == 0) return;
        _names.Refresh();   // take in anyone who sent these in a while ago

        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in friends) {
            // Friends without a key are told apart by their name, marked with "n:".
            var key = f.Key.Length > 0 ? f.Key : "n:" + f.Name;
            // Offline or pending friends are recorded with no character, so coming back online
            // counts as a change.
            var pg  = f is { Online: true, Pending: false } ? f.Game : null;
            var ch  = pg == null ? "" : pg.Character.Key;
            next[key] = ch;

            if (pg == null || Skip(pg)) continue;

            var changed = !_seen.TryGetValue(key, out var was) || was != ch;
            // A change of character on this friend frees a character whose request couldn't be
            // sent, so AskAgain can pass it once more.
            if (changed && _unsent.Remove(key, out var unsentFor)) _asked.Remove(unsentFor);

            var known = _names.Get(ch);
            var needs = !(known?.Why is { Length: > 0 }) && changed;
            // Unknown: ask on a change. With a reason: ask only where AskAgain holds, so "not
            // found" is never asked again. Named: ask on a change too, for the zone; _zoneDue
            // stops Satisfied dropping it.
            if (known == null ? changed : known.Why.Length > 0 ? AskAgain(ch) : needs) {
                // One entry per character, even where two friends are on it.
                if (!(Asking?.Character.Key == ch)
                    && !_queue.Exists(q => q.Friend.Character.Key == ch)) {
                    if (needs) _zoneDue.Add(ch);
                    _queue.Add((pg, key));
                }
            }
        }
        _seen = next;   // dropped once they're off the list
    }

    /// <summary>True where the last answer about this character was
    /// "private" and it hasn't been asked about again since.</summary>
    bool AskAgain(string key) {
        var c = _names.Get(key);
        return c != null && c.Why == "private" && !_asked.Contains(key);
    }

    static string? ZoneName(int id)
        => id == 0 ? null : FfxiNames.Area(id);   // 0 is "unknown"

    /// <summary>The next one to ask about -- one at a time, and never sooner
    /// than HookLimits.ProfileServerGap after the last.  Anyone no longer
    /// online on the list, skipped, or already satisfied is dropped from the
    /// queue first.</summary>
    public PolFriendGame? Next(DateTime now) {
        if (Asking is { } w && _watch.Overdue(now)) {
            // The answer hasn't come back in time.  Set it on one side, so a
            // late answer can still be taken in.  Bounded in case the
            // answers never come at all.
            _late.Add((Token, w));
            // The eight most recent are kept; the oldest goes first.
            if (_late.Count > 8) _late.RemoveAt(0);
            Asking = null;
        }
        // The gap runs from when the last ask began, not from its answer.
        if (Asking != null || now - _last < HookLimits.ProfileServerGap) return null;

        _names.Refresh();   // someone may have sent names in after it last looked
        // A character counts as online only while some friend in the last list is on it.
        _queue.RemoveAll(q => Satisfied(q.Friend.Character.Key)
            || !_seen.ContainsValue(q.Friend.Character.Key) || Skip(q.Friend));
        if (_queue.Count == 0) return null;

        (Asking, _askingFor) = _queue[0];
        _queue.RemoveAt(0);
        // Once asked, AskAgain is false for this character until Reset, or until its friend
        // changes character after Failed.
        _asked.Add(Asking.Character.Key);
        _zoneDue.Remove(Asking.Character.Key);
        _watch.Begin(HookLimits.CharacterLookup, now);
        _last = now;
        return Asking;
    }

    /// <summary>Whether a queued character no longer needs asking about:
    /// never where nothing is known about them yet.</summary>
    bool Satisfied(string key) {
        // A name with no reason stays queued only while its zone is due.
        var c = _names.Get(key);
        return c switch {
            null => false,
            { Why.Length: > 0 } => !AskAgain(key),
            _ => !_zoneDue.Contains(key),
        };
    }

    /// <summary>The game's answer to something it was asked for -- matched
    /// to what was asked, not to whichever page happens to be up now.  True
    /// when it was one of ours and is finished.</summary>
    public bool Answer(string token, string state, PolCharacterLookup? r) {
        // False leaves the question open, for the watch to time it out.
        if (token.Length == 0 || state is "" or "loading") return false;   // not finished with yet

        // A matching token counts only while something is being asked.
        var current = Asking is { } && token == Token;
        var late = current ? -1 : _late.FindIndex(x => x.Token == token);
        if (!current && late < 0) return false;   // not one of ours

        var being = current ? Asking! : _late[late].Friend;
        // A null answer, or one about another character, teaches nothing about this one.
        if (r?.Character.Key == being.Character.Key) {   // was still their page
            var c = CharacterNames.FromAnswer(state, r);
            if (c != null) _names.Remember(being.Character.Key, c);
            RememberZone(being.Character.Key, state, r);
        }
        // Whether it was their page or not, the question is over.
        if (current) Asking = null; else _late.RemoveAt(late);
        return true;
    }

    /// <summary>Keeps the zone the answer shows, where it has one with a
    /// name; otherwise forgets any zone once the answer is final.</summary>
    void RememberZone(string key, string state, PolCharacterLookup? r) {
        if (state == "done" && r is { ZoneState: ProfileFieldState.Shown }) {
            var z = ZoneName(r.ZoneId);
            if (z != null) { _zones[key] = z; return; }   // the name to give
        }
        // Any other failure leaves a zone known before as it was.
        if (state is "done" or "failed:-5324" or "failed:no profile")
            _zones.Remove(key);
    }

    /// <summary>The request couldn't be sent: remembered, so the character
    /// may be asked about again once that friend's character changes.</summary>
    public void Failed() {
        // The character stays in _asked, so it isn't asked about again until this friend's
        // character changes.
        if (Asking is not null) _unsent[_askingFor] = Asking.Character.Key;
        Asking = null;
    }

    /// <summary>Lets the watch on the request in flight allow for the hook
    /// being busy with something else.</summary>
    public void Waiting(string hookToken, bool hookBusy, DateTime now) {
        if (Asking is not null) _watch.WaitingTurn(hookToken, hookBusy, now);
    }

    /// <summary>
    /// _seen, _zones and the time of the last ask are kept, so change detection and the gap carry
    /// on.
    /// </summary>
    public void Reset() {
        _queue.Clear();
        _asked.Clear();
        _zoneDue.Clear();
        _unsent.Clear();
        _late.Clear();
        Asking = null;
        _watch.Forget();
    }
}
