using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace Provenance.Common.Game.Windower;

/// <param name="Path">Path within the archive, e.g. “addons/rings/rings.lua".</param>
/// <param name="Sha">The blob's sha.</param>
public sealed record WindowerAddonFile(string Path, string Sha);

/// <param name="Name">The folder's own name.</param>
/// <param name="MainPath">Within the archive, e.g. “addons/rings/rings.lua".</param>
/// <param name="Files">Every file under this addon's folder.</param>
public sealed record WindowerAddon(string Name, string MainPath, IReadOnlyList<WindowerAddonFile> Files);

/// <summary>The Windower Lua repository's tree: its addon folders and its shared libraries.</summary>
public sealed class WindowerAddonTree
{
    private WindowerAddonTree(string sha, string url, IReadOnlyList<WindowerAddonFile> blobs)
    {
        Sha = sha; Url = url;
        var folders = new Dictionary<string, List<WindowerAddonFile>>(StringComparer.Ordinal); //Folder path components are literal.
        var addons = new List<WindowerAddon>();

        foreach (var b in blobs)
        {
            // At most three parts, so "addons/rings/sub/x.lua" gives "addons", "rings",
            // "sub/x.lua" and nested files still group under "rings".
            var p = b.Path.Split(Slashes, 3);
            // Files directly under "addons" have only two parts and belong to no folder.
            if (p.Length < 3 || p[0] != "addons") continue;
            if (!folders.TryGetValue(p[1], out var list)) folders.Add(p[1], list = new List<WindowerAddonFile>());
            list.Add(b);
        }
        foreach (var (name, files) in folders)
        {
            // The main file must sit directly in the folder; "sub/rings.lua" never equals
            // "rings.lua".
            var main = files.FirstOrDefault(f => f.Path.Split(Slashes, 3)[2]
                .Equals(name + ".lua", StringComparison.OrdinalIgnoreCase));
            // A folder without its main file, such as "libs" unless it holds libs.lua, is not an
            // addon.
            if (main != null) addons.Add(new WindowerAddon(name, main.Path, files));
        }
        Addons = addons;
        // Every file under "libs" counts, nested ones too.
        Libs = blobs.Where(b => { var p = b.Path.Split(Slashes, 3);
            return p != null && p.Length == 3 && p[0] == "addons" && p[1] == "libs"; }).ToList();
    }

    public string Sha { get; }

    public string Url { get; }

    public IReadOnlyList<WindowerAddon> Addons { get; }

    public IReadOnlyList<WindowerAddonFile> Libs { get; }

    /// <summary>The cached listing, next to the updater's addons.xml.</summary>
    public static string CachePath(string windowerDir) => Path.Combine(windowerDir, "updates", "addons.json");

    /// <summary>The “addons” directory under the Windower install's “updates” folder.</summary>
    public static string ZipPath(string windowerDir) => Path.Combine(windowerDir, "updates", "addons");

    /// <summary>
    /// A path within the archive, under its top directory “Lua-” followed by
    /// <paramref name="branch"/>.
    /// </summary>
    public static string ZipEntry(string branch, string path) => "Lua-" + branch + "/" + path;

    public static WindowerAddonTree Load(string file)
    {
        // A read failure gives null, as unparsable content does.
        try { return Parse(File.ReadAllBytes(file)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The tree listing in its git/trees JSON form; null when the JSON is malformed, its root is
    /// not an object, or it lacks the sha, url or tree array. Only blobs with a path and a sha
    /// are kept.
    /// </summary>
    public static WindowerAddonTree Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            // JsonDocument.Parse takes memory rather than a span, so the bytes are copied into an
            // array the document holds until disposal.
            using var doc = JsonDocument.Parse(json.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var sha = Text(root, "sha");
            var url = Text(root, "url");
            if (sha == null || url == null) return null;
            if (!root.TryGetProperty("tree", out var tree) || tree.ValueKind != JsonValueKind.Array) return null;

            var blobs = new List<WindowerAddonFile>();
            foreach (var d in tree.EnumerateArray())
            {
                // Subdirectory entries and non-object items are skipped.
                if (d.ValueKind != JsonValueKind.Object || Text(d, "type") != "blob") continue;
                var path = Text(d, "path");
                if (path == null || path.Length == 0) continue;
                var s = Text(d, "sha");
                // A blob without a string sha is dropped rather than failing the whole tree.
                if (s != null) blobs.Add(new WindowerAddonFile(path, s));
            }
            return new WindowerAddonTree(sha, url, blobs);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The addon of that name, as <see cref="WindowerText.FindByName"/> matches it.</summary>
    public WindowerAddon Find(string name) => WindowerText.FindByName(Addons, a => a.Name, name);

    /// <summary>Whether the addon's main file exists under the Windower install.</summary>
    public static bool IsInstalled(WindowerAddon addon, string windowerDir) =>
        File.Exists(Path.Combine(windowerDir, addon.MainPath));

    /// <summary>
    /// A link to the addon's readme.md, else its readme.txt, directly in its folder in the
    /// upstream GitHub repository at <paramref name="branch"/>; null when the folder holds
    /// neither or the path has an empty, “.” or “..” segment.
    /// </summary>
    public static string ReadmeLink(WindowerAddon addon, string branch)
    {
        // Split without a limit, so only files directly in the addon folder have three parts.
        string[] Find(string name) => addon.Files.Select(f => f.Path.Split(Slashes))
            .FirstOrDefault(p => p.Length == 3 && p[2].Equals(name, StringComparison.OrdinalIgnoreCase));
        // readme.md wins whatever the file order.
        var p = Find("readme.md") ?? Find("readme.txt");
        // EscapeDataString leaves "." and ".." as they are, and a browser would collapse them into
        // another path. Backslashes become "/": branch "dev" and "addons\rings\readme.md" give
        // .../blob/dev/addons/rings/readme.md.
        return p == null || p.Any(c => c is "" or "." or "..")
            ? null
            : "https://github.com/Windower/Lua/blob/" + Uri.EscapeDataString(branch) + "/" +
              string.Join('/', p.Select(Uri.EscapeDataString)); //The archive's path verbatim, one escaped segment each.
    }

    private static readonly char[] Slashes = { '/', '\\' }; //Either separator splits a path.

    /// <summary>
    /// Whether a path is an addon's own user data, “addons/&lt;addon&gt;/data/…” for any
    /// addon folder but “libs”, which a refresh writes only when it is missing.
    /// </summary>
    public static bool OnlyIfMissing(string path)
    {
        var p = path.Split(Slashes, 4);
        // "addons/rings/data/a/b.xml" splits into four with "a/b.xml" last, so it counts;
        // "addons/libs/data/x.lua" does not, nor "addons/rings/data" with only three parts.
        return p is not null && p.Length == 4 && p[2] == "data" && p[1] != "libs";
    }

    /// <summary>
    /// A property of another kind counts as absent, so a numeric sha makes Parse return null.
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
