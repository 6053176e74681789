namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// The Lua add-on folders both Lua platforms publish the same way: every top-level
/// folder holding a script of its own with the folder's own name.
/// </summary>
public static class LuaAddonFolders
{
    /// <summary>
    /// Every folder holding its own script, as its name, its full path, and the script
    /// path itself. A "libs" folder is skipped, and so is an unreadable folder, as if it
    /// weren't there. <paramref name="skipDotted"/> also skips folders whose names start
    /// with a dot.
    /// </summary>
    public static IReadOnlyList<(string Name, string Folder, string Script)> Walk(
        string addonsDir, bool skipDotted)
    {
        List<string> directories;
        try
        {
            // A missing folder gives an empty list rather than an error. ToList is inside the try
            // because enumeration can fail while it runs.
            directories = Directory.Exists(addonsDir)
                ? Directory.EnumerateDirectories(addonsDir).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        var found = new List<(string Name, string Folder, string Script)>();
        foreach (var folder in directories)
        {
            var name = Path.GetFileName(folder);
            // Dotted folders are skipped only when asked; "libs" is skipped whatever its case.
            if (name.Length == 0 || name.Equals("libs", StringComparison.OrdinalIgnoreCase)
                || skipDotted && name[0] == '.')
            {
                continue;
            }

            string? script;
            try
            {
                // Matched case-insensitively, so Foo/foo.lua counts. The first match is taken when
                // several casings exist, and the path keeps the file's own casing.
                script = Directory.EnumerateFiles(folder, "*.lua").FirstOrDefault(f =>
                    Path.GetFileName(f).Equals(name + ".lua", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is left out and the walk goes on.
                continue;
            }

            if (script is not null)
            {
                found.Add((name, folder, script));
            }
        }

        return found;
    }
}
