extern alias app;

using Provenance.Common.Hook;
using Provenance.Common.Settings;
using NotificationSettings = app::Provenance.Wpf.ViewModels.Settings.NotificationSettings;

namespace Provenance.Tests.AppSettings;

public class NotificationsTests : HookFolderTests
{
    [Fact]
    public void EachRowSavesItsOwnKindAndTheGameSwitchesReachTheHook()
    {
        var page = new NotificationSettings(new SettingsService(Path.Combine(Dir, "settings.json")));
        var online = page.Rows[0];
        var message = page.Rows[1];
        Assert.False(online.HasFlash);
        Assert.True(message.Shows && message.Flashes && message.HasFlash);

        message.Flashes = false;
        online.Shows = false;
        page.GameSound = false;

        var again = new SettingsService(Path.Combine(Dir, "settings.json")).Current;
        Assert.False(NoticeRules.Flashes(again, NoticeKind.Message));
        Assert.True(NoticeRules.Shows(again, NoticeKind.Message));
        Assert.False(NoticeRules.Shows(again, NoticeKind.FriendOnline));
        Assert.True(NoticeRules.Flashes(again, NoticeKind.GroupChat));
        Assert.False(again.GameMessageSound);
        Assert.True(File.Exists(Path.Combine(Dir, "provenance.quiet")));
        Assert.False(new NotificationSettings(new SettingsService(Path.Combine(Dir, "settings.json"))).Rows[1].Flashes);

        page.GameSound = true;
        Assert.False(File.Exists(Path.Combine(Dir, "provenance.quiet")));
    }
}
