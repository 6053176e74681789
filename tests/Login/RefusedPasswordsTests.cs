using Provenance.Common.Login;
using Provenance.Common.Security;
using Provenance.Common.Settings;

namespace Provenance.Tests.Login;

[Collection("Process-wide")]
public class RefusedPasswordsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-refused").FullName;

    public RefusedPasswordsTests()
    {
        AdminLock.Dir ??= Directory.CreateTempSubdirectory("prov-locks").FullName;
        AdminLock.UserForTest = "tester";
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void RefusalsOfOneIdAreCountedAcrossARestartWithoutItsNameInTheSettings()
    {
        var path = Path.Combine(_dir, "settings.json");
        var refused = new RefusedPasswords(new SettingsService(path), () => [1, 2, 3, 4]);

        refused.Add("abcd1234");
        refused.Add(" ABCD1234");
        refused.Add("other123");

        var again = new RefusedPasswords(new SettingsService(path), () => [1, 2, 3, 4]);
        Assert.Equal(2, again.Count("ABCD1234"));
        Assert.NotNull(AccountCheckRules.LockoutQuestion(again.Count("ABCD1234")));
        Assert.DoesNotContain("ABCD1234", File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);
        // Another machine's key names the same ID otherwise.
        Assert.Equal(0, new RefusedPasswords(new SettingsService(path), () => [9]).Count("ABCD1234"));
    }

    [Fact]
    public void ALockOutCountsAsThreeAndAnAcceptedLogInClearsTheCount()
    {
        var refused = new RefusedPasswords(new SettingsService(Path.Combine(_dir, "settings.json")), () => [7]);

        refused.MarkLocked("abcd1234");
        Assert.Equal(3, refused.Count("abcd1234"));
        refused.Add("abcd1234");
        refused.MarkLocked("abcd1234");
        Assert.Equal(4, refused.Count("abcd1234"));
        refused.Clear("abcd1234");
        Assert.Equal(0, refused.Count("abcd1234"));
        Assert.Null(AccountCheckRules.LockoutQuestion(refused.Count("abcd1234")));
    }
}
