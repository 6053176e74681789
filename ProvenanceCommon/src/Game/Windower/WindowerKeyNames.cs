using System.Linq;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// How keys that hotkeys can be assigned to are shown, and the codes they are sent with.
/// </summary>
public static class WindowerKeyNames
{
    /// <summary>Display names that differ from the key's identifier (<c>Page Up</c>, <c>Num Lock</c>, <c>`</c>).</summary>
    private static readonly Dictionary<string, string> Named = new()
    {
        ["PageUp"] = "Page Up", ["PageDown"] = "Page Down", ["PrintScreen"] = "Print Screen", ["ScrollLock"] = "Scroll Lock",
        ["Break"] = "Pause", ["Up"] = "Up arrow", ["Down"] = "Down arrow", ["Left"] = "Left arrow", ["Right"] = "Right arrow",
        ["NumLock"] = "Num Lock", ["NumPadEnter"] = "Numpad Enter", ["NumPadPlus"] = "Numpad +", ["NumPadMinus"] = "Numpad -",
        ["NumPadMultiply"] = "Numpad *", ["NumPadDivide"] = "Numpad /", ["NumPadPeriod"] = "Numpad .", ["CapsLock"] = "Caps Lock",
        ["Grave"] = "`", ["Hyphen"] = "-", ["Equals"] = "=", ["LeftBracket"] = "[", ["RightBracket"] = "]", ["Backslash"] = "\\",
        ["Semicolon"] = ";", ["Apostrophe"] = "'", ["Comma"] = ",", ["Period"] = ".", ["Slash"] = "/",
        ["PlayPause"] = "Play/Pause", ["NextTrack"] = "Next track", ["VolumeUp"] = "Volume up",
        ["VolumeDown"] = "Volume down", ["MediaSelect"] = "Media select",
        ["WebBack"] = "Browser back", ["WebForward"] = "Browser forward",
        ["WebStop"] = "Browser stop", ["WebRefresh"] = "Browser refresh",
        ["WebHome"] = "Browser home", ["WebSearch"] = "Browser search",
        ["WebBookmarks"] = "Browser favourites", ["NoConvert"] = "No convert",

        ["Circumflex"] = "Previous track",
    };

    /// <summary>
    /// The key as a person reads it, not the identifier it's recorded under: a listed name,
    /// "Numpad " before the rest of a NumPad key, the digit of a Number key, or else the identifier.
    /// </summary>
    public static string Display(WindowerKey key)
    {
        // The table is checked first, so a listed NumPad name such as NumPadPlus shows "Numpad +"
        // rather than "Numpad Plus".
        if (Named.TryGetValue(key.Name, out string? named)) return named;
        // Drops the six-letter prefix: "NumPad7" becomes "Numpad 7".
        if (key.Name.StartsWith("NumPad", StringComparison.Ordinal)) return "Numpad " + key.Name[6..];
        // "Number5" becomes just "5".
        if (key.Name.StartsWith("Number", StringComparison.Ordinal)) return key.Name[6..];
        return key.Name;
    }

    /// <summary>
    /// The keys worth offering for a hotkey: the pickable ones in their canonical form,
    /// one per scan code, each with its display name.
    /// </summary>
    public static IReadOnlyList<ConsoleKeyChoice> Pickable() =>
        WindowerKeys.All.Where(WindowerKeys.Pickable).Select(WindowerKeys.Canonical)
            .DistinctBy(k => k.ScanCode).Select(k => new ConsoleKeyChoice(k, Display(k))).ToList();

    /// <summary>
    /// The DirectInput code a key is sent with: Pause, Num Lock and Print Screen have fixed codes,
    /// any other key is its scan code with the high bit set when it is extended.
    /// The virtual key tells NumLock from PrintScreen, which the extended bit alone can't.
    /// </summary>
    public static int DirectInputCode(int virtualKey, int scanCode, bool extended)
    {
        // The three listed virtual keys ignore scanCode and extended. Otherwise & binds before |,
        // so the low seven bits of the scan code are kept and bit 7 comes only from extended.
        // Example: 0x1C extended gives 0x9C; 0x9C not extended gives 0x1C.
        int code = virtualKey switch
        {
            0x13 => 0xC5,   // VK_PAUSE
            0x90 => 0x45,   // VK_NUMLOCK
            0x2C => 0xB7,   // VK_SNAPSHOT
            _ => scanCode & 0x7F | (extended ? 0x80 : 0),
        };

        return code;
    }
}
