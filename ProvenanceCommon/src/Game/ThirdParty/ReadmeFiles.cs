using System;
using System.IO;
using System.Linq;
using System.Text;

using Provenance.Common.IO;

namespace Provenance.Common.Game.ThirdParty;

// The README that travels with an installed plugin or addon, if its folder has one.
public static class ReadmeFiles
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, the cap for both finding and reading.
    /// </summary>
    const long MaxBytes = 1024 * 1024;

    static readonly (string Name, AddonDocsKind Kind)[] Names =
    {
        ("readme.md",   AddonDocsKind.Text),
        ("readme.txt",  AddonDocsKind.Text),
        ("readme",      AddonDocsKind.Text),
        ("readme.html", AddonDocsKind.Page),
        ("readme.htm",  AddonDocsKind.Page),
    };

    // The first readme a folder carries, in the order of Names.
    // Null when there isn't one, or there is one but it cannot be shown.
    public static AddonDocs? Find(string folder)
    {
        string[] files;
        // The folder is listed once and every name is matched against that one listing; a missing
        // or unreadable folder means no readme.
        try { files = Directory.EnumerateFiles(folder, "readme*").ToArray(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

        // The order of Names sets the priority, so readme.md wins over readme.txt and text files
        // over HTML pages.
        foreach (var (name, kind) in Names)
        {
            string? found = files.FirstOrDefault(f =>
                Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));
            // An empty or oversized candidate is passed over and the next name is tried.
            if (found is not null && SizeOk(found)) return new AddonDocs(kind, found);
        }

        return null;
    }

    public static bool IsMarkdown(string path) => Path.GetExtension(path).Equals(".md", StringComparison.OrdinalIgnoreCase);

    // Null when the file can't be read or is too large
    public static string? ReadText(string path)
    {
        try
        {
            using var stream = SharedFile.OpenRead(path);
            // Size is checked again because the file may have changed since Find.
            if (stream.Length > MaxBytes) return null;
            // Defaults to UTF-8 without a BOM; a byte order mark in the file overrides it.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), true);
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static bool SizeOk(string file)
    {
        try
        {
            long length = new FileInfo(file).Length;
            // A zero-length file counts as no readme.
            return length > 0 && length <= MaxBytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
