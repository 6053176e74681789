namespace Provenance.Common.Settings;

/// <summary>
/// Each account gets a PlayOnline home folder of its own (<c>pub\homeNN</c>), so accounts don't share messages and
/// options. Slots are handed out in rising order and not given twice.
/// </summary>
public static class HomeSlots
{
    /// <summary>The shared folder PlayOnline falls back on; it's never an account's own.</summary>
    public const int Shared = 84;

    public static bool Valid(int slot) => slot is >= 1 and < Shared;

    /// <summary>
    /// Gives each account with no valid slot, or with one another account already has, a slot of its own. The saved file's
    /// slots (<paramref name="saved"/>, when there is one) count as taken too, so two copies of Provenance don't hand out
    /// the same slot. True when an account's slot changed.
    /// </summary>
    public static bool Assign(LauncherSettings settings, LauncherSettings? saved)
    {
        var taken = new HashSet<int>();
        var last = Math.Max(settings.LastHomeSlot, saved?.LastHomeSlot ?? 0);
        var owners = saved?.Profiles.Where(p => Valid(p.HomeSlot)).ToDictionary(p => p.HomeSlot, p => p.Id)
                     ?? new Dictionary<int, string>();
        var changed = false;
        foreach (var profile in settings.Profiles)
        {
            // A slot the saved file gives to another account isn't this one's.
            if (Valid(profile.HomeSlot) && taken.Add(profile.HomeSlot)
                && (!owners.TryGetValue(profile.HomeSlot, out var owner) || owner == profile.Id))
            {
                last = Math.Max(last, profile.HomeSlot);
                continue;
            }
            taken.Remove(profile.HomeSlot);
            profile.HomeSlot = Next(ref last, taken, owners);
            changed = true;
        }
        settings.LastHomeSlot = last;
        return changed;
    }

    /// <summary>The next slot after <paramref name="last"/> that nobody has, starting over at 1 past the end.</summary>
    private static int Next(ref int last, HashSet<int> taken, Dictionary<int, string> owners)
    {
        for (var tries = 0; tries < Shared; tries++)
        {
            var slot = last + 1 >= Shared ? 1 : last + 1;
            last = slot;
            if (!taken.Contains(slot) && !owners.ContainsKey(slot))
            {
                taken.Add(slot);
                return slot;
            }
        }
        return Shared;
    }
}
