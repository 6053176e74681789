namespace Provenance.Common.Login;

/// <summary>What <see cref="MultiAccountRunner"/> asks of the app for each account of a run.</summary>
public interface IMultiRunHost
{
    /// <summary>Whether the account's game is already running.</summary>
    bool IsInGame(string profileId);

    /// <summary>Logs the account in and starts its game: null once it is in the game, else why not.</summary>
    Task<AccountFailure?> LogInAndPlayAsync(MultiRunAccount account, CancellationToken ct);
}
