extern alias app;

using Provenance.Common.Security;
using Provenance.Common.Settings;
using NoticeRow = app::Provenance.Wpf.ViewModels.Settings.NoticeRow;

namespace Provenance.Tests.AppSettings;

public class NoticeRowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-notices").FullName;
    private string PathIn => Path.Combine(_dir, "settings.json");

    public NoticeRowTests()
    {
        AdminLock.Dir ??= Directory.CreateTempSubdirectory("prov-locks").FullName;
        AdminLock.UserForTest = "tester";
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ASwitchThrownOnARowIsSavedForItsKindAlone()
    {
        var settings = new SettingsService(PathIn);
        var message = new NoticeRow(settings, NoticeKind.Message, "A new message", "");
        var online = new NoticeRow(settings, NoticeKind.FriendOnline, "A friend comes online", "");
        Assert.True(message.Shows && message.Flashes && message.HasFlash);
        Assert.False(online.HasFlash);
        Assert.False(online.Flashes);

        message.Flashes = false;
        online.Shows = false;

        var again = new SettingsService(PathIn).Current;
        Assert.False(NoticeRules.Flashes(again, NoticeKind.Message));
        Assert.True(NoticeRules.Shows(again, NoticeKind.Message));
        Assert.False(NoticeRules.Shows(again, NoticeKind.FriendOnline));
        Assert.True(NoticeRules.Shows(again, NoticeKind.GroupChat));
        Assert.False(new NoticeRow(new SettingsService(PathIn), NoticeKind.Message, "", "").Flashes);
    }
}
