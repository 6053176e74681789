namespace Provenance.Common.Social;

// When each world's characters have to be looked up again, and how long to wait
// when the question goes unanswered. The host owns the clock and the transport
// and feeds this its plain decisions; this keeps the state, per world.
internal sealed class SearchRefresh
{
    /// <summary>
    /// Even a marked world waits this long between rounds.
    /// </summary>
    public static readonly TimeSpan NewPlayerGap = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan StillArriving = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan TroubleBackoff = TimeSpan.FromMinutes(2);

    // Whether a world has a search server to ask.
    private Func<int, bool> hasServer;
    private readonly Dictionary<int, World> _worlds = new();

    // Which character each friend was last seen on, so a world is only looked at
    // again when someone on it has changed.
    private Dictionary<string, string> _seen = new(StringComparer.Ordinal);

    public SearchRefresh(Func<int, bool> hasServer) => this.hasServer = hasServer;

    // Takes the current friend list: marks a world when a friend on it is new or
    // on another character, and keeps each world's characters to look up.
    public void Seen(IReadOnlyCollection<PolFriend> friends)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        var offline = new Dictionary<int, Dictionary<string, CharacterId>>();
        foreach (var member in friends)
        {
            if (!member.Online || member.Pending || member.Game is not { } game) continue;
            // A world without a server never gets state kept for it.
            if (!hasServer(game.World)) continue;

            // A friend is keyed by Key, or by Name when Key is empty.
            var name = member.Key.Length > 0 ? member.Key : member.Name;
            found[name] = game.Character.Key;

            var world = WorldFor(game.World);
            // Only a friend who is new or on a different character marks the world. One who leaves
            // does not mark it.
            if (!_seen.TryGetValue(name, out var true_name) || true_name != game.Character.Key)
                world.Dirty = true;

            if (!offline.TryGetValue(game.World, out var seen))
                offline[game.World] = seen = new Dictionary<string, CharacterId>();

            seen[game.Character.Key] = game.Character;
        }
        // The map is replaced whole, so a friend who left is marked again on return.
        _seen = found;

        // A world nobody is on any more is left with no characters.
        foreach (var (id, world) in _worlds)
            world.Characters = offline.TryGetValue(id, out var seen)
                ? seen.Values.ToList() : [];
    }

    private World WorldFor(int id)
    {
        if (!_worlds.TryGetValue(id, out var world)) _worlds[id] = world = new();
        return world;
    }

    // One batch per world that wants looking at, in world order. A world that has
    // nobody on it, is already being asked, or is backing off is left alone.
    public IReadOnlyList<SearchBatch> Due(DateTime now)
    {
        var due = new List<SearchBatch>();
        foreach (var (id, world) in _worlds.OrderBy(p => p.Key))
        {
            if (world.Characters.Count == 0 || world.InFlight || now < world.Until)
                continue;

            // A world's first round goes at once. After that, a round at 0 s makes a marked world
            // due at 10 s and an unmarked one at 30 s.
            if (world.Last is { } last &&
                (now - last < NewPlayerGap ||
                 (!world.Dirty && now - last < RefreshEvery)))
                continue;

            world.Last = now;
            world.Dirty = false;
            // The world stays out of Due until Finished is called for it.
            world.InFlight = true;
            due.Add(new SearchBatch(id, [.. world.Characters]));
        }
        return due;
    }

    // One world's round finished: an answered round clears the backoff, and marks
    // the world again while characters it did not list are still arriving; an
    // unanswered one waits longer for each miss.
    public void Finished(int world, bool answered, DateTime now,
        IReadOnlyCollection<CharacterId>? unlisted = null)
    {
        // Rounds for unknown worlds are ignored.
        if (!_worlds.TryGetValue(world, out var search)) return;

        search.InFlight = false;
        if (answered)
        {
            search.Backoff = TimeSpan.Zero;
            search.Until = DateTime.MinValue;
            // The OR keeps an earlier mark in place.
            search.Dirty |= StillArrivingIn(search, unlisted ?? [], now);
            return;
        }

        // 30 s, 60 s, 120 s, 240 s, 480 s, then 10 min.
        search.Backoff = search.Backoff == TimeSpan.Zero ? FirstBackoff
            : TimeSpan.FromTicks(Math.Min(search.Backoff.Ticks * 2, MaxBackoff.Ticks));
        // A backoff of 480 s doubles to 960 s and is capped at 600 s.
        search.Until = now + search.Backoff;
        // The world is marked so it is asked again once the wait ends.
        search.Dirty = true;
    }

    // Which characters went unlisted, and for how long. A character that is
    // listed again is forgotten.
    private static bool StillArrivingIn(World search, IReadOnlyCollection<CharacterId> unlisted,
        DateTime now)
    {
        var keys = unlisted.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // The keys are copied first because the dictionary cannot be changed while it is
        // enumerated.
        foreach (var key in search.Unlisted.Keys.Where(k => !keys.Contains(k)).ToList())
            search.Unlisted.Remove(key);
        foreach (var key in keys)
            search.Unlisted.TryAdd(key, now);

        // If a character first went unlisted at 0 s, a round at 20 s marks the world and one at 35
        // s does not.
        return search.Unlisted.Values.Any(first => now - first < StillArriving);
    }

    // A world with characters on it has backed off for at least two minutes.
    public bool Troubled => _worlds.Values.Any(w => w.Backoff >= TroubleBackoff && w.Characters.Count > 0);

    // A round has been handed to the host but has not come back yet.
    public bool Busy => _worlds.Values.Any(w => w.InFlight);

    // How far off a world has backed off; zero when it is unknown.
    public TimeSpan BackoffOf(int world) => _worlds.TryGetValue(world, out var search)
        ? search.Backoff : TimeSpan.Zero;

    // The (world, id) pairs of every character being looked up.
    public HashSet<(int World, uint Id)> Playing()
    {
        var keys = new HashSet<(int, uint)>();
        foreach (var (world, search) in _worlds)
            foreach (var character in search.Characters)
                keys.Add((world, SearchServers.Id(character)));
        return keys;
    }

    public void Reset()
    {
        foreach (var world in _worlds.Values)
        {
            // Backoff, Until and InFlight survive a reset. Only the characters and the mark are
            // cleared.
            world.Characters = [];
            world.Dirty = false;
        }
        _seen = new(StringComparer.Ordinal);
    }

    private sealed class World
    {
        public List<CharacterId> Characters = [];
        public DateTime? Last;
        public DateTime Until;
        public TimeSpan Backoff;
        public bool Dirty;
        public bool InFlight;

        // Characters that went unlisted, and when each one first did. Kept across
        // rounds; a character is forgotten when it is listed again.
        public Dictionary<string, DateTime> Unlisted = new(StringComparer.Ordinal);
    }
}
