namespace Provenance.Common.Social;

//
// Summary:
//     A personality handle (a persona the player has selected), as reported by the
//     pol_get_handle_list.* callback. Active is true when this handle is the
//     player's currently selected personality. ContentIds lists the profiles
//     (PolContentId.Index) attached to that handle.
public sealed record PolHandle(
	int Slot,
	string Name,
	string Key,
	int ProfilePictureId,
	int Order,
	bool Active,
	IReadOnlyList<int> ContentIds);
