using System.Text.RegularExpressions;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.IO;

namespace Provenance.Common.Game.Ashita;

/// <summary>An Ashita addon the player installed, as its own files say it is.</summary>
/// <param name="Listing">What it is called and what it says about itself.</param>
/// <param name="NotForAshitaV4">It uses the old <c>_addon</c> table and never assigns the addon fields.</param>
public sealed record AshitaAddon(AddonListing Listing, bool NotForAshitaV4);

/// <summary>Reads the addons of an Ashita install, straight from their .lua files.</summary>

public static partial class AshitaAddons
{
    // Only this much of an addon's main file is read.
    private const int MaxMainFile = 4 * 1024 * 1024;

    /// <summary>Every addon installed in the Ashita install at the given path.</summary>
    /// <param name="ashitaDir">The Ashita root - the folder with ashita-cli.exe in it.</param>
    public static IReadOnlyList<AshitaAddon> Scan(string ashitaDir, IReadOnlyDictionary<string, AddonDocs>? docs = null)
    {
        docs ??= AshitaDocs.Scan(ashitaDir);
        return LuaAddonFolders.Walk(Path.Combine(ashitaDir, "addons"), skipDotted: true)
            .Select(Folder => Read(Folder.Folder, Folder.Name, Folder.Script, docs))
            .OfType<AshitaAddon>()
            .OrderBy(a => a.Listing.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static AshitaAddon? Read(string dir, string name, string main, IReadOnlyDictionary<string, AddonDocs> docs)
    {
        // Only the head of the file is read, since nothing bounds its size.
        var Text = TextFiles.ReadHead(main, MaxMainFile);
        if (Text is null)
        {
            return null; // not a text file
        }

        var Fields = new Dictionary<string, string>(StringComparer.Ordinal);

        // The first assignment of each field wins; a field set from a local takes that local's string.
        Dictionary<string, string>? LocalValues = null;
        var OldShape = false;
        try
        {
            // Matches is lazy, so a timeout can stop the loop part-way. Fields found before that
            // are kept, and OldShape stays false.
            foreach (Match Assignment in Field().Matches(Text))
            {
                var Key = Assignment.Groups["key"].Value;
                if (Fields.ContainsKey(Key))
                {
                    continue;
                }

                // The locals are parsed only once, and only when some field is set from a local. A
                // local with no string value gives null.
                var Value = Assignment.Groups["value"].Success
                    ? Unescape(Assignment.Groups["value"].Value)
                    : (LocalValues ??= Locals(Text)).GetValueOrDefault(Assignment.Groups["local"].Value);

                // A value that AddonListing.Clean rejects is left out.
                if (AddonListing.Clean(Value) is { } Cleaned)
                {
                    Fields[Key] = Cleaned;
                }
            }

            // Only name, author and version count as assigned. A file that touches _addon and
            // assigns only desc still counts as the old shape.
            OldShape = OldTable().IsMatch(Text) && !Assigned().IsMatch(Text);
        }
        catch (RegexMatchTimeoutException)
        {
        }

        return new AshitaAddon(
            new AddonListing(
                Key: name,
                Name: Fields.GetValueOrDefault("name") ?? name,
                Version: Fields.GetValueOrDefault("version"),
                Author: Fields.GetValueOrDefault("author"),
                Description: Fields.GetValueOrDefault("desc"),
                Location: dir)
            {
                // The addon's own readme first, else the docs folder's entry for it.
                Docs = ReadmeFiles.Find(dir) ?? docs.GetValueOrDefault(name),
            },
            NotForAshitaV4: OldShape);
    }

    private static Dictionary<string, string> Locals(string text)
    {
        var Values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match Local in LocalString().Matches(text))
        {
            // TryAdd keeps the first string given to a local, matching the first-wins rule for
            // fields.
            Values.TryAdd(Local.Groups["id"].Value, Unescape(Local.Groups["value"].Value));
        }

        return Values;
    }

    // Both quote styles, or the name of a local.
    [GeneratedRegex(
        @"^[ \t]*addon\.(?<key>name|author|version|desc)[ \t]*=[ \t]*(?:(['""])(?<value>(?:\\.|(?!\1)[^\\\r\n])*)\1|(?<local>[A-Za-z_][A-Za-z0-9_]*)(?=[ \t]*(?:;|--|\r|$)))",
        RegexOptions.Multiline, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Field();

    /// <summary>
    /// Only \', \" and \\ are undone. For example, it\'s becomes it's, while \n stays as the two
    /// characters.
    /// </summary>
    private static string Unescape(string s)
        => Regex.Replace(s, @"\\(['""\\])", "$1");

    [GeneratedRegex(@"^[ \t]*local[ \t]+(?<id>[A-Za-z_][A-Za-z0-9_]*)[ \t]*=[ \t]*(['""])(?<value>(?:\\.|(?!\1)[^\\\r\n])*)\1", RegexOptions.Multiline, matchTimeoutMilliseconds: 1000)]
    private static partial Regex LocalString();

    [GeneratedRegex(@"^[ \t]*addon\.(?:name|author|version)[ \t]*=", RegexOptions.Multiline, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Assigned();

    /// <summary>
    /// The lookbehind and \b skip self._addon, my_addon and _addons.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.])_addon\b", RegexOptions.None, matchTimeoutMilliseconds: 1000)]
    private static partial Regex OldTable();
}
