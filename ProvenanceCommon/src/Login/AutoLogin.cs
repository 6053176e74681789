using Provenance.Common.Settings;
using Provenance.Common.Social;

namespace Provenance.Common.Login;

/// <summary>Power-on login automation, where the launcher, not the hook, picks the character.</summary>
public static class AutoLogin
{
    /// <summary>The Windower auto-login addon.</summary>
    public const string WindowerAddon = "autoenterkey";

    /// <summary>The Ashita auto-login plugin.</summary>
    public const string AshitaAddon = "autologin";

    /// <summary>Slots per FFXI account.</summary>
    public const int Slots = 16;

    /// <summary><paramref name="name" /> is a valid character name or world name.</summary>
    public static bool IsName(string? name)
        => name is { Length: >= 1 and <= 15 } && name.All(char.IsAsciiLetter);

    /// <summary><paramref name="slot" /> is a character slot, 1 to 16.</summary>
    public static bool IsSlot(int? slot) => slot is >= 1 and <= Slots;

    /// <summary><paramref name="world" /> is a FFXI world name: letters and digits.</summary>
    public static bool IsWorld(string? world)
        => world is { Length: >= 1 and <= 15 } && world.All(char.IsAsciiLetterOrDigit);

    /// <summary>The options a power-on play runs with, from the account and the settings.</summary>
    /// <remarks>
    /// A valid character override wins over the account's saved character, and brings its own
    /// world. A saved slot is used only when no character is named. Naming a character or a
    /// slot also accepts the licence.
    /// </remarks>
    public static SessionOptions Apply(SessionOptions options, Account? account, LauncherSettings settings)
    {
        // A valid override replaces the saved character; an invalid override is ignored silently
        // and the saved character is used instead.
        var character = IsName(options.CharacterOverride)
            ? options.CharacterOverride
            : account?.AutoLoginCharacter;
        // The world follows the same test as the character, so an override never pairs with the
        // saved world, even when it names no world of its own.
        var world = IsName(options.CharacterOverride)
            ? options.WorldOverride
            : account?.AutoLoginWorld;
        // A valid character always drops the slot. account! is reached only when IsSlot has seen a
        // non-null account.
        var slot = IsName(character) || !IsSlot(account?.AutoLoginSlot) ? null : account!.AutoLoginSlot;

        // A world is kept only beside a valid character and only if it passes IsWorld. Otherwise
        // it becomes null.
        return options with
        {
            AcceptLicence = AcceptsLicence(settings) || IsName(character) || slot is not null,
            Character = IsName(character) ? character : null,
            CharacterWorld = IsName(character) && IsWorld(world) ? world : null,
            CharacterSlot = slot,
        };
    }

    /// <summary>Whether a saved profile, rather than the setting, forces the licence acceptance.</summary>
    public static bool LicenceForced(LauncherSettings settings)
    {
        // Any one profile is enough. With no profiles this returns false.
        foreach (var profile in settings.Profiles)
            if (profile.RestartOnDrop || IsName(profile.AutoLoginCharacter) || IsSlot(profile.AutoLoginSlot))
                return true;

        return false;
    }

    /// <summary>Whether the acceptance goes into the game this time, from any signal.</summary>
    public static bool AcceptsLicence(LauncherSettings settings)
        => settings.AcceptLicenceAgreement || LicenceForced(settings);

    /// <summary>Learns the account's character list from a POL self tap, guardedly.</summary>
    /// <remarks>
    /// Each learned character keeps the world its content key names, and a matching saved
    /// character lends it its world, where it has none, and its slot.
    /// </remarks>
    public static bool Learn(Account? account, PolSocialSnapshot snap)
    {
        // Names are trimmed both for the check and when stored. Duplicates by name and world,
        // ignoring case, keep the first one listed.
        var listed = HandleOrder.Listed(snap.ContentIds)
            .Where(c => c.Type == ContentIdType.Ffxi && IsName(c.Name?.Trim()))
            .Select(c => new AccountCharacter(c.Name!.Trim(), World(c.Key)))
            .DistinctBy(c => (c.Name.ToLowerInvariant(), c.World?.ToLowerInvariant()))
            .ToList();
        // Slotted characters come first by slot. Unslotted ones follow in listing order, because
        // OrderBy is stable.
        var found = listed
            .Select(c =>
            {
                var known = Known(account, c, listed);
                // A learned world wins over the saved one, but the slot always comes from the
                // saved match.
                return known is null ? c : c with { World = c.World ?? known.World, Slot = known.Slot };
            })
            .OrderBy(c => c.Slot ?? int.MaxValue)
            .ToList();
        // An empty list returns false without calling Take, so a tap with no FFXI characters never
        // replaces the saved list.
        return found.Count > 0 && Take(account, found);
    }

    /// <summary>Stores the character list POL itself gave for a handle, guardedly.</summary>
    public static bool Listed(Account? account, IReadOnlyList<AccountCharacter> list)
    {
        // Only a missing world is borrowed, and the incoming slot is kept as given. A null slot
        // sorts before every number here.
        var found = list
            .Select(c => c.World is null && Known(account, c, list) is { } known ? c with { World = known.World } : c)
            .OrderBy(c => c.Slot)
            .ToList();
        // As in Learn, an empty list leaves the account untouched.
        return found.Count > 0 && Take(account, found);
    }

