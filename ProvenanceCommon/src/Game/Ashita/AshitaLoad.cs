namespace Provenance.Common.Game.Ashita;

/// <summary>Whether a boot script loads an addon or plugin, as far as its toggle lines can change it.</summary>
public enum AshitaLoad
{
    On,
    Off,
    /// <summary>The script's own commands decide it, so it has no switch here.</summary>
    ByScript,
}
