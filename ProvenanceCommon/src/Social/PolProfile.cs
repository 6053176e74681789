using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace Provenance.Common.Social;

/// <summary>
/// One rendered profile "business card" row. Label/Field are the wire's
/// `head`/`item` pair, kept verbatim. State is the row's visibility, Lines its
/// text, and ProfilePictureId the card's thumbnail id.
/// </summary>
public sealed record PolProfileRow(
	string Label,
	string Field,
	ProfileFieldState State,
	IReadOnlyList<string> Lines,
	int ProfilePictureId);

/// <summary>
/// A profile: identity is Name + Mail + Hid. MailState tells whether Mail could
/// be read and whether it is published. Rows are the profile's card sections,
/// Level its privacy setting.
/// </summary>
public sealed record PolProfile(
	string Name,
	string? Mail,
	ProfileFieldState MailState,
	string Hid,
	long Updated,
	PrivacyLevel Level,
	IReadOnlyList<PolProfileRow> Rows,
	string? Away,
	string? AwayFrom)
{
	/// <summary>
	/// Set only through an initializer, so it is absent from the constructor and Deconstruct and
	/// stays default(ProfileFieldState) when omitted; it still counts in record equality.
	/// </summary>
	public ProfileFieldState NameState { get; init; }

	/// <summary>
	/// Characters listed on the profile, ordered by slot. Empty when none
	/// were read.
	/// </summary>
	public IReadOnlyList<PolFfxiCharacter> Characters { get; init; } = Array.Empty<PolFfxiCharacter>();
}

/// <summary>
/// One listed character: which character sits in which visible slot, and the
/// world it belongs to.
/// </summary>
public sealed record PolFfxiCharacter(int Slot, CharacterId Character, int World);

/// <summary>
/// A character's card. Each field carries its own visibility state, so a
/// caller checks the state before trusting Name or WorldName as identity.
/// </summary>
public sealed record PolFfxiProfile(
	int Slot,
	PrivacyLevel Level,
	string Name,
	ProfileFieldState NameState,
	string WorldName,
	ProfileFieldState WorldNameState)
{
	/// <summary>
	/// Each attribute pairs an id with its own visibility. An unset one is (0, default state), so
	/// check State before reading Id.
	/// </summary>
	public (int Id, ProfileFieldState State) Nation { get; init; }
	public (int Id, ProfileFieldState State) Area { get; init; }
	public (int Id, ProfileFieldState State) Job { get; init; }
	public (int Id, ProfileFieldState State) JobLevel { get; init; }
	public (int Id, ProfileFieldState State) Race { get; init; }
	/// <summary>
	/// Not positional, so it stays default when an initializer leaves it out.
	/// </summary>
	public CharacterId Character { get; init; }
}
