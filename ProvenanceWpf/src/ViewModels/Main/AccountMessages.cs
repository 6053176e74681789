using System.IO;
using System.Text.RegularExpressions;
using Provenance.Common;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// The saved messages an account leaves behind, and removing them with the account.
/// </summary>
internal static partial class AccountMessages
{
    /// <summary>
    /// The names, after the account's id and its full stop, of the files that are an account's saved messages.
    /// </summary>
    /// <remarks>
    /// One account's records stay beside another's in the messages folder, told apart only by an id
    /// that opens the file's name. A file kept for being unreadable carries a timestamp after the name,
    /// and a temporary one a 32-digit hex name.
    /// </remarks>
    [GeneratedRegex(@"^(dat|journal\.dat|deleted\.dat|answered\.dat|groups\.dat)(\.\d{14}\.unreadable|\.[0-9a-f]{32}\.tmp)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Kept();

    /// <summary>
    /// The folder the saved messages are kept in, under this app's data folder, or null when there is no
    /// data folder.
    /// </summary>
    internal static string? Folder =>
        AppPaths.UserData is { } data ? Path.Combine(data, "messages") : null;

    /// <summary>
    /// Deletes the saved messages an account leaves behind, returning how many files went.
    /// </summary>
    /// <remarks>
    /// Only the names the messages are kept under, taken apart on the full stop after the id. A bare
    /// StartsWith would take an account whose id is 1234 with 12345's.
    /// </remarks>
    internal static int Delete(string profileId, string? folder = null)
    {
        folder ??= Folder;
        int count = 0;
        // With an empty id the prefix would be a lone full stop, so nothing is deleted and 0 comes
        // back.
        if (profileId.Length == 0 || folder is null || !Directory.Exists(folder))
        {
            return count;
        }
        string prefix = profileId + ".";
        try
        {
            // The wildcard only narrows the search. The regex then checks what follows the prefix.
            foreach (var file in Directory.EnumerateFiles(folder, prefix + "*"))
            {
                string name = Path.GetFileName(file);
                // For id 1234, "1234.journal.dat" and "1234.dat" followed by a 14-digit stamp and
                // ".unreadable" both go. "1234.notes.txt" stays.
                if (Kept().IsMatch(name[prefix.Length..]))
                {
                    // Each file fails on its own, so one locked file doesn't stop the rest, and
                    // count holds only the files that really went.
                    try
                    {
                        File.Delete(file);
                        count++;
                    }
                    // A locked or vanished message file is noise, not a reason to keep the account.
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Log.Warning(ex, "Could not delete the saved messages file {Name} of account {Id}", name, profileId);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the listing itself fails, the files deleted before that are still counted.
            Log.Warning(ex, "Could not look through the saved messages of account {Id}", profileId);
        }
        return count;
    }
}
