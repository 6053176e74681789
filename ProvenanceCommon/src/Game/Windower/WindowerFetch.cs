/*
 * Pairs a fetch outcome with its host and status; Ok means Downloaded.
 */
namespace Provenance.Common.Game.Windower;

public readonly record struct WindowerFetch(WindowerFetchOutcome Outcome, string Host, int Status = 0)
{
    public bool Ok => Outcome == WindowerFetchOutcome.Downloaded;
}
