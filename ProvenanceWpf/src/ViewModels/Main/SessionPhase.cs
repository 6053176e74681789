/*
 * Names nine session phases, from LoggedOut through MultiStopping.
 */
namespace Provenance.Wpf.ViewModels.Main;

public enum SessionPhase
{
    LoggedOut,
    LoggingIn,
    LoggedIn,
    UpdatingGame,
    StartingGame,
    InGame,
    LoggingOut,
    MultiRun,
    MultiStopping,
}
