namespace Provenance.Common.Game.ThirdParty;

/// <summary>What a third-party file is: a Lua addon, a game plugin, or Ashita's PlayOnline plugin.</summary>
public enum AddonKind
{
    Addon,
    Plugin,
    /// <summary>An Ashita plugin that loads into PlayOnline; it's switched in the boot configuration.</summary>
    PolPlugin,
}
