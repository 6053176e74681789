using System.Globalization;
using Provenance.Common.Game;
using Provenance.Common.Hook;
using Provenance.Common.IO;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// The character list the game writes when it shows the lobby screen, taken up as the account's so the next launch of that
/// account has it.
/// </summary>
/// <remarks>
/// One record per line of tab-separated literal fields: the slot, the name, and the world the character sits on.
/// </remarks>
public static class LobbyList
{
    /// <summary>
    /// Returns true only when AutoLogin.Listed held for some profile's list. Games whose profile is
    /// no longer in the settings are skipped, and their file is left alone.
    /// </summary>
    public static bool Take(
        ISettingsService settings,
        Func<IEnumerable<(int Pid, string ProfileId)>> games = null)
    {
        // This cheap check comes first, so the session records are only read when some game has
        // left a list.
        if (!HookFiles.Any("slots")) return false;
        var any = false;
        foreach (var (pid, profileId) in (games ?? Running)())
            if (settings.Current.Profiles.Any(a => a.Id == profileId))
                try
                {
                    var file = HookFiles.PathFor(pid, "slots");
                    var text = Read(file);
                    if (text is null) continue;
                    var list = Parse(text);
                    if (list is not null) settings.SaveChange(s =>
                        any |= s.Profiles.FirstOrDefault(a => a.Id == profileId) is { } a && AutoLogin.Listed(a, list));
                    // The file is only deleted if it is still what was read and was finished: the game can write the list
                    // again while it is being taken up, and an unfinished or newer list is left for the next look.
                    if (Read(file) == text && (text.Length == 0 || text.EndsWith('\n'))) HookFiles.Delete(pid, "slots");
                }
                catch (Exception e)
                {
                    // Only one warning is written per pid for the life of the process, so a file
                    // that keeps failing doesn't fill the log on every look.
                    if (Warned.Add(pid))
                        Log.Warning("The game's character list couldn't be taken up ({Error}: {Message})", e.GetType().Name, e.Message);
                }
        return any;
    }

    private static readonly HashSet<int> Warned = [];

    /// <summary>The file if there is one to take up, or null when there isn't, which leaves it to the next look.</summary>
    private static string Read(string path)
    {
        // A file over 4096 bytes reads as "". Parse gives null for it, and the second read
        // matches, so it is deleted rather than retried forever.
        try { var f = new FileInfo(path); return !f.Exists ? null : f.Length > 4096 ? "" : SharedFile.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>A character per line if the whole of the text is a character list, else null. The engine always ends its last line.</summary>
    public static List<AccountCharacter> Parse(string text)
    {
        // The whole of the text is a list or none of it is: a half-written one is held back whole, never a few kept
        // characters short, which is what reading each line on its own would make of one the game hadn't finished writing.
        if (!text.EndsWith('\n')) return null;
        var list = new List<AccountCharacter>();
        // Dropping \r lets CRLF files parse, and blank lines are skipped.
        foreach (var line in text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = line.Split('\t');
            // NumberStyles.None takes digits only, with no sign or spaces. A repeated slot rejects
            // the whole list.
            if (f.Length != 3 || !int.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out var slot)
                || !AutoLogin.IsSlot(slot) || list.Any(c => c.Slot == slot) || !AutoLogin.IsName(f[1]))
                return null;
            list.Add(new(f[1], AutoLogin.WorldNamed(f[2]), slot));
        }
        // A text of only line ends gives null, so a saved list is never replaced by an empty one.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Only sessions that were played, name a profile and still have their game running.
    /// </summary>
    private static IEnumerable<(int Pid, string ProfileId)> Running() => SessionStore.SessionFilePaths().Select(SessionStore.TryReadRecord)
        .Where(f => f is not null && f.Played && f.ProfileId is not null && f.Game.IsRunning())
        .Select(f => (f.Pid, f.ProfileId));
}
