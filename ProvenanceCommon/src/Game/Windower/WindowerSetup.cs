namespace Provenance.Common.Game.Windower;

/// <summary>
/// Builds one Windower launch's inputs for the PlayOnline being started: the account's own profile
/// (or null), and the addon lists and shared extras the start runs with.
/// </summary>
public delegate WindowerLaunchSetup WindowerSetup(string polExe, string? accountProfile,
    IReadOnlyDictionary<string, WindowerAddonList>? lists, WindowerAddonList? shared);
