/*
 * Turns numeric game ids into display text for nation, nation emblem key, job, race and area. Each
 * public lookup bounds-checks its id and returns null for anything outside its table instead of
 * throwing, so callers such as FfxiProfileText.Rows can substitute their own not-set text with ??.
 * Nations and emblems are zero-based parallel arrays, jobs and races are one-based arrays read at
 * id minus one, and areas use a sparse dictionary keyed by id. Nothing writes to the tables after
 * static initialization, so every caller shares the same data.
 */
using System.Collections.Generic;

namespace Provenance.Common.Social;

/// <summary>
/// Holds no instance state; every method is a pure function of its id argument over the fixed
/// tables below.
/// </summary>
public static class FfxiNames
{
    /// <summary>
    /// Indexed directly by nation id 0-2, and the order here must match NationEmblems because both
    /// arrays are read with the same index.
    /// </summary>
    private static readonly string[] Nations = { "San d'Oria", "Bastok", "Windurst" };

    /// <summary>
    /// Emblem asset keys parallel to Nations, so index 0 here belongs to Nations[0], and so on.
    /// Rows attaches the key as the third tuple element only when the nation field is Shown, so a
    /// private or hidden nation never carries an emblem.
    /// </summary>
    private static readonly string[] NationEmblems = { "sandoria", "bastok", "windurst" };

