using Provenance.Common.PolFormat;

namespace Provenance.Common.Settings;

/// <summary>The launcher's settings, loaded once and saved on each change; see <see cref="SettingsService"/>.</summary>
public interface ISettingsService
{
    LauncherSettings Current { get; }

    /// <summary>The install's own region, or null when there are no PlayOnline files to look at.</summary>
    PolRegion? DetectedRegion { get; }

    /// <summary>The install's region, or the North American version's where none is detected.</summary>
    PolRegion RegionOrDefault => DetectedRegion ?? PolRegion.UnitedStates;

    void RedetectRegion();

    string? LoadProblem { get; }

    string? SaveProblem { get; }

    event Action<string>? SaveFailed;

    bool Save(LauncherSettings settings);

    void SaveChange(Action<LauncherSettings> change);

    LauncherSettings? ReadSaved();

    IDisposable? HoldLock();

    void OnOwnerThread(Action run);
}
