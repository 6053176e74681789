/*
 * A merge's outcome: whether the store or queue changed, acknowledgements now durable, and news.
 */
namespace Provenance.Common.Social;

public sealed record ChatSyncResult(bool Changed, bool SendsChanged, IReadOnlyList<int> ToAck,
    IReadOnlyList<ChatNews> News);
