namespace Provenance.Common.Game;

/// <summary>
/// How many settings a game save changed, and whether it wrote them.
/// </summary>
public readonly record struct GameSaveResult(int Changed, bool Wrote);
