using System.Linq;
using Serilog;

namespace Provenance.Common.Social;

/// <summary>Asks each world's search server which zone the characters of online friends are in, whether they lead or
///     belong to a party and whether they are anonymous.
///
///     <para>The answers are kept per world and character. The refresh rule decides which batches are due. When a world
///     does not answer, it is asked again later.</para>
/// </summary>
public sealed class FriendZoneSearch
{
    private readonly System.Threading.Lock _gate = new();
    private readonly System.Func<int, SearchEndpoint?> _endpoints;
    private readonly System.TimeProvider _time;
    private readonly SearchRefresh _rule;
    private bool _troubled;

    /// <summary>Each character's last known area and party state.</summary>
    private readonly System.Collections.Generic.Dictionary<(int World, uint Id), Seen> _areas = new();
    /// <summary>Characters listed as anonymous, with the friend they belong to.</summary>
    private readonly System.Collections.Generic.Dictionary<(int World, uint Id), string> _anon = new();
    private readonly record struct Seen(int Area, PartyState Party);

    private static (int World, uint Id) Key(PolFriendGame game) => (game.World, SearchServers.Id(game.Character));

    private readonly System.Collections.Generic.Dictionary<(int World, uint Id), string> _owners = new();
    /// <summary>The name the server listed for each character.</summary>
    private readonly System.Collections.Generic.Dictionary<(int World, uint Id), string> _names = new();
    /// <summary>The worlds that have stopped answering, so the first failure is said loudly and the rest are only said quietly.</summary>
    private readonly System.Collections.Generic.HashSet<int> _failing = [];
    /// <summary>What was last logged for each chunk of each world, so an unchanged answer is not logged again.</summary>
    private readonly System.Collections.Generic.Dictionary<(int World, int From), string> _logged = new();

    /// <summary>Raised by <see cref="Reset"/>, so that answers to questions asked before it are ignored.</summary>
    private int _generation;

    public FriendZoneSearch(System.Func<int, SearchEndpoint?> endpoints, System.TimeProvider? time = null)
    {
        _endpoints = endpoints;
        _time = time ?? System.TimeProvider.System;
        // The rule counts a world as searchable only while the endpoint function returns a server
        // for it.
        _rule = new SearchRefresh(world => endpoints(world) is not null);
    }

    /// <summary>
    ///     The real servers — a test program asking them is an exception — or, where <paramref name="server"/> names
    ///     one ("host" or "host:port", from <c>LauncherSettings.SearchServer</c>), that one for every world.
    /// </summary>
    public static FriendZoneSearch Retail(string? server = null)
    {
        if (server is { Length: > 0 })
        {
            var at = server.LastIndexOf(':') is var colon and > 0 && int.TryParse(server[(colon + 1)..], out var port)
                ? new SearchEndpoint(server[..colon], port)
                : new SearchEndpoint(server, SearchPackets.Port);
            return new FriendZoneSearch(world => FfxiWorlds.Name(world) is null ? null : at);
        }
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        // Program names are compared by exact ordinal text.
        if (entry.EndsWith("-tests", System.StringComparison.Ordinal) || entry == "provenance-screens")
        {
            throw new System.InvalidOperationException(
                "The real search servers aren't for test programs.");
        }
        return new FriendZoneSearch(SearchServers.Retail);
    }

    /// <summary>A friend’s area or party changed.</summary>
    public event System.Action? Changed;

    private System.DateTime Now => _time.GetUtcNow().UtcDateTime;

    public void Tick(System.Collections.Generic.IReadOnlyCollection<PolFriend>? friends)
    {
        int generation;
        System.Collections.Generic.IReadOnlyList<SearchBatch> due;
        lock (_gate)
        {
            if (friends is not null)
            {
                _rule.Seen(friends);
                var playing = _rule.Playing();
                // Areas and names of characters no longer playing are removed here. Anonymous
                // marks and owners are removed in Remember, only once the friend leaves the list.
                foreach (var k in _areas.Keys.Where(k => !playing.Contains(k)).ToList()) _areas.Remove(k);
                foreach (var k in _names.Keys.Where(k => !playing.Contains(k)).ToList()) _names.Remove(k);
                Remember(friends);
            }
            due = _rule.Due(Now);
            generation = _generation;
        }
        foreach (var batch in due)
        {
            // Each batch runs on the thread pool after the lock is released. It carries the
            // generation read under the lock, so answers to questions asked before a later Reset
            // are not kept.
            _ = System.Threading.Tasks.Task.Run(() => RunAsync(batch, generation));
        }
    }

