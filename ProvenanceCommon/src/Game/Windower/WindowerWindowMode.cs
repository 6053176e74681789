namespace Provenance.Common.Game.Windower;

/// <summary>How Windower shows the game; the names are written into settings.xml.</summary>
public enum WindowerWindowMode
{
    BorderlessWindow = 0,
    Window,
    Fullscreen,
}
