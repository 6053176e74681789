using Provenance.Common.Login;

namespace Provenance.Tests.Login;

public class AccountCheckRulesTests
{
    [Theory]
    [InlineData(0, null, AccountCheckVerdict.Accepted)]
    [InlineData(-3, null, AccountCheckVerdict.Accepted)]
    [InlineData(-8, null, AccountCheckVerdict.Cancelled)]
    [InlineData(-2, null, AccountCheckVerdict.Refused)]
    [InlineData(-2, -5312, AccountCheckVerdict.Refused)]
    [InlineData(-2, -205, AccountCheckVerdict.Locked)]
    [InlineData(-2, -2076, AccountCheckVerdict.CouldNot)]
    [InlineData(-12, null, AccountCheckVerdict.CouldNot)]
    public void TheProbesCodeAndRefusalGiveTheVerdict(int code, int? refusal, AccountCheckVerdict verdict) =>
        Assert.Equal(verdict, AccountCheckRules.Judge(code, refusal));

    [Fact]
    public void TheSecondRefusalInARowAsksBeforeTheThirdTry()
    {
        Assert.Null(AccountCheckRules.LockoutQuestion(1));
        Assert.StartsWith("PlayOnline has refused the password for this PlayOnline ID 2 times in a row.",
            AccountCheckRules.LockoutQuestion(2));
    }

    [Theory]
    [InlineData(LoadResult.Codes.RefusedAccountBlocked, null, false, AccountFailureKind.AccountBlocked)]
    [InlineData(LoadResult.Codes.MissingDetails, null, false, AccountFailureKind.Credential)]
    [InlineData(LoadResult.Codes.PolNotInstalled, null, false, AccountFailureKind.Install)]
    [InlineData(LoadResult.Codes.Refused, -5312, true, AccountFailureKind.Account)]
    [InlineData(LoadResult.Codes.Refused, -5312, false, AccountFailureKind.Credential)]
    [InlineData(LoadResult.Codes.Refused, -5310, false, AccountFailureKind.AccountBlocked)]
    [InlineData(LoadResult.Codes.Refused, null, false, AccountFailureKind.Account)]
    [InlineData(-6, -205, false, AccountFailureKind.Account)]
    public void AFailedLogInsCodeSaysWhatKindOfFailureItIs(int code, int? refusal, bool otp, AccountFailureKind kind) =>
        Assert.Equal(kind, AccountFailures.Classify(code, refusal, otp));
}
