using Provenance.Common.PolFormat;
using Provenance.Common.Settings;

namespace Provenance.Tests.Game;

/// <summary>Settings held in memory; every save succeeds and is counted.</summary>
internal sealed class FakeSettings : ISettingsService
{
    public LauncherSettings Current { get; } = new();
    public PolRegion? DetectedRegion => null;
    public string? LoadProblem => null;
    public string? SaveProblem => null;
    public int Saves { get; private set; }

    public event Action<string>? SaveFailed { add { } remove { } }

    public void RedetectRegion() { }
    public bool Save(LauncherSettings settings) => ++Saves > 0;
    public void SaveChange(Action<LauncherSettings> change) { change(Current); Saves++; }
    public LauncherSettings? ReadSaved() => null;
    public IDisposable? HoldLock() => null;
    public void OnOwnerThread(Action run) => run();
}
