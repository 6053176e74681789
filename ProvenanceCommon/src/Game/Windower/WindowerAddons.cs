using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.IO;
namespace Provenance.Common.Game.Windower;

/// <summary>What an <c>addons/</c> folder registers.</summary>
public static partial class WindowerAddons
{
    /// <summary>The read cap: the whole of a real <c>_addon =</c> line fits within the first 64KB.</summary>
    private const int MaxRead = 65536;

    /// <summary>Bounds every Regex run so a pathological header cannot stall a caller.</summary>
    private const int RegexMs = 500;

    /// <summary>
    /// Every addon folder under “addons” with its main file and the header it declares,
    /// sorted by name.
    /// </summary>
    /// <param name="windowerDir">The Windower install root.</param>
    /// <param name="addonsXml">
    /// The updater's own index (<c>updates\addons.xml</c>), for the author and description a
    /// header leaves out; read from <paramref name="windowerDir"/> when not given.
    /// </param>
    /// <param name="readmes">Resolve each folder's documentation.</param>
    public static IReadOnlyList<WindowerAddonInfo> Scan(string windowerDir,
        IReadOnlyDictionary<string, WindowerAddonEntry> addonsXml = null, bool readmes = false)
    {
        var dir = Path.Combine(windowerDir, "addons");
        // With no addons folder there are no listings, and the updater's index is never read.
        if (!Directory.Exists(dir)) return Array.Empty<WindowerAddonInfo>();
        // The index is loaded once per scan and shared by every folder.
        addonsXml ??= AddonsXml(windowerDir);

        var found = new List<WindowerAddonInfo>();
        foreach (var (name, path, main) in LuaAddonFolders.Walk(dir, false))
        {
            // An unreadable main file gives null and is read as empty text, so the listing falls
            // back to the folder name with no version or author.
            var head = TextFiles.ReadHead(main, MaxRead);
            var header = ReadHeader(head ?? "");
            addonsXml.TryGetValue(name, out var meta);
            // The header's author wins over the index's; the description comes only from the
            // index.
            found.Add(new WindowerAddonInfo(new AddonListing(name, header.Name ?? name, header.Version,
                header.Author ?? meta?.Author, meta?.Description,
                path) { Docs = readmes ? ReadmeFiles.Find(path) : null }, main));
        }
        return found.OrderBy(a => a.Listing.Key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The addon folders that hold a main file named after the folder, without reading any
    /// header. The cache answers for folders it already probed and keeps only the folders
    /// seen in this scan.
    /// </summary>
    /// <param name="cache">The probe cache; its survivors are this profile’s folder listing.</param>
    internal static IReadOnlyList<WindowerAddonInfo> ScanForLaunch(string windowerDir, WindowerScanCache cache)
    {
        var dir = Path.Combine(windowerDir, "addons");
        if (!Directory.Exists(dir))
        {
            cache.KeepAddons(new HashSet<string>()); //An absent dir is an empty census, not an unknown.
            return Array.Empty<WindowerAddonInfo>();
        }
        List<DirectoryInfo> subs;
        // ToList runs the enumeration inside the try, so a listing failure returns empty and
        // leaves the cache as it was.
        try { subs = new DirectoryInfo(dir).EnumerateDirectories().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Array.Empty<WindowerAddonInfo>(); }

        var census = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<WindowerAddonInfo>();
        foreach (var di in subs)
        {
            var name = di.Name;
            // "libs" holds shared libraries, not an addon, in any letter case.
            if (name.Length == 0 || name.Equals("libs", StringComparison.OrdinalIgnoreCase)) continue;
            bool main;
            try
            {
                // The main file name ignores case, so folder "Rings" with "rings.lua" counts.
                main = cache.AddonMain(di, () => di.EnumerateFiles("*.lua").Any(
                    f => f.Name.Equals(name + ".lua", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Reached only when the probe did not throw, so a folder that failed to list drops out
            // of the census and so out of the cache.
            census.Add(name); //The probe saw it.
            var path = Path.Combine(dir, name);
            if (main) found.Add(new WindowerAddonInfo(new AddonListing(name, name, null, null, null, path),
                Path.Combine(path, name + ".lua")));
        }
        cache.KeepAddons(census);
        return found.OrderBy(a => a.Listing.Key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An addon's own <c>_addon</c> fields, when it declares them: the first uncommented
    /// <c>_addon.name</c>, <c>_addon.author</c> and <c>_addon.version</c> assignments. Name and
    /// author are taken only as string literals; the version also as a plain number. Only the
    /// first <see cref="MaxRead"/> characters are read, and a regex timeout keeps what was
    /// already found.
    /// </summary>
    internal static Header ReadHeader(string lua)
    {
        // Assignments past the cap are never seen, even when the caller passes longer text.
        if (lua.Length > MaxRead) lua = lua[..MaxRead];
        string name = null, author = null, version = null;
        try
        {
            // The lookbehind rejects "_addon" after a word character or dot, so "my_addon.name"
            // and "t._addon.name" never match.
            foreach (Match m in Field().Matches(lua))
            {
                // Any "--" earlier on the line, even inside a string, hides the match.
                if (Commented(lua, m.Index)) continue;
                var key = m.Groups["k"].Value;
                var value = m.Groups["v"].Value;
                switch (key)
                {
                    // The first assignment that yields a value wins; a name given as a number
                    // yields null, so a later literal can still fill it.
                    case "name": name ??= Text(value); break;
                    case "author": author ??= Text(value); break;
                    case "version":
                        // Both _addon.version = '1.2' and _addon.version = 1.2 give "1.2".
                        version ??= Text(value) ?? (Number().IsMatch(value) ? value : null);
                        break;
                }
            }
        }
        catch (RegexMatchTimeoutException) { } //Take what was already found.
        return new Header(AddonListing.Clean(name), AddonListing.Clean(author), AddonListing.Clean(version));
    }

    /// <summary>Whether a <c>--</c> comes before the match on its line.</summary>
    private static bool Commented(string lua, int at)
    {
        // Start of the match's line: one past the previous newline, or 0 on the first line.
        var start = lua.LastIndexOf('\n', Math.Max(0, at - 1)) + 1;
        return lua.AsSpan(start, at - start).Contains("--", StringComparison.Ordinal);
    }

    private static string Text(string value)
    {
        var m = StringLiteral().Match(value);
        // The literal must span the whole captured value, so a bare number gives null here. A
        // timeout in Unquote also lands in ReadHeader's catch.
        return m.Success && m.Index == 0 && m.Length == value.Length ? Unquote(m) : null;
    }

    /// <remarks>
    /// A long string is taken verbatim. In a quoted one, <c>\n</c> and <c>\t</c> become newline
    /// and tab, and any other escaped character stands for itself (“\q” is “q”).
    /// </remarks>
    private static string Unquote(Match m) => m.Groups["long"].Success
        ? m.Groups["long"].Value
        : Regex.Replace(m.Groups["s"].Value, @"\\(.)", e => e.Groups[1].Value switch
        {
            "n" => "\n", "t" => "\t", var c => c,
        }, RegexOptions.None, TimeSpan.FromMilliseconds(RegexMs));

    /// <summary>
    /// The updater's own index, “updates\addons.xml”: author and description by addon name,
    /// matched case-insensitively. A later duplicate never displaces the first entry; a missing
    /// or unreadable file gives an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, WindowerAddonEntry> AddonsXml(string windowerDir)
    {
        var map = new Dictionary<string, WindowerAddonEntry>(StringComparer.OrdinalIgnoreCase);
        // A null document yields an empty map.
        var doc = TextFiles.LoadXml(Path.Combine(windowerDir, "updates", "addons.xml"));
        foreach (var e in doc?.Root?.Elements("addon") ?? Array.Empty<XElement>())
        {
            // Trimmed, so " rings " and "rings" share a key; blank names are skipped.
            var name = ((string)e.Element("name"))?.Trim();
            if (!string.IsNullOrEmpty(name) && !map.ContainsKey(name))
                map[name] = new WindowerAddonEntry(
                    AddonListing.Clean((string)e.Element("author")),
                    ((string)e.Element("description")) is { } d ? AddonListing.Clean(WindowerText.Spaces(d)) : null);
        }
        return map;
    }

    /// <summary>
    /// The long bracket closes only on the same run of <c>=</c> that opened it.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.])_addon\s*\.\s*(?<k>name|author|version)\s*=\s*" +
        @"(?<v>'(?:\\.|[^'\\\r\n]){0,256}'|""(?:\\.|[^""\\\r\n]){0,256}""|" +
        @"\[(=*)\[[^\r\n]{0,256}?\]\1\]|[0-9][0-9.]{0,31})",
        RegexOptions.None, RegexMs)]
    private static partial Regex Field();

    /// <summary>
    /// The same three literal forms as Field's value, with both quoted forms captured into "s". A
    /// quoted value over 256 characters fails Field, so that assignment is never seen.
    /// </summary>
    [GeneratedRegex(@"'(?<s>(?:\\.|[^'\\\r\n]){0,256})'|""(?<s>(?:\\.|[^""\\\r\n]){0,256})""|" +
        @"\[(?<eq>=*)\[(?<long>[^\r\n]{0,256}?)\]\k<eq>\]", RegexOptions.None, RegexMs)]
    private static partial Regex StringLiteral();

    /// <summary>
    /// Whole-string match: "1.2.3" passes, "v1" does not.
    /// </summary>
    [GeneratedRegex(@"^[0-9][0-9.]*$", RegexOptions.None, RegexMs)]
    private static partial Regex Number();

    /// <param name="Author">The header's author, or none.</param>
    /// <param name="Version">Read version, or none.</param>
    internal sealed record Header(string Name, string Author, string Version);
}
