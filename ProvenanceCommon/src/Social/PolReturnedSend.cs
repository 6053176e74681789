namespace Provenance.Common.Social;

/// <summary>A send coming back: its timestamp, tiebreak seq and source slot.</summary>
public sealed record PolReturnedSend(long Time, long Seq, int FromSlot);
