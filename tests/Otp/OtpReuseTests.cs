using Provenance.Common.Otp;
using Provenance.Common.Security;

namespace Provenance.Tests.Otp;

[Collection("Otp tools")]
public class OtpReuseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-otp-reuse").FullName;
    private readonly string _store;

    public OtpReuseTests()
    {
        AdminLock.Dir = Path.Combine(_dir, "locks");
        _store = Path.Combine(_dir, "otp-recent.txt");
        OtpReuse.SetPathsForTest(_store, Path.Combine(_dir, "otp-recent.key"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ACodeIsUsedOnlyForItsOwnAccountUntilItIsTakenBack()
    {
        var line = await OtpReuse.MarkUsedAsync("pol-A", "123456");

        Assert.True(await OtpReuse.WasUsedAsync("pol-A", "123456"));
        Assert.False(await OtpReuse.WasUsedAsync("pol-B", "123456"));
        Assert.DoesNotContain("123456", File.ReadAllText(_store));
        await OtpReuse.UnmarkAsync(line!);
        Assert.False(await OtpReuse.WasUsedAsync("pol-A", "123456"));
    }

    [Fact]
    public async Task ACodeOlderThanTwoMinutesIsForgottenAndPrunedFromTheStore()
    {
        var key = OtpReuse.KeyForTest();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        File.WriteAllLines(_store, [$"{now - 130} {OtpReuse.HashFor(key, "pol-A", "111111")}", $"{now} {OtpReuse.HashFor(key, "pol-A", "222222")}"]);

        Assert.False(await OtpReuse.WasUsedAsync("pol-A", "111111"));
        Assert.True(await OtpReuse.WasUsedAsync("pol-A", "222222"));
        Assert.Single(File.ReadAllLines(_store));
    }
}