    /// <summary>
    /// Job ids are one-based: Job(1) reads Jobs[0], "Warrior", and Job(22) reads Jobs[21], "Rune
    /// Fencer". The upper bound 22 in Job is a literal, so adding or removing an entry here needs
    /// that bound changed too. Otherwise new entries stay unreachable, or an id past the shortened
    /// end throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] Jobs = {
        "Warrior", "Monk", "White Mage", "Black Mage", "Red Mage", "Thief", "Paladin",
        "Dark Knight", "Beastmaster", "Bard", "Ranger", "Samurai", "Ninja", "Dragoon",
        "Summoner", "Blue Mage", "Corsair", "Puppetmaster", "Dancer", "Scholar", "Geomancer", "Rune Fencer",
    };

    /// <summary>
    /// Race ids are one-based like jobs, so Race(1) gives "Hume Male" and Race(8) gives "Galka".
    /// The literal bound 8 in Race must track the length of this array.
    /// </summary>
    private static readonly string[] Races = {
        "Hume Male", "Hume Female", "Elvaan Male", "Elvaan Female",
        "Tarutaru Male", "Tarutaru Female", "Mithra", "Galka",
    };

    /// <summary>
    /// Sparse map from area id to name. Ids 49, 199, 210, 214, 219 and 286 have no entry, so Area
    /// returns null for them just as for ids past 299. Two pairs of ids share a name (220 and 227,
    /// 221 and 228), so a name cannot be mapped back to a single id. Id 0 maps to the literal text
    /// "Unknown", so Area(0) yields that string rather than null, and a caller's ?? fallback never
    /// applies to it.
    /// </summary>
    private static readonly Dictionary<int, string> Areas = new()
    {
        [0] = "Unknown", [1] = "Phanauet Channel", [2] = "Carpenters' Landing", [3] = "Manaclipper",
        [4] = "Bibiki Bay", [5] = "Uleguerand Range", [6] = "Bearclaw Pinnacle", [7] = "Attohwa Chasm",
        [8] = "Boneyard Gully", [9] = "Pso'Xja", [10] = "The Shrouded Maw", [11] = "Oldton Movalpolos",
        [12] = "Newton Movalpolos", [13] = "Mine Shaft #2716", [14] = "Hall of Transference",
        [15] = "Abyssea - Konschtat", [16] = "Promyvion - Holla", [17] = "Spire of Holla",
        [18] = "Promyvion - Dem", [19] = "Spire of Dem", [20] = "Promyvion - Mea", [21] = "Spire of Mea",
        [22] = "Promyvion - Vahzl", [23] = "Spire of Vahzl", [24] = "Lufaise Meadows",
        [25] = "Misareaux Coast", [26] = "Tavnazian Safehold", [27] = "Phomiuna Aqueducts",
        [28] = "Sacrarium", [29] = "Riverne - Site #B01", [30] = "Riverne - Site #A01",
        [31] = "Monarch Linn", [32] = "Sealion's Den", [33] = "Al'Taieu",
        [34] = "Grand Palace of Hu'Xzoi", [35] = "The Garden of Ru'Hmet", [36] = "Empyreal Paradox",
        [37] = "Temenos", [38] = "Apollyon", [39] = "Dynamis - Valkurm", [40] = "Dynamis - Buburimu",
        [41] = "Dynamis - Qufim", [42] = "Dynamis - Tavnazia", [43] = "Diorama Abdhaljs-Ghelsba",
        [44] = "Abdhaljs Isle-Purgonorgo", [45] = "Abyssea - Tahrongi", [46] = "Open sea route to Al Zahbi",
        [47] = "Open sea route to Mhaura", [48] = "Al Zahbi", [50] = "Aht Urhgan Whitegate",
        [51] = "Wajaom Woodlands", [52] = "Bhaflau Thickets", [53] = "Nashmau", [54] = "Arrapago Reef",
        [55] = "Ilrusi Atoll", [56] = "Periqia", [57] = "Talacca Cove", [58] = "Silver Sea route to Nashmau",
        [59] = "Silver Sea route to Al Zahbi", [60] = "The Ashu Talif", [61] = "Mount Zhayolm",
        [62] = "Halvung", [63] = "Lebros Cavern", [64] = "Navukgo Execution Chamber", [65] = "Mamook",
        [66] = "Mamool Ja Training Grounds", [67] = "Jade Sepulcher", [68] = "Aydeewa Subterrane",
        [69] = "Leujaoam Sanctum", [70] = "Chocobo Circuit", [71] = "The Colosseum",
        [72] = "Alzadaal Undersea Ruins", [73] = "Zhayolm Remnants", [74] = "Arrapago Remnants",
        [75] = "Bhaflau Remnants", [76] = "Silver Sea Remnants", [77] = "Nyzul Isle",
        [78] = "Hazhalm Testing Grounds", [79] = "Caedarva Mire", [80] = "Southern San d'Oria [S]",
        [81] = "East Ronfaure [S]", [82] = "Jugner Forest [S]", [83] = "Vunkerl Inlet [S]",
        [84] = "Batallia Downs [S]", [85] = "La Vaule [S]", [86] = "Everbloom Hollow",
        [87] = "Bastok Markets [S]", [88] = "North Gustaberg [S]", [89] = "Grauberg [S]",
        [90] = "Pashhow Marshlands [S]", [91] = "Rolanberry Fields [S]", [92] = "Beadeaux [S]",
        [93] = "Ruhotz Silvermines", [94] = "Windurst Waters [S]", [95] = "West Sarutabaruta [S]",
        [96] = "Fort Karugo-Narugo [S]", [97] = "Meriphataud Mountains [S]", [98] = "Sauromugue Champaign [S]",
        [99] = "Castle Oztroja [S]", [100] = "West Ronfaure", [101] = "East Ronfaure", [102] = "La Theine Plateau",
        [103] = "Valkurm Dunes", [104] = "Jugner Forest", [105] = "Batallia Downs", [106] = "North Gustaberg",
        [107] = "South Gustaberg", [108] = "Konschtat Highlands", [109] = "Pashhow Marshlands",
        [110] = "Rolanberry Fields", [111] = "Beaucedine Glacier", [112] = "Xarcabard",
        [113] = "Cape Teriggan", [114] = "Eastern Altepa Desert", [115] = "West Sarutabaruta",
        [116] = "East Sarutabaruta", [117] = "Tahrongi Canyon", [118] = "Buburimu Peninsula",
        [119] = "Meriphataud Mountains", [120] = "Sauromugue Champaign", [121] = "The Sanctuary of Zi'Tah",
        [122] = "Ro'Maeve", [123] = "Yuhtunga Jungle", [124] = "Yhoator Jungle",
        [125] = "Western Altepa Desert", [126] = "Qufim Island", [127] = "Behemoth's Dominion",
        [128] = "Valley of Sorrows", [129] = "Ghoyu's Reverie", [130] = "Ru'Aun Gardens",
        [131] = "Mordion Gaol", [132] = "Abyssea - La Theine", [133] = "Outer Ra'Kaznar [U2]",
        [134] = "Dynamis - Beaucedine", [135] = "Dynamis - Xarcabard", [136] = "Beaucedine Glacier [S]",
        [137] = "Xarcabard [S]", [138] = "Castle Zvahl Baileys [S]", [139] = "Horlais Peak",
        [140] = "Ghelsba Outpost", [141] = "Fort Ghelsba", [142] = "Yughott Grotto",
        [143] = "Palborough Mines", [144] = "Waughroon Shrine", [145] = "Giddeus", [146] = "Balga's Dais",
        [147] = "Beadeaux", [148] = "Qulun Dome", [149] = "Davoi", [150] = "Monastic Cavern",
        [151] = "Castle Oztroja", [152] = "Altar Room", [153] = "The Boyahda Tree", [154] = "Dragon's Aery",
        [155] = "Castle Zvahl Keep [S]", [156] = "Throne Room [S]", [157] = "Middle Delkfutt's Tower",
        [158] = "Upper Delkfutt's Tower", [159] = "Temple of Uggalepih", [160] = "Den of Rancor",
        [161] = "Castle Zvahl Baileys", [162] = "Castle Zvahl Keep", [163] = "Sacrificial Chamber",
        [164] = "Garlaige Citadel [S]", [165] = "Throne Room", [166] = "Ranguemont Pass",
        [167] = "Bostaunieux Oubliette", [168] = "Chamber of Oracles", [169] = "Toraimarai Canal",
        [170] = "Full Moon Fountain", [171] = "Crawlers' Nest [S]", [172] = "Zeruhn Mines",
        [173] = "Korroloka Tunnel", [174] = "Kuftal Tunnel", [175] = "The Eldieme Necropolis [S]",
        [176] = "Sea Serpent Grotto", [177] = "Ve'Lugannon Palace", [178] = "The Shrine of Ru'Avitau",
        [179] = "Stellar Fulcrum", [180] = "La'Loff Amphitheater", [181] = "The Celestial Nexus",
        [182] = "Walk of Echoes", [183] = "Maquette Abdhaljs-LegionA", [184] = "Lower Delkfutt's Tower",
        [185] = "Dynamis - San d'Oria", [186] = "Dynamis - Bastok", [187] = "Dynamis - Windurst",
        [188] = "Dynamis - Jeuno", [189] = "Outer Ra'Kaznar [U3]", [190] = "King Ranperre's Tomb",
        [191] = "Dangruf Wadi", [192] = "Inner Horutoto Ruins", [193] = "Ordelle's Caves",
        [194] = "Outer Horutoto Ruins", [195] = "The Eldieme Necropolis", [196] = "Gusgen Mines",
        [197] = "Crawlers' Nest", [198] = "Maze of Shakhrami", [200] = "Garlaige Citadel",
        [201] = "Cloister of Gales", [202] = "Cloister of Storms", [203] = "Cloister of Frost",
        [204] = "Fei'Yin", [205] = "Ifrit's Cauldron", [206] = "Qu'Bia Arena", [207] = "Cloister of Flames",
        [208] = "Quicksand Caves", [209] = "Cloister of Tremors", [211] = "Cloister of Tides",
        [212] = "Gustav Tunnel", [213] = "Labyrinth of Onzozo", [215] = "Abyssea - Attohwa",
        [216] = "Abyssea - Misareaux", [217] = "Abyssea - Vunkerl", [218] = "Abyssea - Altepa",
        [220] = "Ship bound for Selbina", [221] = "Ship bound for Mhaura", [222] = "Provenance",
        [223] = "San d'Oria-Jeuno Airship", [224] = "Bastok-Jeuno Airship", [225] = "Windurst-Jeuno Airship",
        [226] = "Kazham-Jeuno Airship", [227] = "Ship bound for Selbina", [228] = "Ship bound for Mhaura",
        [229] = "Throne Room [V]", [230] = "Southern San d'Oria", [231] = "Northern San d'Oria",
        [232] = "Port San d'Oria", [233] = "Chateau d'Oraguille", [234] = "Bastok Mines",
        [235] = "Bastok Markets", [236] = "Port Bastok", [237] = "Metalworks", [238] = "Windurst Waters",
        [239] = "Windurst Walls", [240] = "Port Windurst", [241] = "Windurst Woods",
        [242] = "Heavens Tower", [243] = "Ru'Lude Gardens", [244] = "Upper Jeuno", [245] = "Lower Jeuno",
        [246] = "Port Jeuno", [247] = "Rabao", [248] = "Selbina", [249] = "Mhaura", [250] = "Kazham",
        [251] = "Hall of the Gods", [252] = "Norg", [253] = "Abyssea - Uleguerand", [254] = "Abyssea - Grauberg",
        [255] = "Abyssea - Empyreal Paradox", [256] = "Western Adoulin", [257] = "Eastern Adoulin",
        [258] = "Rala Waterways", [259] = "Rala Waterways [U]", [260] = "Yahse Hunting Grounds",
        [261] = "Ceizak Battlegrounds", [262] = "Foret de Hennetiel", [263] = "Yorcia Weald",
        [264] = "Yorcia Weald [U]", [265] = "Morimar Basalt Fields", [266] = "Marjami Ravine",
        [267] = "Kamihr Drifts", [268] = "Sih Gates", [269] = "Moh Gates", [270] = "Cirdas Caverns",
        [271] = "Cirdas Caverns [U]", [272] = "Dho Gates", [273] = "Woh Gates", [274] = "Outer Ra'Kaznar",
        [275] = "Outer Ra'Kaznar [U1]", [276] = "Ra'Kaznar Inner Court", [277] = "Ra'Kaznar Turris",
        [278] = "Gwora - Corridor", [279] = "Walk of Echoes [P2]", [280] = "Mog Garden",
        [281] = "Leafallia", [282] = "Mount Kamihr", [283] = "Silver Knife",
        [284] = "Celennia Memorial Library", [285] = "Feretory", [287] = "Maquette Abdhaljs-LegionB",
        [288] = "Escha - Zi'Tah", [289] = "Escha - Ru'Aun", [290] = "Desuetia - Empyreal Paradox",
        [291] = "Reisenjima", [292] = "Reisenjima Henge", [293] = "Reisenjima Sanctorium",
        [294] = "Dynamis - San d'Oria [D]", [295] = "Dynamis - Bastok [D]", [296] = "Dynamis - Windurst [D]",
        [297] = "Dynamis - Jeuno [D]", [298] = "Walk of Echoes [P1]", [299] = "Gwora - Throne Room",
    };

    /// <summary>
    /// Zero-based, unlike Job and Race. Ids 0, 1 and 2 give the three nations, while -1 or 3 give
    /// null. The range pattern guards the array index, so no id can throw.
    /// </summary>
    public static string? Nation(int id) => id is >= 0 and <= 2 ? Nations[id] : null;

    /// <summary>
    /// Uses the same range as Nation, so any nation id that yields a name also yields an emblem
    /// key, and vice versa.
    /// </summary>
    public static string? NationEmblem(int id) => id is >= 0 and <= 2 ? NationEmblems[id] : null;

    /// <summary>
    /// Subtracts one to turn the one-based id into an array index. Id 0 and negatives give null,
    /// which Rows turns into its not-set text.
    /// </summary>
    public static string? Job(int id) => id is >= 1 and <= 22 ? Jobs[id - 1] : null;

    /// <summary>
    /// Follows the same one-based scheme as Job, bounded by the eight entries of Races. For
    /// example, Race(3) reads Races[2], "Elvaan Male".
    /// </summary>
    public static string? Race(int id) => id is >= 1 and <= 8 ? Races[id - 1] : null;

    /// <summary>
    /// TryGetValue lets a missing or negative id return null without throwing KeyNotFoundException.
    /// </summary>
    public static string? Area(int id) => Areas.TryGetValue(id, out string? name) ? name : null;
}
