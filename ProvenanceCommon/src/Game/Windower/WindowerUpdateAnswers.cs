using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>Small text helpers for Windower's names and messages.</summary>
internal static partial class WindowerText
{
    /// <summary>
    /// Each run of whitespace becomes one space and the ends are trimmed, so "  a \n\t b " gives "a
    /// b".
    /// </summary>
    public static string Spaces(string text) => Whitespace().Replace(text, " ").Trim();

    /// <summary>
    /// Whichever item's name this is - an exact match first, then one that differs only in case,
    /// so the item is found either way.
    /// </summary>
    public static T? FindByName<T>(IEnumerable<T> items, Func<T, string> nameOf, string name) where T : class =>
        items.FirstOrDefault(i => nameOf(i) == name)
        ?? items.FirstOrDefault(i => nameOf(i).Equals(name, StringComparison.OrdinalIgnoreCase));

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Whitespace();
}

/// <summary>
/// The update warning Windower's files came up with for a start, and the notice that goes with it.
/// </summary>
internal sealed record WindowerUpdateAnswer(WindowerUpdateResult Update, string? Notice);

/// <summary>
/// The one slot that a start and its offer of a restart share for the update warning. A start fills
/// it once it has worked the warning out. A restart reuses it instead of asking again.
/// </summary>
internal sealed class WindowerUpdateAnswers
{
    /// <summary>
    /// Null until a start has worked a warning out. Start only fills it while it is still null.
    /// </summary>
    public WindowerUpdateAnswer? Value { get; set; }
}