    /// <summary>The character is this one, by name, whatever the case of it.</summary>
    private static bool Named(AccountCharacter c, string name)
        => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The saved character this one is, or <see langword="null" />.</summary>
    /// <remarks>
    /// A saved character matches on name and world. Failing that, the only saved character of
    /// that name matches, provided not both record a world and the incoming list names it once.
    /// </remarks>
    private static AccountCharacter? Known(Account? account, AccountCharacter c,
                                           IReadOnlyList<AccountCharacter> incoming)
    {
        var named = account!.Characters.Where(k => Named(k, c.Name)).ToList();
        // Two null worlds count as equal here.
        var match = named.FirstOrDefault(k => string.Equals(k.World, c.World, StringComparison.OrdinalIgnoreCase));
        // Example: a saved "Abc" with no world matches a single incoming "Abc" on any world. Two
        // saved "Abc", two incoming "Abc", or differing worlds on both sides give no match.
        if (match is null && (named.Count != 1
                               || (c.World is not null && named[0].World is not null)
                               || incoming.Count(i => Named(i, c.Name)) != 1))
            return null;

        return match ?? named[0];
    }

    /// <summary>Replaces the account's list with <paramref name="found" />, and reports whether anything changed.</summary>
    private static bool Take(Account? account, List<AccountCharacter> found)
    {
        var (wasChar, wasWorld, wasSlot) = (account.AutoLoginCharacter, account.AutoLoginWorld, account.AutoLoginSlot);
        var was = account.AutoLoginCharacter;
        // This is counted on the old list, before it is replaced below, and is also true when the
        // old list lacks the name. The choice moves to a same-named entry only when the old list
        // held at most one character of that name.
        var count = was is not null && account.Characters.Count(c => Named(c, was)) <= 1;
        // Records compare element by element and in order, so a reorder alone counts as a change.
        var changed = !found.SequenceEqual(account.Characters);
        if (changed) account.Characters = found;

        var chosen = account.AutoLoginCharacter;
        // When the chosen name and world are gone, the choice moves to the single new entry of
        // that name, or else it is cleared. Example: chosen "Abc" with no world, and the new list
        // has one "Abc" on a world, so the choice takes that world.
        if (chosen is not null && !found.Any(c => Chosen(account, c)))
        {
            var bare = count ? found.Where(c => Named(c, chosen)).ToList() : [];
            (account.AutoLoginCharacter, account.AutoLoginWorld) = bare.Count == 1
                ? (bare[0].Name, bare[0].World)
                : (null, null);
        }
        // This also runs right after the choice was cleared above. A slot that matches a new entry
        // becomes that character and the slot is cleared. An unmatched slot stays.
        if (account.AutoLoginCharacter is null && IsSlot(account.AutoLoginSlot))
        {
            var slotted = found.FirstOrDefault(c => c.Slot == account.AutoLoginSlot);
            if (slotted is not null)
            {
                (account.AutoLoginCharacter, account.AutoLoginWorld) = (slotted.Name, slotted.World);
                account.AutoLoginSlot = null;
            }
        }

        // True when the list changed or when any of the three auto-login fields changed.
        return changed ? true : (wasChar, wasWorld, wasSlot) != (account.AutoLoginCharacter, account.AutoLoginWorld, account.AutoLoginSlot);
    }

    /// <summary>The world a FFXI content key names, from bits 16 to 23 of its first word.</summary>
    private static string? World(string key)
    {
        // The key needs eight hex digits at its start, with no "0x" prefix. Shorter or non-hex
        // keys give no world.
        if (key.Length < 8 ||
            !uint.TryParse(key.AsSpan(0, 8), System.Globalization.NumberStyles.AllowHexSpecifier,
                           System.Globalization.CultureInfo.InvariantCulture, out var word))
            return null;

        // Slots is 16, so this takes bits 16 to 23: a first word of 0x12345678 gives index 0x34.
        return FfxiWorlds.Name((int)(word >> Slots) & 0xFF);
    }

    /// <summary>Returns the known world for a world name the game gave, or null.</summary>
    /// <remarks>
    /// Spaces are removed and the roster is matched whatever the case; a name the roster does
    /// not hold is kept as written when it is a valid world name.
    /// </remarks>
    public static string? WorldNamed(string? text)
    {
        // Null becomes empty, which fails IsWorld and returns null. "Ab Cd" is matched as "AbCd".
        var plain = text?.Replace(" ", "") ?? "";
        var named = FfxiWorlds.All.Select(w => w.Name)
            .FirstOrDefault(n => string.Equals(n, plain, StringComparison.OrdinalIgnoreCase));
        if (named is null)
        {
            // A name outside the roster comes back with its spaces removed.
            if (!IsWorld(plain)) return null;
            named = plain;
        }

        return named;
    }

    /// <summary><paramref name="c" /> is the chosen character, by name and world.</summary>
    public static bool Chosen(Account? account, AccountCharacter c)
        => string.Equals(c.Name, account!.AutoLoginCharacter, StringComparison.OrdinalIgnoreCase)
           && string.Equals(c.World, account.AutoLoginWorld, StringComparison.OrdinalIgnoreCase);
}
