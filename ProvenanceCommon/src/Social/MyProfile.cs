using System.Text.Json;
using Provenance.Common.Hook;

namespace Provenance.Common.Social;

/// <summary>One of my own profile fields with its privacy level.</summary>
public sealed record MyProfileField(string Label, PrivacyLevel Level, long Value, string Text);

/// <summary>One of my own profile choice lists: a code mapped to candidate parts.</summary>
public sealed record MyProfileChoice(long Code, IReadOnlyList<string> Parts);

/// <summary>
/// One of my own saved characters. WorldName and Id project from World and Key, so there is one place
/// to read them.
/// </summary>
public sealed record MyProfileCharacter(int Slot, string Key, int World, string Name)
{
    public string WorldName => FfxiWorlds.Name(World);

    /// <summary>
    /// Key must be exactly 24 hex digits in three 8-digit groups: hi, lo, serverId. Anything else
    /// yields null.
    /// </summary>
    public CharacterId? Id =>
        Key.Length is 24
        && uint.TryParse(Key.AsSpan(0, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var hi)
        && uint.TryParse(Key.AsSpan(8, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var lo)
        && uint.TryParse(Key.AsSpan(16, 8), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var serverId)
            ? new CharacterId(hi, ((ulong)serverId << 32) | lo)
            : null;
}

/// <summary>
/// My own profile as the hook wrote it for a "myprofile" request (<c>myprofile.json</c>): Token is the
/// request's, Key and Handle the handle's, Fields my fields by their name, Tables the choice lists by
/// theirs, and Characters the characters on the handle.
/// </summary>
public sealed record MyProfile(string Token, string Key, string Handle, string Hid, PrivacyLevel Level,
    IReadOnlyDictionary<string, MyProfileField> Fields,
    IReadOnlyDictionary<string, IReadOnlyList<MyProfileChoice>> Tables,
    IReadOnlyList<MyProfileCharacter> Characters)
{
    /// <summary>
    /// Null instead of a throw, for a file that isn't JSON or whose root isn't an object. A field or
    /// a table listed twice keeps the last.
    /// </summary>
    public static MyProfile? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                return null;

            var fields = new Dictionary<string, MyProfileField>(StringComparer.Ordinal);
            foreach (var f in JsonFields.Arr(root, "fields", f => f))
                fields[JsonFields.Str(f, "name")] = new MyProfileField(JsonFields.Str(f, "label"),
                    (PrivacyLevel)JsonFields.Int(f, "level", 0), JsonFields.Long(f, "value"), JsonFields.Str(f, "text"));
            var tables = new Dictionary<string, IReadOnlyList<MyProfileChoice>>(StringComparer.Ordinal);
            foreach (var t in JsonFields.Arr(root, "tables", t => t))
                tables[JsonFields.Str(t, "name")] = JsonFields.Arr(t, "choices", c => new MyProfileChoice(
                    JsonFields.Long(c, "code"), JsonFields.Arr(c, "parts", p => p.GetString() ?? "")));
            return new MyProfile(JsonFields.Str(root, "token"), JsonFields.Str(root, "key"),
                JsonFields.Str(root, "handle"), JsonFields.Str(root, "hid"),
                (PrivacyLevel)JsonFields.Int(root, "level", 0), fields, tables,
                JsonFields.Arr(root, "characters", c => new MyProfileCharacter(
                    JsonFields.Int(c, "slot", -1), JsonFields.Str(c, "key"),
                    JsonFields.Int(c, "world", 0), JsonFields.Str(c, "name"))));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>My profile as the hook last wrote it for the given pid, or null.</summary>
    public static MyProfile? TryRead(int pid) =>
        HookFiles.ReadJson(pid, HookContract.Files.MyProfile, HookFiles.MaxBytes.MyProfile, Parse);
}
