namespace Provenance.Common.Game.Ashita;

/// <summary>How an Ashita plugin loads; the scan lists the game's plugins first.</summary>
public enum AshitaPluginKind
{
    /// <summary>Loaded into the game, from <c>plugins</c>.</summary>
    Plugin,
    /// <summary>Loaded into PlayOnline, from <c>polplugins</c>.</summary>
    PolPlugin,
}