    private void Remember(System.Collections.Generic.IReadOnlyCollection<PolFriend> friends)
    {
        var onList = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var f in friends)
        {
            // A friend with an empty key is identified by name. Two friends sharing that name
            // share one owner entry.
            var key = f.Key.Length > 0 ? f.Key : f.Name;
            onList.Add(key);
            // Only online friends who are not pending and have a game get an owner.
            if (f is { Online: true, Pending: false, Game: { } game })
            {
                _owners[Key(game)] = key;
            }
        }
        foreach (var k in _anon.Where(a => !onList.Contains(a.Value)).Select(a => a.Key).ToList())
        {
            _anon.Remove(k);
        }
        foreach (var k in _owners.Where(o => !onList.Contains(o.Value)).Select(o => o.Key).ToList())
        {
            _owners.Remove(k);
        }
    }

    public int? Area(PolFriendGame game)
    {
        lock (_gate)
        {
            // An area of 0 is reported as unknown.
            return _areas.TryGetValue(Key(game), out var seen) && seen.Area != 0 ? seen.Area : null;
        }
    }

    public PartyState Party(PolFriendGame game)
    {
        lock (_gate)
        {
            return _areas.TryGetValue(Key(game), out var seen) ? seen.Party : default;
        }
    }

    public string? Name(PolFriendGame game)
    {
        lock (_gate)
        {
            return _names.GetValueOrDefault(Key(game));
        }
    }

    public bool IsAnon(PolFriendGame game)
    {
        lock (_gate)
        {
            return _anon.ContainsKey(Key(game));
        }
    }

    internal bool Busy
    {
        get { lock (_gate) return _rule.Busy; }
    }

    public bool Troubled
    {
        get { lock (_gate) return _rule.Troubled; }
    }

    /// <summary>
    ///     Forgets the areas, names and logged answers and starts the refresh rule over; answers to questions asked before
    ///     this are ignored.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            // Reset leaves the anonymous marks, the owners and the set of failing worlds as they
            // were.
            _generation++;
            _rule.Reset();
            _areas.Clear();
            _names.Clear();
            _logged.Clear();
        }
    }

    /// <summary>
    ///     Asks one world's server about a batch of characters, twenty at a time, keeps what it answers and reports whether
    ///     it answered.
    /// </summary>
    private async System.Threading.Tasks.Task RunAsync(SearchBatch batch, int generation)
    {
        var world = FfxiWorlds.Name(batch.World) ?? "?";
        SearchEndpoint? at = null;
        var answered = false;
        var moved = false;
        var why = "something went wrong";
        var got = new System.Collections.Generic.HashSet<uint>();
        var listed = new System.Collections.Generic.HashSet<uint>();
        var wait = System.TimeSpan.Zero;
        try
        {
            at = _endpoints(batch.World);
            // A character listed twice in the batch is asked about once.
            var ids = batch.Characters.Select(SearchServers.Id).Distinct().ToList();
            answered = true;
            // The loop stops at the first chunk that fails. Chunks after it are not asked, and the
            // batch counts as unanswered.
            for (var from = 0; from < ids.Count && answered; from += 20)
            {
                // Forty-five ids are asked as 0–19, 20–39 and 40–44, the last chunk holding five.
                var chunk = ids.GetRange(from, System.Math.Min(20, ids.Count - from));
                // A world with no endpoint fails each batch with "no server" instead of being
                // skipped.
                var result = at is { } a
                    ? await SearchClient.AskAsync(a, chunk, SearchClient.Limit, System.Threading.CancellationToken.None)
                    : SearchAnswer.Failed("no server");
                if (result.Ok)
                {
                    lock (_gate)
                    {
                        // An answer that arrives after Reset is still counted in got and listed
                        // but leaves the stored areas alone.
                        if (generation == _generation)
                        {
                            moved |= Keep(batch.World, chunk, result.Entries);
                        }
                    }
                    got.UnionWith(chunk);
                    listed.UnionWith(result.Entries.Select(e => e.Id));
                    if (!LoggedAlready(batch.World, from, at, chunk.Count, result.Entries))
                    {
                        Log.Debug("Friend zones: {World} ({Address}) listed {Found} of {Asked}",
                            world, at?.Host, result.Entries.Count, chunk.Count);
                        foreach (var e in result.Entries)
                        {
                            Log.Debug("Friend zones: {World} entry flags1 {Flags1:X4} flags2 {Flags2:X8} language {Language:X4}",
                                world, e.Flags1, e.Flags2, e.Language);
                        }
                    }
                }
                else
                {
                    why = result.Reason;
                    answered = false;
                }
            }
        }
        catch (System.Exception e)
        {
            answered = false;
            why = "something went wrong";
            Log.Warning(e, "Friend zones: asking {World} threw", world);
        }
        finally
        {
            if (!answered)
            {
                // Forgetting what was logged means the first answer after a failure is logged
                // again, even if it matches the last one.
                ForgetLogged(batch.World);
            }
            // The rule is told once per batch, with the characters the server did not list.
            (bool changed, wait) = Finish(batch.World, answered, generation, got,
                batch.Characters.Where(c => !listed.Contains(SearchServers.Id(c))).ToList());
            moved |= changed;
        }
        // Report runs outside the lock and after Finish, so it can give the wait until the next
        // try.
        Report(batch.World, world, at, answered, why, wait);
        if (!moved)
        {
            return;
        }
        // A throwing handler is logged here rather than faulting the task nobody awaits.
        try
        {
            // Changed is raised outside the lock, on a thread-pool thread.
            Changed?.Invoke();
        }
        catch (System.Exception e)
        {
            Log.Warning(e, "Friend zones: a change handler threw");
        }
    }

    private bool LoggedAlready(int world, int from, SearchEndpoint? at, int asked, System.Collections.Generic.IReadOnlyList<SearchEntry> entries)
    {
        // The line holds the host, the count asked and each entry's flags and language, but not
        // areas or names. An area change alone is therefore not logged again.
        var line = $"{at?.Host} {asked} " + string.Join(' ', entries.Select(e => $"{e.Flags1:X4}{e.Flags2:X8}{e.Language:X4}"));
        lock (_gate)
        {
            if (_logged.GetValueOrDefault((world, from)) == line)
            {
                return true;
            }
            _logged[(world, from)] = line;
            return false;
        }
    }

    private void ForgetLogged(int world)
    {
        lock (_gate)
        {
            foreach (var k in _logged.Keys.Where(k => k.World == world).ToList())
            {
                _logged.Remove(k);
            }
        }
    }

    /// <summary>
    ///     Tells the refresh rule how the batch went. When the server did not answer, the world's areas for characters it
    ///     gave no answer about are dropped. Returns whether anything changed and how long until the world is asked again.
    /// </summary>
    private (bool Changed, System.TimeSpan Wait) Finish(int world, bool answered, int generation, System.Collections.Generic.HashSet<uint> got, System.Collections.Generic.List<CharacterId> unlisted)
    {
        lock (_gate)
        {
            // Only areas from chunks that did answer survive a failed batch. A batch from before
            // Reset drops nothing.
            var changed = generation == _generation && !answered && Drop(world, got);
            _rule.Finished(world, answered, Now, unlisted);
            // A change in Troubled counts as a change, so Changed is raised even when no area
            // moved.
            changed |= _rule.Troubled != _troubled;
            _troubled = _rule.Troubled;
            return (changed, _rule.BackoffOf(world));
        }
    }

    /// <summary>
    ///     A world's first failure is logged as information and later ones as debug; a world answering again is said once.
    /// </summary>
    private void Report(int id, string world, SearchEndpoint? at, bool answered, string why, System.TimeSpan wait)
    {
        bool came_back, went_away;
        lock (_gate)
        {
            // HashSet Add and Remove return whether the set changed, so only a world's transition
            // between failing and answering is logged as information.
            came_back = answered && _failing.Remove(id);
            went_away = !answered && _failing.Add(id);
        }
        if (went_away)
        {
            Log.Information("Friend zones: {World} ({Address}) didn't answer ({Why}), trying again in {Seconds}s",
                world, at?.Host, why, (int)wait.TotalSeconds);
        }
        else if (!answered)
        {
            Log.Debug("Friend zones: {World} still isn't answering ({Why}), next try in {Seconds}s",
                world, why, (int)wait.TotalSeconds);
        }
        else if (came_back)
        {
            Log.Information("Friend zones: {World} is answering again", world);
        }
    }

    private bool Keep(int world, System.Collections.Generic.List<uint> asked, System.Collections.Generic.IReadOnlyList<SearchEntry> found)
    {
        var playing = _rule.Playing();
        // Only the first entry listed for each id counts.
        var got = new System.Collections.Generic.Dictionary<uint, SearchEntry>();
        foreach (var e in found) got.TryAdd(e.Id, e);
        var changed = false;
        foreach (var id in asked)
        {
            var had = _areas.TryGetValue((world, id), out var before);
            if (got.TryGetValue(id, out var entry))
            {
                // An empty name never overwrites the one already kept.
                if (entry.Name.Length > 0 && _names.GetValueOrDefault((world, id)) != entry.Name)
                {
                    _names[(world, id)] = entry.Name;
                    changed = true;
                }
                // An anonymous character's area is not kept.
                var anonymous = (entry.Flags1 & 0x4000u) != 0;
                // TryAdd keeps the first owner recorded. The owner is empty when no online friend
                // was seen with this character.
                changed |= anonymous ? _anon.TryAdd((world, id), _owners.GetValueOrDefault((world, id), "")) : _anon.Remove((world, id));
                // Areas are kept only for characters the rule still counts as playing.
                if (!anonymous && playing.Contains((world, id)))
                {
                    var now = new Seen(entry.Area, PartyOf(entry.Flags1));
                    // Seen is a record struct, so this compares area and party by value.
                    changed |= !had || before != now;
                    _areas[(world, id)] = now;
                }
                else if (had)
                {
                    _areas.Remove((world, id));
                    changed = true;
                }
            }
            else if (had)
            {
                _areas.Remove((world, id));
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// When both bits are set, the character is taken as the leader.
    /// </summary>
    private static PartyState PartyOf(uint flags1) =>
        (flags1 & 0x8u) != 0 ? PartyState.Leader :
        (flags1 & 0x2000u) != 0 ? PartyState.Member : PartyState.None;

    /// <summary>
    ///     Removes the world's areas for every character not in <paramref name="keep"/>; returns whether any were removed.
    /// </summary>
    private bool Drop(int world, System.Collections.Generic.HashSet<uint> keep)
    {
        var gone = _areas.Keys.Where(k => k.World == world && !keep.Contains(k.Id)).ToList();
        foreach (var k in gone) _areas.Remove(k);
        return gone.Count > 0;
    }
}
