extern alias app;

using Provenance.Common.Hook;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using NotificationSettings = app::Provenance.Wpf.ViewModels.Settings.NotificationSettings;

namespace Provenance.Tests.AppSettings;

[Collection("Process-wide")]
public class NotificationsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-notices").FullName;
    private readonly string _hook = Directory.CreateTempSubdirectory("prov-hook").FullName;
    private readonly string? _was = HookFiles.Dir;
    private string PathIn => Path.Combine(_dir, "settings.json");

    public NotificationsTests()
    {
        AdminLock.Dir ??= Directory.CreateTempSubdirectory("prov-locks").FullName;
        AdminLock.UserForTest = "tester";
        HookFiles.Dir = _hook;
    }

    public void Dispose()
    {
        HookFiles.Dir = _was;
        Directory.Delete(_dir, true);
        Directory.Delete(_hook, true);
    }

    [Fact]
    public void EachRowSavesItsOwnKindAndTheGameSwitchesReachTheHook()
    {
        var page = new NotificationSettings(new SettingsService(PathIn));
        var online = page.Rows[0];
        var message = page.Rows[1];
        Assert.False(online.HasFlash);
        Assert.True(message.Shows && message.Flashes && message.HasFlash);

        message.Flashes = false;
        online.Shows = false;
        page.GameSound = false;

        var again = new SettingsService(PathIn).Current;
        Assert.False(NoticeRules.Flashes(again, NoticeKind.Message));
        Assert.True(NoticeRules.Shows(again, NoticeKind.Message));
        Assert.False(NoticeRules.Shows(again, NoticeKind.FriendOnline));
        Assert.True(NoticeRules.Flashes(again, NoticeKind.GroupChat));
        Assert.False(again.GameMessageSound);
        Assert.True(File.Exists(Path.Combine(_hook, "provenance.quiet")));
        Assert.False(new NotificationSettings(new SettingsService(PathIn)).Rows[1].Flashes);

        page.GameSound = true;
        Assert.False(File.Exists(Path.Combine(_hook, "provenance.quiet")));
    }
}
