/*
 * Logs each account in turn through the host, skipping any the host reports as already in the
 * game. A null failure from the host counts as a start. A failure is recorded, and the run ends on
 * an install or can't-play failure, or on any failure when ContinueOnError is off. Cancellation,
 * whether checked before an account or thrown during its login, marks the run stopped.
 */
using Serilog;

namespace Provenance.Common.Login;

public sealed record MultiRunOptions(bool ContinueOnError, bool CloseWhenFinished);

public sealed record MultiRunResult(
    IReadOnlyList<(MultiRunAccount Account, AccountFailure Failure)> Failures,
    bool Stopped,
    bool CloseApp,
    int Started = 0,
    int AlreadyInGame = 0);

/// <summary>
/// Logs a set of accounts into the game one after another. What the platform has to do for that is behind
/// <see cref="IMultiRunHost"/>.
/// </summary>
public static class MultiAccountRunner
{
    public static async Task<MultiRunResult> RunAsync(
        IReadOnlyList<MultiRunAccount> accounts,
        MultiRunOptions options,
        IMultiRunHost host,
        IProgress<string> status,
        CancellationToken ct)
    {
        var list = accounts.ToArray();
        var failures = new List<(MultiRunAccount, AccountFailure)>();
        var stopped = false;
        var started = 0;
        var alreadyInGame = 0;
        for (var i = 0; i < list.Length; i++)
        {
            if (ct.IsCancellationRequested) { stopped = true; break; }
            var account = list[i];
            if (host.IsInGame(account.ProfileId))
            {
                Log.Information("Multi-account mode: {Account} is already in the game, so it isn't started again", account.ProfileId);
                alreadyInGame++;
                continue;
            }
            status?.Report($"Logging in {account.Name} ({i + 1} of {list.Length})...");
            AccountFailure failure;
            try { failure = await host.LogInAndPlayAsync(account, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { stopped = true; break; }
            if (failure is null) { started++; continue; }
            failures.Add((account, failure));
            if (failure.Kind is AccountFailureKind.Install or AccountFailureKind.CantPlay || !options.ContinueOnError) break;
        }
        // The app closes only after a run with no failures, no stop, and at least one start. For
        // example, two accounts both already in the game give started 0, so closeApp is false.
        var closeApp = options.CloseWhenFinished && failures.Count == 0 && !stopped && started > 0;
        return new(failures, stopped, closeApp, started, alreadyInGame);
    }
}
