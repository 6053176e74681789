using Provenance.Common.Login;

namespace Provenance.Tests.Login;

public class MultiAccountRunnerTests
{
    private sealed class Host(Dictionary<string, AccountFailure?> outcomes, params string[] inGame) : IMultiRunHost
    {
        public List<string> Played { get; } = [];

        public bool IsInGame(string profileId) => inGame.Contains(profileId);

        public Task<AccountFailure?> LogInAndPlayAsync(MultiRunAccount account, CancellationToken ct)
        {
            Played.Add(account.ProfileId);
            return Task.FromResult(outcomes.GetValueOrDefault(account.ProfileId));
        }
    }

    private static readonly MultiRunAccount[] Accounts =
        [new("a", "Alpha"), new("b", "Bravo"), new("c", "Charlie"), new("d", "Delta")];

    [Fact]
    public async Task AccountsRunInTurnPastAnAccountFailureAndTheOneInGameIsLeft()
    {
        var refused = new AccountFailure(AccountFailureKind.Credential, "refused");
        var host = new Host(new() { ["b"] = refused }, "c");
        var said = new List<string>();

        var result = await MultiAccountRunner.RunAsync(Accounts, new(ContinueOnError: true, CloseWhenFinished: true),
            host, new SyncProgress(said), CancellationToken.None);

        Assert.Equal(["a", "b", "d"], host.Played);
        Assert.Equal([(Accounts[1], refused)], result.Failures);
        Assert.Equal((2, 1, false, false), (result.Started, result.AlreadyInGame, result.Stopped, result.CloseApp));
        Assert.Equal("Logging in Alpha (1 of 4)...", said[0]);
        Assert.Equal("Logging in Delta (4 of 4)...", said[^1]);
    }

    [Theory]
    [InlineData(AccountFailureKind.Install)]
    [InlineData(AccountFailureKind.CantPlay)]
    public async Task AnInstallOrPlaySwitchedOffEndsTheRunEvenWhenContinuing(AccountFailureKind kind)
    {
        var host = new Host(new() { ["a"] = new AccountFailure(kind, "no") });

        var result = await MultiAccountRunner.RunAsync(Accounts, new(true, true), host, new SyncProgress([]), CancellationToken.None);

        Assert.Equal(["a"], host.Played);
        Assert.False(result.CloseApp);
    }

    [Fact]
    public async Task AllDoneClosesTheAppButAStopDoesNot()
    {
        var host = new Host([]);
        Assert.True((await MultiAccountRunner.RunAsync(Accounts, new(false, true), host, new SyncProgress([]), CancellationToken.None)).CloseApp);

        var stopped = await MultiAccountRunner.RunAsync(Accounts, new(false, true), host, new SyncProgress([]), new CancellationToken(true));
        Assert.Equal((true, false, 0), (stopped.Stopped, stopped.CloseApp, stopped.Started));
    }

    private sealed class SyncProgress(List<string> said) : IProgress<string>
    {
        public void Report(string value) => said.Add(value);
    }
}
