namespace Provenance.Common.Progress;

/// <summary>A transfer's current position: where it is now, and where it's going.</summary>
public readonly record struct ByteProgress(long Done, long Total);
