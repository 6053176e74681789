/*
 * Holds a world number and the characters to look up on that world in one round.
 */
namespace Provenance.Common.Social;

internal sealed record SearchBatch(int World, IReadOnlyList<CharacterId> Characters);
