namespace Provenance.Common.Login;

/// <summary>What a failed log-in back in after a drop means for the next one (<see cref="Restart.Judge"/>).</summary>
public enum RestartEnd
{
    /// <summary>Give this drop up; the next drop may still log back in.</summary>
    Give,

    /// <summary>Give up and stop logging this account back in until a log-in by hand.</summary>
    GiveAndStop,

    /// <summary>Try again after a wait.</summary>
    TryAgain,
}
