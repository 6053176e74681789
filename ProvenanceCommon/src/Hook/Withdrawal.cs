namespace Provenance.Common.Hook;

/// <summary>What became of a request <see cref="HookFiles.Withdraw"/> tried to take back.</summary>
public enum Withdrawal
{
    /// <summary>Taken back before the hook saw it: it was never sent.</summary>
    Withdrawn = 0,
    /// <summary>The hook had taken it already.</summary>
    Taken,
    /// <summary>Still there, and it could not be taken back: the hook may yet take it.</summary>
    Failed,
    /// <summary>Gone, though not by this side's rename: whether the hook took it is unknown.</summary>
    Gone,
}
