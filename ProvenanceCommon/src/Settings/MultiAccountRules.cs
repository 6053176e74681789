using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Login;

namespace Provenance.Common.Settings;

/// <summary>Which accounts a multi-account run signs into, and what it needs before it starts.</summary>
public static class MultiAccountRules
{
    /// <summary>How long the run waits for a game's window before the next account starts anyway.</summary>
    public static readonly TimeSpan GameUpLimit = TimeSpan.FromSeconds(90);

    /// <summary>The switched-on entries whose accounts still exist, in the stored order, each account once.</summary>
    public static List<MultiAccountEntry> RunEntries(IEnumerable<MultiAccountEntry> entries, IEnumerable<string> profileIds)
    {
        var ids = profileIds.ToHashSet();
        return entries.Where(e => e.Enabled && ids.Contains(e.ProfileId)).DistinctBy(e => e.ProfileId).ToList();
    }

    /// <summary>A run starts at open when it's asked for, isn't held back, and has an account to sign into.</summary>
    public static bool StartsAtOpen(LauncherSettings s, bool suppressed)
        => !suppressed && s.MultiStartAtOpen && RunEntries(s.MultiAccounts, s.Profiles.Select(p => p.Id)).Count > 0;

    /// <summary>The entries with no Windower profile or Ashita boot configuration picked.</summary>
    public static List<MultiAccountEntry> WithoutProfile(IEnumerable<MultiAccountEntry> enabled)
        => enabled.Where(e => string.IsNullOrWhiteSpace(e.ThirdPartyHookProfile)).ToList();

    public static string NoProfileText(ThirdPartyHook platform, IReadOnlyList<string> names)
        => (platform == ThirdPartyHook.Ashita ? "Choose the Ashita boot configuration" : "Choose the Windower profile")
           + " each account starts with in Settings, under Multi-account: " + string.Join(", ", names) + ".";

    /// <summary>
    /// Windower writes the game's settings as each account starts, so an account that a later one follows waits for its
    /// game to take them first, where the later one starts with another profile. A later account whose game already runs
    /// doesn't start again and needs no wait.
    /// </summary>
    public static bool NextWaitsForGame(ThirdPartyHook platform, IReadOnlyList<MultiRunAccount> accounts, string profileId,
        IReadOnlyDictionary<string, string> hookProfiles, Func<string, bool> gameRunningFor)
    {
        if (platform != ThirdPartyHook.Windower) return false;
        var at = accounts.ToList().FindIndex(a => a.ProfileId == profileId);
        var profile = hookProfiles.GetValueOrDefault(profileId);
        return at >= 0 && accounts.Skip(at + 1)
            .Any(a => !gameRunningFor(a.ProfileId) && hookProfiles.GetValueOrDefault(a.ProfileId) != profile);
    }
}
