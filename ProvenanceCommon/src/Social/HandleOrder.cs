namespace Provenance.Common.Social;

/// <summary>A changed ffxi byte: one PlayOnline's ContentIds_SetOrder accepts.</summary>
public sealed record ContentIdOrder(PolContentId Record, int Order);

/// <summary>How a handle group orders its characters, and the bytes a save sends.</summary>
public static class HandleOrder
{
	/// <summary>The characters in the order handle groups list them, by order byte, then file position for OnlyId's synthesized ones.</summary>
	public static IReadOnlyList<PolContentId> Listed(IReadOnlyList<PolContentId> contentIds)
		=> contentIds.OrderBy(c => c.Order).ThenBy(c => c.Index).ToList();

	/// <summary>The ffxi records whose order byte differs from what the requested order would give them.</summary>
	/// <remarks>
	/// <para>
	/// PlayOnline reorders by rewriting the content-id stream order bytes
	/// (<c>ContentIdList_WriteOrders</c>), stepping 8 per character. <paramref name="ffxiKeys" />
	/// names the account's ffxi records in their new order, the same rule the reorder verb applies.
	/// Given the current order the result is empty, as ContentIds_SetOrder skips records whose byte
	/// is unchanged (in ourSocialThreadFunc, 0x682B8), so a blind save of the same page changes nothing.
	/// </para>
	/// <para>
	/// A file where every ffxi byte is equal (nothing sorted, or a hand-edited file) would land every
	/// move on the same position, so the new bytes number the ffxi records 8 apart. The records must
	/// be in <see cref="Listed" /> order so the 8 x slot grouping, which relies on the byte's sign as
	/// well as its magnitude, stays put.
	/// </para>
	/// </remarks>
	public static IReadOnlyList<ContentIdOrder> Changes(IReadOnlyList<PolContentId> contentIds, IReadOnlyList<string> ffxiKeys)
	{
		var listed = Listed(contentIds);
		// Ffxi keys must be unique across the records, because ToDictionary throws on a repeat.
		var ffxi = listed.Where(c => c.Type == ContentIdType.Ffxi).ToDictionary(c => c.Key);
		// The request must name each ffxi record exactly once, with the same count, no repeats and
		// no unknown key.
		var ordered = ffxiKeys.Count == ffxi.Count && ffxiKeys.Distinct().Count() == ffxi.Count
			&& ffxiKeys.All(ffxi.ContainsKey);

		// An unusable set leaves every record alone, the decline reason the own-handle path has to name.
		if (!ordered)
		{
			return Array.Empty<ContentIdOrder>();
		}

		var next = 0;
		// Non-ffxi records hold their positions, and each ffxi position takes the next requested
		// record. ToList runs the lambda once, in order, so next walks the keys once. For listed
		// [a, x, b] and keys [b, a], the result is [b, x, a].
		var ids = listed.Select(c => c.Type == ContentIdType.Ffxi ? ffxi[ffxiKeys[next++]] : c).ToList();
		var bytes = listed.Select(c => c.Order).ToList();
		// A repeated byte anywhere, ffxi or not, renumbers every position 8 apart by its index, so
		// non-ffxi records can appear in the result too.
		var tied = bytes.Distinct().Count() != bytes.Count;

		// Without ties, each position keeps its byte and the records move between positions. For
		// bytes 0, 8, 16 and keys c, a, b, c gets 0, a gets 8 and b gets 16. Only records whose
		// byte changes are returned.
		return ids.Select((c, i) => new ContentIdOrder(c, tied ? i * 8 : bytes[i]))
			.Where(o => o.Order != o.Record.Order)
			.ToList();
	}
}
