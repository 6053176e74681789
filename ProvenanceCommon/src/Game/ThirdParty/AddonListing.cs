using System.Globalization;
using System.Text;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// One add-on (or plugin/library) as its own folder publishes it: the folder's name
/// is the key, and the facts the folder names for itself say what it is called, its
/// version, its author, and a short description. The facts are nullable because not
/// every listing names all of them.
/// </summary>
/// <param name="Key">The listing's own folder name: its key in the names a launched
/// third-party window gets, and in the game's own settings list.</param>
/// <param name="Name">The name the listing's folder gives for itself.</param>
/// <param name="Version">The version the listing's folder gives for itself.</param>
/// <param name="Author">The author the listing's folder gives for itself.</param>
/// <param name="Description">The description the listing's folder gives for itself.</param>
/// <param name="Location">Where the listing can be found, as an absolute path.</param>
public sealed record AddonListing(
    string Key,
    string? Name,
    string? Version,
    string? Author,
    string? Description,
    string? Location)
{
    /// <summary>The documentation the listing offers, if any.</summary>
    public AddonDocs? Docs { get; init; }

    /// <summary>Returns cleaned-up text, or <see langword="null"/> if nothing's left of it.</summary>
    public static string? Clean(string? s)
    {
        if (s is null)
        {
            return null;
        }

        // Strip what can't belong to one line or one name: control characters,
        // line/paragraph separators, and format characters (bidirectional controls
        // among them, which could turn the text that names them around). Go by Unicode
        // categories rather than a list, so everything of those kinds is covered.
        var sb = new StringBuilder(s.Length);
        // Going by rune keeps a surrogate pair together as one character; an ill-formed surrogate
        // comes out as U+FFFD rather than a half pair.
        foreach (var rune in s.EnumerateRunes())
        {
            if (Rune.IsControl(rune))
            {
                continue;
            }

            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Format) // Cf: bidirectional controls among other things
            {
                continue;
            }

            sb.Append(rune.ToString());
        }

        // Trim after stripping, so spaces left at the ends by removed characters go too.
        var cleaned = sb.ToString().Trim();
        // Example: 600 chars with a high surrogate at index 499 keeps 499, since its low half at
        // 500 would be cut off. Only whole pairs are left here, so a high surrogate is always
        // followed by its low one.
        if (cleaned.Length > 500)
        {
            // Cut at 500 UTF-16 chars, but back off a char if that would split a
            // surrogate pair.
            cleaned = char.IsHighSurrogate(cleaned[499]) ? cleaned[..499] : cleaned[..500];
        }

        // Text that was all whitespace or stripped characters reads as null, the same as a missing
        // fact.
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>A listing known only by its folder name: no facts about it.</summary>
    public static AddonListing Named(string key) => new(key, key, null, null, null, null);
}
