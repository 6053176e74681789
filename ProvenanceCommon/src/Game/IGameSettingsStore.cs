using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game;

/// <summary>
/// Where FINAL FANTASY XI's settings are read from and saved to: the registry, or a Windower
/// profile or Ashita boot configuration over it.
/// </summary>
public interface IGameSettingsStore
{
    /// <summary>Which settings these are; two stores with the same key read the same ones.</summary>
    string Key { get; }

    /// <summary>The third-party platform the profile belongs to, or null for the registry.</summary>
    ThirdPartyHook? Platform { get; }

    /// <summary>The profile's own name, or null for the registry.</summary>
    string? ProfileName { get; }

    /// <summary>The profile's name as shown, or null for the registry.</summary>
    string? ProfileDisplay { get; }

    /// <summary>The 3D size is offered only in the window's shape.</summary>
    bool SameShapeRenderSizes { get; }

    /// <summary>The settings can be shown but not saved.</summary>
    bool ReadOnly { get; }

    /// <summary>The settings as the game will see them; throws an error meant to be shown when they can't be read.</summary>
    FfxiSettings Load();

    /// <summary>Saves what <paramref name="settings"/> changed from <paramref name="original"/>.</summary>
    GameSaveResult Save(FfxiSettings settings, FfxiSettings original);
}
