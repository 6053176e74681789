namespace Provenance.Common.Social;

//
// Summary:
//     A content id (profile) as reported by the pol_get_content_id_list.* callback.
//
// Remarks:
//     Handle matches PolHandle.Slot.
public sealed record PolContentId(
	int Index,
	ContentIdType Type,
	string Name,
	string Text,
	int Order,
	int Handle,
	string? Key);
