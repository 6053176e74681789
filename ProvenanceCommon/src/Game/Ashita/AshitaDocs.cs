/*
 * Scans Ashita's docs folder and keys each subfolder that ReadmeFiles.Find returns docs for by its
 * folder name, ignoring case; a missing or unreadable docs folder gives an empty result.
 */
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Ashita;

/// <summary>The addons' documentation in Ashita's <c>docs</c> folder, keyed on each subfolder's name.</summary>
public static class AshitaDocs
{
    public static IReadOnlyDictionary<string, AddonDocs> Scan(string ashitaDir)
    {
        Dictionary<string, AddonDocs> docs = new(StringComparer.OrdinalIgnoreCase);
        List<string> folders;
        try
        {
            // ToList enumerates inside the try, so listing errors are caught here and not in the
            // loop below.
            folders = Directory.EnumerateDirectories(Path.Combine(ashitaDir, "docs")).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return docs; }
        foreach (string folder in folders)
        {
            AddonDocs? found = ReadmeFiles.Find(folder);
            // TryAdd keeps the first folder when two names differ only in case.
            if (found is not null) docs.TryAdd(Path.GetFileName(folder), found);
        }
        return docs;
    }
}
