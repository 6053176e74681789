namespace Provenance.Common.Mirror;

/// <summary>
/// One file in a release: a logical path segment, like <c>/brickroad_data/...</c> — no version prefix, the
/// live server doesn't use one. We hash what we serve.
/// </summary>
/// <param name="Path">The logical path — <c>/brickroad_data/...</c>. Leading slash; no version prefix.</param>
/// <param name="Size">The length of the file's bytes.</param>
/// <param name="Sha256">The hex SHA-256 of the file's bytes.</param>
/// <param name="CompressedSize">The length of the file's store in <c>objects/</c>.</param>
/// <param name="Pack">The <c>packs/</c> file the bytes sit in; null for a per-file object.</param>
/// <param name="Offset">Where the bytes start in that pack, and zero for a per-file object.</param>
public sealed record MirrorEntry(string Path, long Size, string Sha256, long CompressedSize, string? Pack = null, long Offset = 0);
