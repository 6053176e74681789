namespace Provenance.Common.Patcher;

/// <summary>Opens connections to an update server.</summary>
public interface IPatchConnector
{
    /// <summary>A connection to <paramref name="target"/>, closing <paramref name="closeFirst"/> once one can be had; null when an optional target isn't there.</summary>
    PatchConnection? Open(PatchTarget target, IDisposable? closeFirst, CancellationToken ct);
}
