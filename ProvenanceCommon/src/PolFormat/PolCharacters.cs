using System.Linq;
using System.Reflection;
using System.Text;

namespace Provenance.Common.PolFormat;

/// <summary>What <c>PlayOnline</c> can carry of what a user wrote, so the editor deletes a miss before it keys it rather than saving one no caret rejects.</summary>
/// <remarks>
/// The table is 65536 bits, so bit (1 &lt;&lt; (c &amp; 7)) of byte (c &gt;&gt; 3) says whether the game
/// carries the character. It is embedded in the build as a resource.
/// </remarks>
public static class PolCharacters
{
    /// <summary>The message the wizard surfaces when what the user wrote was full of what the viewer cannot carry.</summary>
    public const string CantSend = "PlayOnline can't send some of those characters.";

    /// <summary>The message the wizard surfaces when it dropped characters from what the user wrote.</summary>
    public const string LeftOut = "PlayOnline can't send some of those characters, so they were left out.";

    /// <summary>
    /// This is indexed by c - '｡', so it needs one entry per code point from U+FF61 to U+FF9F (63)
    /// and in that order.
    /// </summary>
    private const string FullForms = "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";
    // the first item the character carries on its own, the second with the dakuten or handakuten
    private const string Voiced = "ｳヴｶガｷギｸグｹゲｺゴｻザｼジｽズｾゼｿゾﾀダﾁヂﾂヅﾃデﾄドﾊバﾋビﾌブﾍベﾎボ";
    /// <summary>
    /// Pairs are laid out base first, then the joined form. Joined only looks at even positions.
    /// </summary>
    private const string SemiVoiced = "ﾊパﾋピﾌプﾍペﾎポ";

    /// <summary>
    /// The table is loaded at type initialisation, so a missing or short resource fails the first
    /// use of any member.
    /// </summary>
    private static readonly byte[] Table = Load();

    /// <summary>Whether <c>PlayOnline</c> carries a character.</summary>
    /// <param name="c">The character.</param>
    public static bool Carries(char c) => (Table[c >> 3] & (1 << (c & 7))) != 0;

    /// <summary>Whether the viewer can draw and send a character.</summary>
    /// <param name="c">The character.</param>
    /// <param name="newlines">Whether a multi-line frame holds them, so a line break passes.</param>
    public static bool Allowed(char c, bool newlines) => c switch
    {
        '\n' or '\r' => newlines,
        _ => c >= 0x20 && c != 0x7f && Carries(c)
    };

    /// <summary>Whether every character of the text, once widened, is allowed on a single line.</summary>
    /// <param name="text">The text.</param>
    public static bool All(string text) => FullWidth(text).All(c => Allowed(c, false));

    /// <summary>The text with its halfwidth katakana and voicing marks in the fullwidth forms the viewer draws.</summary>
    /// <param name="text">The text to set to rights.</param>
    public static string FullWidth(string text)
    {
        // Text with nothing in the halfwidth range comes back as the same instance.
        var first = text.AsSpan().IndexOfAnyInRange('｡', 'ﾟ');
        if (first < 0)
            return text;
        // The builder is seeded with the untouched prefix and sized to the whole text.
        var builder = new StringBuilder(text, 0, first, text.Length);
        for (var i = first; i < text.Length; i++)
        {
            var c = text[i];
            if (c is < '｡' or > 'ﾟ')
                builder.Append(c);
            else
            {
                // '\0' marks the end of the text, so a trailing base character takes its plain
                // form.
                var mark = i + 1 < text.Length ? text[i + 1] : '\0';
                // A base and its mark become one character, so ｶ followed by ﾞ gives ガ. A base
                // missing from the pairs keeps its own form, and the mark is widened on its own.
                var joined = mark switch { 'ﾟ' => Joined(SemiVoiced, c), 'ﾞ' => Joined(Voiced, c), _ => '\0' };
                if (joined != '\0')
                {
                    builder.Append(joined);
                    // This skips the mark that was just joined.
                    i++;
                }
                else
                    builder.Append(FullForms[c - '｡']);
            }
        }
        return builder.ToString();
    }

    /// <summary>The text with only what <c>PlayOnline</c> carries, after its halfwidth katakana are set to rights.</summary>
    /// <param name="text">The text as it is, a line break among what it holds.</param>
    /// <param name="newlines">Whether a multi-line frame holds a line break.</param>
    public static string Keep(string text, bool newlines) => Keep(text, newlines, out _);

    /// <summary>As <see cref="Keep(string,bool)"/>, and whether a character was dropped.</summary>
    /// <param name="text">The text as it is, a line break among what it holds.</param>
    /// <param name="newlines">Whether a multi-line frame holds a line break.</param>
    /// <param name="dropped">Whether the text came back without a character it had.</param>
    public static string Keep(string text, bool newlines, out bool dropped) =>
        Filter(text, c => Allowed(c, newlines), out dropped);

    /// <summary>The text with only what <c>PlayOnline</c> carries, its control characters left in.</summary>
    /// <param name="text">The text, whose halfwidth katakana are set to rights first.</param>
    public static string Sendable(string text) =>
        Filter(text, c => c < 0x20 || (c != 0x7f && Carries(c)), out _);

    private static string Filter(string text, Func<char, bool> keep, out bool dropped)
    {
        dropped = false;
        // Characters are judged in their widened form, and the widened text is what comes back
        // even when nothing is dropped.
        text = FullWidth(text);
        StringBuilder? builder = null;
        for (var i = 0; i < text.Length; i++)
        {
            if (keep(text[i]))
                builder?.Append(text[i]);
            else
            {
                dropped = true;
                // the first miss opens the builder with the good text behind it
                _ = builder ??= new StringBuilder(text, 0, i, text.Length);
            }
        }
        return builder?.ToString() ?? text;
    }

    private static char Joined(string pairs, char c)
    {
        for (var i = 0; i < pairs.Length; i += 2)
            if (pairs[i] == c)
                return pairs[i + 1];
        return '\0';
    }

    private static byte[] Load()
    {
        using var stream = typeof(PolCharacters).Assembly.GetManifestResourceStream(
            "Provenance.Common.PolFormat.PolCharacters.bin")
            ?? throw new InvalidOperationException("The table of characters PlayOnline can carry is missing from the build.");
        // The table holds 8192 bytes, one bit per UTF-16 code unit. ReadExactly throws if the
        // resource is shorter.
        var table = new byte[8192];
        stream.ReadExactly(table);
        return table;
    }
}
