using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// The hook and launcher versions of a Windower branch on disk, against the versions its manifest
/// names, and the state that makes.
/// </summary>
public sealed record WindowerBranchInfo(
    string Branch,
    Version? HookFile,
    Version? LauncherFile,
    Version? HookManifest,
    Version? LauncherManifest,
    bool SwitchPending = false)
{
    /// <summary>
    /// Without a hook version in the manifest, the state is NoManifest whatever is on disk.
    /// Otherwise a pending switch or any mismatch is UpdatePending. A missing file version against
    /// a manifest one is a mismatch: a null HookFile against 4.3 gives UpdatePending.
    /// </summary>
    public WindowerBranchState State =>
        HookManifest is null
            ? WindowerBranchState.NoManifest
            : SwitchPending || HookFile != HookManifest || LauncherFile != LauncherManifest
                ? WindowerBranchState.UpdatePending
                : WindowerBranchState.Matches;
}
