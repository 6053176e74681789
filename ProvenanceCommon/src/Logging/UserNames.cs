using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Text.RegularExpressions;

namespace Provenance.Common.Logging;

/// <summary>
/// Keeps the user's name out of the paths a log line carries, so a log can be shared with whoever
/// is trying to help. The hiding happens where the value is joined into a line, so it holds in
/// every copy of it.
/// </summary>
public static partial class UserNames
{
    /// <summary>The word a hidden value is rendered as.</summary>
    public const string Hidden = "<user>";

    /// <summary>
    /// <paramref name="text"/> with this machine's user hidden wherever one appears: the
    /// signed-in folder anywhere under the profile's own folder, and the folder name wherever a
    /// line carries a local Users folder.
    /// </summary>
    /// <remarks>
    /// Both are recognised by structure rather than from a list - a folder under <c>Users</c>,
    /// whatever it is called. Shared and default profile folders are left as they are.
    /// </remarks>
    public static string Hide(string text) => Hide(text, Own);

    /// <summary>The same hiding against an explicit folder, so the cut can be checked without this machine's profile.</summary>
    internal static string Hide(string text, string home) => Hide(text, OwnFolder(home));

    /// <param name="own">
    /// The profile's own folder, matched as a path. Null where the profile's folder cannot be
    /// used as one.
    /// </param>
    private static string Hide(string text, Regex? own)
    {
        // Both passes below need a separator, so text without one is returned unchanged.
        if (!text.Contains('\\') && !text.Contains('/'))
        {
            // No folder to be in; this is the path every log line goes through, so the check
            // is kept cheap.
            return text;
        }

        if (own is not null)
        {
            // This machine's folder is hidden first, keeping the path above it. For a home of
            // C:\Users\someone the pattern is C:, Users and someone joined by one or two slashes,
            // and only "someone" becomes <user>.
            text = own.Replace(text, "${above}" + Hidden);
        }

        // The second pass covers any other Users folder. A name already turned into <user> is not
        // matched again, because every name class excludes < and >.
        return InUsers().Replace(text, HideName);
    }

    /// <summary>
    /// The folder regardless of case - the profile's name is stored in the case the machine
    /// reports and a log line reaches wherever the path was typed by hand.
    /// </summary>
    private static Regex? OwnFolder(string home)
    {
        // Two pieces mark this machine's folder: the path above it and its name. The name must
        // end there, so a longer folder name beside it is not cut; {1,2} allows a doubled
        // separator
        string[] parts = home.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // A home such as "C:\" has no folder above its name, so only the Users rule applies.
        if (parts.Length < 2)
        {
            return null;
        }

        // Either slash, single or doubled, is accepted between the pieces above the name.
        string above = string.Join(@"[\\/]{1,2}", parts[..^1].Select(Regex.Escape));
        // (?![\w-]) keeps "someone" from matching inside "someone2" or "someone-old"; (?!\.\w)
        // keeps it from matching the start of "someone.old".
        return new Regex(
            $@"(?<above>{above}[\\/]{{1,2}}){Regex.Escape(parts[^1])}(?![\w-])(?!\.\w)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>the name, at most; what ends it is whatever the rule that found it allows to follow it.</summary>
    [GeneratedRegex(
        """
        (?<root>(?:(?<![\w.])[a-z]:|(?<![\w.:\\/])[\\/]{2}[^\\/\s]{1,64})[\\/]{1,2}Users[\\/]{1,2})
        (?:(?<name>[^\\/:*?"<>|\r\n]{1,40}?)(?='(?:[\s.,;)]|\z))
          |(?<name>[^\\/:*?"<>|\s]{1,40}(?:\x20[^\\/:*?"<>|\s]{1,40}){0,2}?)(?=[\\/])
          |(?<name>[^\\/:*?"<>|\s,;]{1,40}(?:\x20[^\\/:*?"<>|\s,;]{1,40}){0,2}))
        """, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant)]
    private static partial Regex InUsers();

    /// <summary>Folders that are never a username: the shared and default profiles.</summary>
    private static readonly string[] NobodysFolders = ["Public", "Default", "Default User", "All Users"];

    /// <summary>The name with trailing punctuation set apart, so "Public." is still the shared folder and the punctuation stays in the line.</summary>
    private static string HideName(Match found)
    {
        var name = found.Groups["name"].Value;
        // A name that is all trailing punctuation leaves bare empty, and the match is kept as
        // found.
        var bare = name.TrimEnd('.', '\'', ')', ']');
        // Shared folder names are compared ignoring case. The stripped punctuation is put back
        // after <user>.
        return bare.Length == 0 || NobodysFolders.Contains(bare, StringComparer.OrdinalIgnoreCase)
            ? found.Value
            : found.Groups["root"].Value + Hidden + name[bare.Length..];
    }

    /// <summary>
    /// Hide would cut at this - the signed-in account's profile folder.
    /// </summary>
    private static readonly Regex? Own = OwnFolder(AppPaths.UserProfile);
}
