namespace Provenance.Common.PolFormat;

/// <summary>The viewer's chat language filter: the words it hides, one a line in <c>data\common\ngword.txt</c>.</summary>
public sealed class PolLanguageFilter(IReadOnlyList<string> words)
{
    /// <summary>The viewer's word list, or null when the viewer has none or it can't be read.</summary>
    public static PolLanguageFilter? Load(string viewerDir)
    {
        try
        {
            var path = Path.Combine(viewerDir, "data", "common", "ngword.txt");
            // ReadAllLines follows a byte order mark, so a UTF-16 list reads as well as a UTF-8 one.
            return File.Exists(path)
                ? new PolLanguageFilter(File.ReadAllLines(path).Select(w => w.Trim()).Where(w => w.Length > 0).ToList())
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The text with each word of the list, in any case, covered by as many asterisks.</summary>
    public string Apply(string text)
    {
        foreach (var word in words)
            for (var at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                text = string.Concat(text.AsSpan(0, at), new string('*', word.Length), text.AsSpan(at + word.Length));
        return text;
    }
}
