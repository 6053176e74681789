namespace Provenance.Common.Social;

//
// Summary:
//     A group, as reported by the pol_get_group_list.* callback,
//     including its members.
public sealed record PolGroup(
	string Id,
	string Name,
	GroupRole MyRole,
	MemberStatus MyStatus,
	IReadOnlyList<PolGroupMember> Members);
