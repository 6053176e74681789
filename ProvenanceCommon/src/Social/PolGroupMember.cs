namespace Provenance.Common.Social;

//
// Summary:
//     A member of a group, as reported by a pol_get_group_member.* callback.
//     Index is the 0-based position within the enclosing group.
public sealed record PolGroupMember(
	int Index,
	string Name,
	string Key,
	int ProfilePictureId,
	GroupRole Role,
	MemberStatus Status,
	bool Me,
	bool Ignored,
	string Text,
	string Comment)
{
	//
	// Summary:
	//     True if this member is currently considered online (including
	//     away/busy).
	public bool Online => Status is MemberStatus.Online or MemberStatus.Away or MemberStatus.Busy;

	/// <summary>
	/// Not in the constructor: stays -1 unless an initializer or with-expression sets it, yet still
	/// counts in record equality.
	/// </summary>
	public int Slot { get; init; } = -1;

	/// <summary>
	/// Defaults to empty rather than null.
	/// </summary>
	public string Hid { get; init; } = "";

	public bool Mine { get; init; }

	public bool InChat { get; init; }
}
