/*
 * Names how a session ended: Play, LogOut, Dropped or Game.
 */
namespace Provenance.Wpf.ViewModels.Social;

public enum SessionEnd
{
    Play,
    LogOut,
    Dropped,
    Game,
}
