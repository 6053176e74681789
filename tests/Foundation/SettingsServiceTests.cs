using Provenance.Common.Security;
using Provenance.Common.Settings;

namespace Provenance.Tests.Foundation;

[Collection("Process-wide")]
public class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-settings").FullName;
    private string PathIn => Path.Combine(_dir, "settings.json");

    public SettingsServiceTests()
    {
        AdminLock.Dir ??= Directory.CreateTempSubdirectory("prov-locks").FullName;
        AdminLock.UserForTest = "tester";
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AChangeIsSavedAndReadBackAfterAFirstStart()
    {
        var first = new SettingsService(PathIn);
        Assert.True(first.Current.SetupPending);
        Assert.Null(first.LoadProblem);

        first.Current.Profiles.Add(new Account { DisplayName = "Main", HandleName = "hero" });
        first.Current.SetupPending = false;
        Assert.True(first.Save(first.Current));
        first.SaveChange(s => s.AutoLogin = true);
        // Another running copy saves a change of its own; this copy's next save keeps it.
        new SettingsService(PathIn).SaveChange(s => s.MinimizeToTray = true);
        first.Current.ShowTimestamps = false;
        first.Save(first.Current);

        var again = new SettingsService(PathIn);
        Assert.False(again.Current.SetupPending);
        Assert.True(again.Current.AutoLogin);
        Assert.True(again.Current.MinimizeToTray);
        Assert.False(again.Current.ShowTimestamps);
        Assert.Equal("hero", Assert.Single(again.Current.Profiles).HandleName);

        // Home slots start over at 1 past the last one, and the lower counter is what's saved.
        again.Current.LastHomeSlot = HomeSlots.Shared - 1;
        again.Save(again.Current);
        HomeSlots.Assign(again.Current, again.ReadSaved());
        again.Save(again.Current);
        Assert.Equal((1, 1), (again.Current.Profiles[0].HomeSlot, new SettingsService(PathIn).Current.LastHomeSlot));
    }

    [Fact]
    public void AnUnreadableFileIsReportedAndNeverWrittenOver()
    {
        File.WriteAllText(PathIn, "{\"AutoLogin\": true}");
        string? problem;
        using (new FileStream(PathIn, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var service = new SettingsService(PathIn);
            problem = service.LoadProblem;
            Assert.False(service.Current.AutoLogin);
            service.Current.ShowTimestamps = false;
            Assert.False(service.Save(service.Current));
        }

        Assert.Contains("couldn't read your settings file", problem);
        Assert.Equal("{\"AutoLogin\": true}", File.ReadAllText(PathIn));
    }

    [Fact]
    public void ADamagedFileIsKeptAsACopyAndDefaultsAreUsed()
    {
        File.WriteAllText(PathIn, "{ not json");

        var service = new SettingsService(PathIn);

        Assert.True(service.Current.SetupPending);
        Assert.Contains(PathIn + ".bad", service.LoadProblem);
        Assert.Equal("{ not json", File.ReadAllText(PathIn + ".bad"));
    }
}
