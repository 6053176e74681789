/*
 * Maps world ids 98-131 to world names and lists every id-name pair.
 */
using System.Collections.Generic;
using System.Linq;

namespace Provenance.Common.Social;

public static class FfxiWorlds
{
    private static readonly string[] Names =
    {
        "Undine", "Atomos", "Bahamut", "Shiva", "Titan", "Ramuh", "Phoenix", "Carbuncle",
        "Fenrir", "Sylph", "Valefor", "Alexander", "Leviathan", "Odin", "Ifrit", "Diabolos",
        "Caitsith", "Quetzalcoatl", "Siren", "Unicorn", "Gilgamesh", "Ragnarok", "Pandemonium",
        "Garuda", "Cerberus", "Kujata", "Bismarck", "Seraph", "Lakshmi", "Asura", "Midgardsormr",
        "Fairy", "Remora", "Hades",
    };

    /// <summary>
    /// Ids are offset by 98: Name(98) is "Undine", Name(131) is "Hades", and anything else is null.
    /// </summary>
    public static string? Name(int id) => id is >= 98 and <= 131 ? Names[id - 98] : null;

    /// <summary>
    /// Rebuilds the pairs from Names in array order on each enumeration.
    /// </summary>
    public static IEnumerable<(int Id, string Name)> All => Names.Select((name, i) => (98 + i, name));
}
