namespace Provenance.Common.Game.Windower;

/// <summary>
/// Which plugins are required at launch, which plugins and addons load, which
/// are skipped, and which addons and plugins a launch's own init command loads.
/// </summary>
public sealed record WindowerLaunchLists(
    IReadOnlyList<string> RequiredPlugins,
    IReadOnlyList<string> Plugins,
    IReadOnlyList<string> Addons,
    IReadOnlyList<string> Skipped)
{
    /// <summary>
    /// These default to empty lists, so they are never null when a caller omits them.
    /// </summary>
    public IReadOnlyList<string> InitCommandAddons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InitCommandPlugins { get; init; } = Array.Empty<string>();
}
