namespace Provenance.Common.Social;

// A search server: a host and its port.
public readonly record struct SearchEndpoint(string Host, int Port);

/// <summary>
/// Maps characters and worlds to what the search servers use.
/// </summary>
public static class SearchServers
{
    // The character id in the form the search packets name: the low 16 bits and
    // four more taken from higher up.
    public static uint Id(CharacterId c) => c.Ctsid & 0xFFFF | (c.Ctsid >> 8 & 0xF0000);

    // The search servers by world name, one numeric address per world.
    static readonly Dictionary<string, string> Addresses = new(StringComparer.Ordinal)
    {
        ["Bahamut"]      = "124.150.154.61",
        ["Shiva"]        = "124.150.154.62",
        ["Phoenix"]      = "124.150.154.63",
        ["Carbuncle"]    = "124.150.154.64",
        ["Fenrir"]       = "124.150.154.65",
        ["Sylph"]        = "124.150.154.66",
        ["Valefor"]      = "124.150.154.67",
        ["Leviathan"]    = "124.150.154.68",
        ["Odin"]         = "124.150.154.69",
        ["Quetzalcoatl"] = "124.150.154.70",
        ["Siren"]        = "124.150.154.71",
        ["Ragnarok"]     = "124.150.154.72",
        ["Cerberus"]     = "124.150.154.73",
        ["Bismarck"]     = "124.150.154.74",
        ["Lakshmi"]      = "124.150.154.75",
        ["Asura"]        = "124.150.154.76",
        ["Atomos"]       = "124.150.154.77",
    };

    // The retail search server for a world, or null when the world is unknown.
    public static SearchEndpoint? Retail(int world) =>
        FfxiWorlds.Name(world) is { } name && Addresses.TryGetValue(name, out var host)
            ? new(host, SearchPackets.Port) : null;
}
