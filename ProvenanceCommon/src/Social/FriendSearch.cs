using System.Linq;

namespace Provenance.Common.Social;

public static class FriendSearch
{
    /// <summary>
    /// Any kind other than Hid or Character goes out as "handle". FromWire reads unknown strings
    /// back as Handle.
    /// </summary>
    public static string Wire(FriendSearchKind kind) => kind switch
    {
        FriendSearchKind.Hid => "hid",
        FriendSearchKind.Character => "character",
        _ => "handle",
    };

    public static FriendSearchKind FromWire(string s) => s switch
    {
        "hid" => FriendSearchKind.Hid,
        "character" => FriendSearchKind.Character,
        _ => FriendSearchKind.Handle,
    };

    // A handle is 1-15 printable ASCII characters, not all spaces.
    public static bool HandleOk(string s)
        => s.Length is >= 1 and <= 15 && s.All(c => c >= 0x20 && c <= 0x7E) && s.Any(c => c != ' ');

    // A Player ID is up to 14 digits, dashes and spaces allowed, at most 17592186044415.
    public static bool HidOk(string s)
    {
        // Rejects long input before parsing; 14 digits plus separators fit in 20.
        if (s.Length > 20)
            return false;
        ulong value = 0;
        int digits = 0;
        foreach (char c in s)
        {
            if (c == ' ' || c == '-')
                continue;
            // The digit cap is checked before accumulating, so value stays below 10^14 and cannot
            // overflow ulong.
            if (c is < '0' or > '9' || ++digits > 14)
                return false;
            value = value * 10 + (uint)(c - '0');
        }
        // Input made only of spaces or dashes has no digits and fails; zero fails too.
        return digits > 0 && value is >= 1 and <= 17592186044415UL;
    }

    public static bool CharacterOk(string s) => s.Length is >= 1 and <= 15 && s.All(char.IsAsciiLetter);

    public static bool Ok(FriendSearchKind kind, string s) => kind switch
    {
        FriendSearchKind.Hid => HidOk(s),
        FriendSearchKind.Character => CharacterOk(s),
        _ => HandleOk(s),
    };

    // First letter capitalized, the rest lowercased.
    public static string InitCap(string s) => s.Length == 0
        ? s
        : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
}
