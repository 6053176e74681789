namespace Provenance.Common.Feeds;

/// <summary>
/// One fetched list: its items, when the copy served was saved, and whether it is a
/// stale copy rather than a fresh one.
/// </summary>
public sealed record FeedFetch<T>(IReadOnlyList<T> Items, DateTime? At, bool Stale)
{
    /// <summary>Nothing fetched: no items, no time, not stale.</summary>
    internal static readonly FeedFetch<T> None = new(Array.Empty<T>(), null, false);
}
