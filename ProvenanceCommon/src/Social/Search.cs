using Provenance.Common;

namespace Provenance.Common.Social;

/// <summary>Result of looking up a character: name, privacy level, world and zone.</summary>
/// <param name="ZoneId">Zone id (0 = unknown).</param>
/// <param name="ZoneState">Why there is no zone id, when there is not one.</param>
public sealed record PolCharacterLookup(CharacterId Character, string Name, ProfileFieldState NameState, PrivacyLevel Level, string WorldName, int ZoneId = 0, ProfileFieldState ZoneState = ProfileFieldState.NotSet);

/// <summary>One search/handle hit. <see cref="IsMe"/> and <see cref="Handle"/> distinguish "you" from a handle match.</summary>
public sealed record PolSearchHit(int Index, string Name, int ProfilePictureId, string Key, bool IsFriend)
{
    /// <summary>
    /// Defaults to false; set only through an initializer.
    /// </summary>
    public bool IsMe { get; init; }
    /// <summary>
    /// Empty rather than null when no handle was supplied.
    /// </summary>
    public string Handle { get; init; } = "";
    public string World { get; init; } = "";   // home world, empty when not supplied
}

/// <summary>Result of a directory search. <see cref="Hits"/> are the returned hits; <see cref="Total"/> is the overall count.</summary>
public sealed record SearchResult(FriendSearchKind Kind, int Total, bool TooMany, IReadOnlyList<PolSearchHit> Hits)
{
    /// <summary>
    /// Shared empty result with zero total, no overflow and no hits. Record equality compares Hits
    /// by reference, so another empty result equals this only if it also uses the Array.Empty
    /// instance.
    /// </summary>
    public static readonly SearchResult None = new(FriendSearchKind.Handle, 0, false, Array.Empty<PolSearchHit>());
}

/// <summary>A contact on the user's block list.</summary>
public sealed record PolBlocked(int Index, string Name, string Key, bool AllHandles);
