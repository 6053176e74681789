namespace Provenance.Common.Game.Windower;

/// <summary>How a Windower branch on disk stands against its manifest.</summary>
public enum WindowerBranchState
{
    Matches,
    UpdatePending,
    NoManifest,
}
