using System.Runtime.InteropServices;

namespace Provenance.Wpf.Controls;

/// <summary>
/// No-break glue: inside known names and short quoted text a space
/// becomes U+00A0, so greedy wrapping has nothing to break at there.
/// </summary>
public static class NoBreak
{
    private const char Space = '\u00A0';

    /// <summary>
    /// The longest quoted text that is glued. Longer text is left spaced
    /// — gluing a whole message would force a window as wide as its
    /// longest line.
    /// </summary>
    private const int LongestQuoted = 40;

    /// <summary>
    /// Returns <paramref name="text"/> with the known names and short
    /// quoted text glued.
    /// </summary>
    public static string Glue(string text)
    {
        // The match is ordinal and case-sensitive. Every occurrence of a name is glued.
        foreach (string name in Names)
        {
            if (text.Contains(name, StringComparison.Ordinal))
            {
                text = text.Replace(name, name.Replace(' ', Space),
                    StringComparison.Ordinal);
            }
        }
        // A player's own name is quoted text with no fixed spelling, so
        // the glue rides the quoting: short quoted text is a name, and
        // names never wrap.
        int open = text.IndexOf('"');
        // Quotes pair up in order, and an unmatched last quote is left alone. Each space is
        // replaced by one character, so the indices stay valid.
        while (open >= 0)
        {
            int close = text.IndexOf('"', open + 1);
            if (close < 0)
            {
                break;
            }
            // The count covers only the text between the quotes: open 5 and close 14 give 8
            // characters.
            if (close - open - 1 <= LongestQuoted)
            {
                text = text[..open] +
                    text[open..(close + 1)].Replace(' ', Space) +
                    text[(close + 1)..];
            }
            // The search resumes after the closing quote, so that quote never opens a new pair.
            open = text.IndexOf('"', close + 1);
        }
        return text;
    }

    /// <summary>
    /// The names that are always glued.
    /// </summary>
    private static readonly string[] Names =
    {
        "PlayOnline Viewer", "FINAL FANTASY XI",
        "Square Enix", "Log In Automatically", "Start Game Automatically",
    };
}
