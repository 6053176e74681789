/*
 * Holds a fixed table of keyboard keys, each pairing a display name with a scan code and a Lua
 * name, and exposes it as the ordered list All. Find looks a key up by display name and passes the
 * match through Canonical, so the two entries sharing scan code 144 both come back as the
 * Circumflex entry. The static initializers run top to bottom: Table, then All, then Insert and
 * Circumflex, which are both looked up in All. Pickable separates the modifier-style keys from the
 * keys that can be captured on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Provenance.Common.Game.Windower;

// The canonical key list: display name, DirectInput scan code and Lua name. Find matches the display name
// case-insensitively. Digits stay Number1..Number0.
public static class WindowerKeys
{                                                                                               //   Name          ScanCode  Lua
    /// <summary>
    /// Row order matters: All copies it, and Find and First return the first row whose name
    /// matches, so an earlier duplicate name would hide a later one. Scan codes are not unique; 144
    /// appears twice, and Canonical is what settles that pair. Names are compared ignoring case in
    /// Find, so two names differing only by case would also shadow each other.
    /// </summary>
    private static readonly (string Name, int ScanCode, string Lua)[] Table =                   //                  decimal   name
    [
        ("Escape",            1,   "escape"),         ("Enter",         28,  "enter"),
        ("Insert",           210,  "insert"),         ("Delete",       211,  "delete"),
        ("Home",             199,  "home"),           ("End",          207,  "end"),
        ("PageUp",           201,  "pageup"),         ("PageDown",     209,  "pagedown"),
        ("LeftControl",       29,  "lctrl"),          ("LeftAlt",       56,  "lalt"),
        ("LeftShift",         42,  "lshift"),
        ("RightControl",     157,  "rctrl"),          ("RightAlt",     184,  "ralt"),
        ("RightShift",        54,  "rshift"),
        ("LeftWindows",      219,  "lwindows"),      ("RightWindows",  220,  "rwindows"),
        ("AppMenu",          221,  "apps"),

        ("F1",                59,  "f1"),   ("F2",  60, "f2"),  ("F3",  61, "f3"),  ("F4", 62, "f4"),
        ("F5",                63,  "f5"),   ("F6",  64, "f6"),  ("F7",  65, "f7"),  ("F8", 66, "f8"),
        ("F9",                67,  "f9"),   ("F10", 68, "f10"), ("F11", 87, "f11"), ("F12", 88, "f12"),
        ("F13",              100,  "f13"),  ("F14",101, "f14"), ("F15",102, "f15"),

        ("PrintScreen",      183,  "sysrq"),         ("ScrollLock",    70,  "scrolllock"),
        ("Break",            197,  "pause"),

        ("Up",               200,  "up"),   ("Down", 208, "down"), ("Left", 203, "left"), ("Right", 205, "right"),

        ("NumLock",           69,  "numlock"),
        ("NumPad0",           82,  "numpad0"), ("NumPad1", 79, "numpad1"), ("NumPad2", 80, "numpad2"),
        ("NumPad3",           81,  "numpad3"), ("NumPad4", 75, "numpad4"), ("NumPad5", 76, "numpad5"),
        ("NumPad6",           77,  "numpad6"), ("NumPad7", 71, "numpad7"), ("NumPad8", 72, "numpad8"),
        ("NumPad9",           73,  "numpad9"),
        ("NumPadEnter",      156,  "numpadenter"),
        ("NumPadPlus",        78,  "numpad+"),        ("NumPadMinus",   74,  "numpad-"),
        ("NumPadMultiply",    55,  "numpad*"),        ("NumPadDivide", 181,  "numpad/"),
        ("NumPadPeriod",      83,  "numpad."),

        ("Tab",               15,  "tab"),   ("Backspace", 14,  "backspace"), ("Space", 57,  "space"),

        ("A", 30, "a"),  ("B", 48, "b"), ("C", 46, "c"), ("D", 32, "d"), ("E", 18, "e"),
        ("F", 33, "f"),  ("G", 34, "g"), ("H", 35, "h"), ("I", 23, "i"), ("J", 36, "j"),
        ("K", 37, "k"),  ("L", 38, "l"), ("M", 50, "m"), ("N", 49, "n"), ("O", 24, "o"),
        ("P", 25, "p"),  ("Q", 16, "q"), ("R", 19, "r"), ("S", 31, "s"), ("T", 20, "t"),
        ("U", 22, "u"),  ("V", 47, "v"), ("W", 17, "w"), ("X", 45, "x"), ("Y", 21, "y"),
        ("Z", 44, "z"),

        ("Grave",             41,  "`"),     // DIK_GRAVE
        ("Number1",            2,  "1"),  ("Number2", 3,  "2"),  ("Number3", 4,  "3"),  ("Number4", 5,  "4"),
        ("Number5",            6,  "5"),  ("Number6", 7,  "6"),  ("Number7", 8,  "7"),  ("Number8", 9,  "8"),
        ("Number9",           10,  "9"),  ("Number0", 11, "0"),
        ("Hyphen",            12,  "-"),              // DIK_MINUS
        ("Equals",            13,  "="),
        ("LeftBracket",       26,  "["),
        ("RightBracket",      27,  "]"),
        ("Backslash",         43,  "\\"),             // DIK_BACKSLASH
        ("Semicolon",         39,  ";"),              // DIK_SEMICOLON
        ("Apostrophe",        40,  "'"),              // DIK_APOSTROPHE
        ("Comma",             51,  ","),
        ("Period",            52,  "."),              // DIK_PERIOD
        ("Slash",             53,  "/"),              // DIK_SLASH

        // Lock keys, media, volume, power trio, the browser row, and the JP/misc cluster.
        ("CapsLock",          58,  "capslock"),
        ("PlayPause",        162,  "mmplaypause"),
        ("Stop",             164,  "mmstop"),
        ("NextTrack",        153,  "mmnexttrack"),
        ("PreviousTrack",    144,  "mmprevtrack"),
        ("VolumeUp",         176,  "mmvolup"),
        ("VolumeDown",       174,  "mmvoldown"),
        ("Mute",             160,  "mute"),
        ("MediaSelect",      237,  "mmselect"),
        ("Power",            222,  "power"),
        ("Sleep",            223,  "sleep"),
        ("Wake",             227,  "wake"),
        ("WebBack",          234,  "webback"),
        ("WebForward",       233,  "webforward"),
        ("WebStop",          232,  "webstop"),
        ("WebRefresh",       231,  "webrefresh"),
        ("WebHome",          178,  "webhome"),
        ("WebSearch",        229,  "websearch"),
        ("WebBookmarks",     230,  "webfav"),
        ("Mail",             236,  "mail"),
        ("Computer",         235,  "mycomputer"),
        ("Calculator",       161,  "calculator"),
        ("Yen",              125,  "yen"),
        ("Kana",             112,  "kana"),
        ("Kanji",            148,  "kanji"),
        ("Convert",          121,  "convert"),
        ("NoConvert",        123,  "noconvert"),
        ("Circumflex",       144,  "circumflex"),     // shares scan code 144 with PreviousTrack
    ];

    // Constructed in declaration order, so All keeps the table's order.
    public static IReadOnlyList<WindowerKey> All { get; } =
        Table.Select(t => new WindowerKey(t.Name, t.ScanCode, t.Lua)).ToList();

    /// <summary>
    /// This is an exact, case-sensitive match on the display name. First throws if no row has that
    /// name, which would fail the whole class's static initialization, so renaming the "Insert" row
    /// means updating this string too. It must stay below All, because it reads All while the class
    /// is being initialized.
    /// </summary>
    public static WindowerKey Insert { get; } = All.First(k => k.Name == "Insert");

    /// <summary>
    /// A null name returns null without searching. Otherwise the first row whose display name
    /// matches, ignoring case with ordinal rules, is passed through Canonical, and no match returns
    /// null. For example, Find("insert") returns the Insert entry, while Find("previoustrack")
    /// finds the PreviousTrack row (scan code 144), which Canonical turns into the Circumflex
    /// entry.
    /// </summary>
    public static WindowerKey? Find(string name) =>
        name is null ? null : All.FirstOrDefault(k => k.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is {} k ? Canonical(k) : null;

    /// <summary>
    /// Like Insert, this is a case-sensitive First over All, so it throws during static
    /// initialization if the "Circumflex" row is renamed or removed. It has to stay textually after
    /// All, since static fields are initialized in declaration order and All would still be null
    /// above it. Find relies on this field through Canonical.
    /// </summary>
    private static readonly WindowerKey Circumflex = All.First(k => k.Name == "Circumflex");

    // Scancode 144 is shared by Circumflex and PreviousTrack; both resolve to Circumflex.
    public static WindowerKey Canonical(WindowerKey key) => key.ScanCode == 144 ? Circumflex : key;

    // Modifiers can't be the one captured key.
    public static bool Pickable(WindowerKey key) => key.Name is not ("LeftShift" or "RightShift" or "LeftControl"
        or "LeftWindows" or "RightControl" or "RightWindows" or "LeftAlt" or "AppMenu" or "RightAlt");
}
