using System;
using Provenance.Common.Patcher;

namespace Provenance.Common.Login;

/// <summary>
///     The result of checking whether the game is current; <see cref="UpToDate" /> is true when the version check says so.
/// </summary>
public sealed record GameCheck(VersionCheck? Version, Exception? Error) {
    /// <summary>
    /// A null Version, as after an error, counts as not up to date.
    /// </summary>
    public bool UpToDate => Version is { UpToDate: true };
}
