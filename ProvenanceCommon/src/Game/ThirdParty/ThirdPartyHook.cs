using System.Text.Json.Serialization;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>What the game is started through: PlayOnline alone, Windower or Ashita. Saved as its word.</summary>
[JsonConverter(typeof(ThirdPartyHookJson))]
public enum ThirdPartyHook
{
    None,
    Windower,
    Ashita,
}
