namespace Provenance.Common.Social;

/// <summary>One of my own profile fields with its privacy level.</summary>
public sealed record MyProfileField(string Label, PrivacyLevel Level, long Value, string Text);

/// <summary>One of my own profile choice lists: a code mapped to candidate parts.</summary>
public sealed record MyProfileChoice(long Code, IReadOnlyList<string> Parts);

/// <summary>
/// One of my own saved characters. WorldName and Id project from World and Key, so there is one place
/// to read them.
/// </summary>
public sealed record MyProfileCharacter(int Slot, string Key, int World, string Name)
{
    public string WorldName => FfxiWorlds.Name(World);

    /// <summary>
    /// Key must be exactly 24 hex digits in three 8-digit groups: hi, lo, serverId. Anything else
    /// yields null.
    /// </summary>
    public CharacterId? Id =>
        Key.Length is 24
        && uint.TryParse(Key.AsSpan(0, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var hi)
        && uint.TryParse(Key.AsSpan(8, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var lo)
        && uint.TryParse(Key.AsSpan(16, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var serverId)
            ? new CharacterId(hi, ((ulong)serverId << 32) | lo)
            : null;
}
