namespace Provenance.Common.Feeds;

/// <summary>
/// The overview of every world's status a worlds list shows above its rows: one phrase
/// saying how the rows below it read, taken over the worlds that are <i>not</i> up, and
/// the classification word behind it.
/// </summary>
public static class WorldsOverview
{
    /// <summary>
    /// The overview's phrase and its classification word: <c>"up"</c> when every world
    /// is up, <c>"maintenance"</c> when every world that is not up is in full or partial
    /// maintenance, and <c>"down"</c> otherwise.
    /// </summary>
    public static (string Kind, string Text) Of(IReadOnlyCollection<WorldStatus> worlds)
    {
        // Unknown status words land here as not up and later read as down. An empty list gives no
        // not-up worlds, so it reads "All Worlds Online".
        var notUp = worlds.Where(w => !w.IsUp).ToList();
        if (notUp.Count == 0)
            return ("up", "All Worlds Online");
        var all = notUp.Count == worlds.Count;
        // True when every not-up world has one of the given words. For example, two in maintenance
        // and one in partial maintenance pass Kind("maintenance", "partial-maintenance") but fail
        // Kind("maintenance").
        bool Kind(params string[] kinds) => notUp.All(w => kinds.Contains(w.Status));
        // "All" needs every world down in full maintenance. Every world in partial maintenance
        // still reads "Some Worlds In Partial Maintenance", and a mix reads "Some Worlds In
        // Maintenance".
        if (Kind("maintenance", "partial-maintenance"))
            return ("maintenance", all && Kind("maintenance") ? "All Worlds In Maintenance"
                : Kind("partial-maintenance") ? "Some Worlds In Partial Maintenance" : "Some Worlds In Maintenance");
        // Any down, partially-down or unknown world among maintenance ones makes this down. For
        // example, one "down" and one "maintenance" give "Some Worlds Down".
        return ("down", all && Kind("down") ? "All Worlds Down"
            : Kind("partially-down") ? "Some Worlds Partially Down" : "Some Worlds Down");
    }
}
