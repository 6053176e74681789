namespace Provenance.Common.Social;

/// <summary>
/// Constants and helpers for how chat text is drawn: colours, emotes, language and official ids.
/// </summary>
public static class ChatLook
{
    /// <summary>
    /// Emote 0 is the typed text on its own.
    /// </summary>
    public const int Emotes = 23;

    /// <summary>
    /// The tints the text can be drawn in.
    /// </summary>
    public const int Colours = 12;

    /// <summary>
    /// Index of the kind character in a chat id. Ids of four characters or fewer are never
    /// official.
    /// </summary>
    private const int KindAt = 4;

    /// <summary>
    /// Indexed by colour character, 0 to 16. Picker entries start at index 5: pick 0 (Black) is
    /// Table[5], and pick 11 (Grey) is Table[16].
    /// </summary>
    private static readonly uint[] Table =
    [
        0xFF_10_10_10, 0xFF_10_10_10, 0xFF_10_10_10,
        0xFF_A0_20_48, 0xFF_10_10_10, 0xFF_10_10_10, 0xFF_00_00_79,
        0xFF_10_30_60, 0xFF_02_7A_A3, 0xFF_2B_6E_1F, 0xFF_00_38_00,
        0xFF_4D_08_08, 0xFF_80_00_80, 0xFF_B6_42_7C, 0xFF_9D_2A_04,
        0xFF_80_80_00, 0xFF_47_47_47,
    ];

    private static readonly string[] Names =
    [
        "Black", "Navy", "Dark blue", "Blue", "Green", "Dark green", "Maroon", "Purple", "Pink",
        "Rust", "Olive", "Grey",
    ];

    /// <summary>
    /// Argb of the tint for a colour character, null when it's out of range or the same as the
    /// default black.
    /// </summary>
    public static uint? Argb(int colourChar)
    {
        // 17 is Table's length. Characters 0, 1, 2, 4 and 5 hold the default black, so they give
        // null.
        return colourChar is < 0 or >= 17 || Table[colourChar] == Table[0]
            ? null
            : Table[colourChar];
    }

    /// <summary>
    /// Argb of the tint a colour picker entry stands for.
    /// </summary>
    public static uint PickerArgb(int pick) => Table[pick + 5];

    /// <summary>
    /// The name of a colour picker entry, or "No colour" when there's no such entry.
    /// </summary>
    public static string ColourName(int pick) =>
        pick < 0 || pick >= Names.Length ? "No colour" : Names[pick];

    /// <summary>
    /// Anything outside 1 to 23, including negatives, becomes 0, the plain typed text.
    /// </summary>
    public static int Emote(int e) => e is >= 1 and <= Emotes ? e : 0;

    /// <summary>
    /// The language the third category names, or "" when there's none or it isn't known.
    /// </summary>
    public static string Language(IReadOnlyList<int> categories) =>
        categories.Count > 2
            ? categories[2] switch
            {
                300 => "JP",
                301 => "EN",
                302 => "FR",
                303 => "GE",
                _ => "",
            }
            : "";

    /// <summary>
    /// Whether a chat id belongs to an official account: any kind character other than 'U'.
    /// </summary>
    public static bool Official(string irc) => irc.Length > KindAt && irc[KindAt] != 'U';
}
