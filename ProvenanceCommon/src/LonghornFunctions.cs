using System.Text.RegularExpressions;

namespace Provenance.Common;

/// <summary>
/// Reads relevant metadata from .addon files.
/// </summary>
public static partial class LonghornFunctions
{
    /// <summary>
    /// The Addon text input string match pattern.
    /// </summary>
    public static Regex AddonPattern() => MyRegex();

    /// <summary>
    /// The Addon Search string match pattern.
    /// </summary>
    public static Regex AddonStringPattern() => MyRegex1();

    /// <summary>
    /// The Addon Search string match pattern for the long-hand syntax.
    /// </summary>
    public static Regex AddonLongStringPattern() => MyRegex2();

    /// <summary>
    /// The Numbers-Only Search string match pattern.
    /// </summary>
    public static Regex AddonNumberPattern() => MyRegex3();

    /// <summary>
    /// Whitespace run match pattern.
    /// </summary>
    public static Regex AddonWhitespacePattern() => MyRegex5();

    /// <summary>
    /// A little hack to get the duplicated quote characters from the addon pattern.
    /// </summary>
    public static Regex AddonPatternQuote() => MyRegex4();

    [GeneratedRegex(@"(?<![\w.])_addon\s*\.\s*(?<k>name|author|version)\s*=\s*(?<v>'(?:\\.|[^'\\\r\n]){0,256}'|""(?:\\.|[^""\\\r\n]){0,256}""|\[(=*)\[[^\r\n]{0,256}?\]\1\]|[0-9][0-9.]{0,31})", RegexOptions.None, 500)]
    private static partial Regex MyRegex();

    [GeneratedRegex("'(?<s>(?:\\\\.|[^'\\\\\\r\\n]){0,256})'|\"(?<s>(?:\\\\.|[^\"\\\\\\r\\n]){0,256})\"|\\[(?<eq>=*)\\[(?<long>[^\\r\\n]{0,256}?)\\]\\k<eq>\\]", RegexOptions.None, 500)]
    private static partial Regex MyRegex1();

    [GeneratedRegex(@"'(?<s>(?:\\.|[^'\\\r\n]){0,256})'|""(?<s>(?:\\.|[^""\\\r\n]){0,256})""|\[(?<eq>=*)\[(?<long>[^\r\n]{0,256}?)\]\k<eq>\]", RegexOptions.None, 500)]
    private static partial Regex MyRegex2();

    [GeneratedRegex("^[0-9][0-9.]*$", RegexOptions.None, 500)]
    private static partial Regex MyRegex3();

    [GeneratedRegex(@"\s+")]
    private static partial Regex MyRegex5();

    [GeneratedRegex(@"(?<=[ =])'.*'(?=[ ,)]|$)")]
    private static partial Regex MyRegex4();
}
