using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Login;

public class HookExitTextTests
{
    [Theory]
    [InlineData(HookExit.DetailsUnreadable, -11, HookExitText.DetailsAgainText)]
    [InlineData(HookExit.NoHandle, -7, HookExitText.NoPolHandleText)]
    [InlineData(HookExit.Refused, -2, HookExitText.RefusedText)]
    [InlineData(HookExit.GameStartFailed, -5, HookExitText.GameStartFailedText)]
    [InlineData(HookExit.TurnedAway, -10, "PlayOnline turned this account away. Log in with the PlayOnline Viewer to see why.")]
    [InlineData(null, -12, "PlayOnline closed before the login finished.")]
    public void APolExeThatEndedBeforeTheLogInSaysWhyByItsExitCode(HookExit? exit, int code, string text) =>
        Assert.Equal((code, text), HookExitText.EndedBeforeLogIn((int?)exit));

    [Fact]
    public void TheHooksLastLineBeforeItGaveUpGivesTheCodeAndPlayOnlinesOwnWords()
    {
        (int, string)? End(string line) => HookExitText.LoginEnd(HookLog.Parse(line)!, PolRegion.UnitedStates, null);

        Assert.Equal((-2, "Incorrect PlayOnline ID and/or password."), End("login: refused reason=-202"));
        Assert.Equal((-2, HookExitText.RefusedText), End("login: refused"));
        Assert.Equal(End("login: refused reason=-221"), End("login: refused reason=-254"));
        Assert.Equal((-12, "PlayOnline didn't send your friend list, so you've been logged out. Try again in a moment."),
            End("login: couldn't load friends"));
        Assert.Equal((-9, "PlayOnline didn't accept that handle name. Log in again to try a different one."), End("handle name rejected"));
        Assert.Null(End("login: logged in"));
        Assert.True(HookExitText.IsLoadFailed(End("login: couldn't load groups")!.Value.Item2));
    }

    [Fact]
    public void AFailedLogInsDialogNamesItsCodeAndSaysWhatWasTurnedOff()
    {
        var refused = AccountRules.LoginFailure(LoadResult.Codes.Refused, null, autoLogin: true);
        var stalled = AccountRules.LoginFailure(-6, "PlayOnline stopped responding during the login.", autoLogin: true);

        Assert.Equal("Login not accepted", refused.Title);
        Assert.StartsWith("Provenance couldn't log in to PlayOnline (code -2).\n\nIf your password has changed", refused.Body);
        Assert.EndsWith("so it won't try this account again by itself.", refused.Body);
        Assert.Equal((true, false), (refused.DisableAutoLogin, refused.OpenManageAccounts));
        Assert.Equal(("PlayOnline stopped responding", "PlayOnline stopped responding during the login.", false, true), stalled);
        Assert.Equal(HookExitText.GameStartFailedText, HookExitText.SessionClosedText((int)HookExit.GameStartFailed));
        Assert.Equal("Your PlayOnline session has closed. Log in again to see your friends and messages.", HookExitText.SessionClosedText(0));
    }
}
