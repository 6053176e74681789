namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>
/// Text formatting shared by the viewmodels.
/// </summary>
static class TextBits
{
    /// <summary>A duration shaped for reading: "4m 09s" from a minute, "9s" before.</summary>
    internal static string Seconds(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"{t.TotalSeconds:0}s" : $"{(int)t.TotalMinutes}m {t.Seconds:00}s";

    /// <summary>
    /// One-line preview, cut at a word boundary where one lies past half of `max`, ending in "...".
    /// </summary>
    internal static string Preview(string text, int max)
    {
        text = text.ReplaceLineEndings(" ").Trim();
        if (text.Length <= max) return text;
        // The search runs backwards from index max, so a space at max itself counts. Example: max
        // 10, space at 7 (more than 5) gives 7 chars plus "...".
        var cut = text.LastIndexOf(' ', max);
        return (cut > max / 2 ? text[..cut] : text[..max]).TrimEnd() + "...";
    }

    /// <summary>
    /// "\r\n" goes first so it becomes one space, not two.
    /// </summary>
    internal static string OneLine(string s) => s.Replace("\r\n", " ").Replace('\n', ' ');
}
