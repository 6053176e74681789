namespace Provenance.Common;


/// <summary>
/// Picks up the wording of a failure that is marked as already worded for the user (<see cref="Shown"/>),
/// looking through an <see cref="AggregateException"/> that wraps exactly one exception.
/// </summary>
public static class ErrorText
{
    /// <summary><paramref name="fallback"/> only when <paramref name="ex"/> carries no wording of its own.</summary>
    public static string Of(Exception ex, string fallback) => Marked(ex)?.Message ?? fallback;

    /// <summary>Whether <paramref name="ex"/>, or the single exception it wraps, carries the marker.</summary>
    public static bool Ours(Exception ex) => Marked(ex) is not null; 

    private static Exception? Marked(Exception ex) => Shown.Is(ex) ? ex
        : ex is AggregateException { InnerExceptions: { Count: 1 } inner } ? Marked(inner[0]) : null;
}
