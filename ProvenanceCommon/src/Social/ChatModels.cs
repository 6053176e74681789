using System.Text.Json;
using Provenance.Common.Hook;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Social;

using JsonFields = Provenance.Common.JsonFields;
using PolCharacters = Provenance.Common.PolFormat.PolCharacters;

/// <summary>The decoded chat lines a room last told the hook.</summary>
public sealed record ChatLine(long Seq, long Time, string Kind, int From,
                              bool Me, string Name, string Text)
{
  /// <summary>When it was said, in local time.</summary>
  public DateTimeOffset When => DateTimeOffset.FromUnixTimeSeconds(Time).ToLocalTime();

  /// <summary>The game's colour index, or -1 for the default colour.</summary>
  public int Colour { get; init; } = -1;

  /// <summary>The game's emote number.</summary>
  public int Emote { get; init; }
}

public sealed record ChatRoomLines(string Room, IReadOnlyList<ChatLine> Lines);

public static class ChatRoomFiles
{
  /// <summary>The number of scrollback lines kept for a room.</summary>
  public const int PageSize = 100;

  /// <summary>
  /// The most a chat room keeps of one player's name (a Japanese character
  /// counts as two).
  /// </summary>
  public const int MaxNameBytes = 15;

  /// <summary>The most a chat room keeps of its own name.</summary>
  public const int MaxRoomName = 30;

  /// <summary>The most a chat room keeps of one of its passwords.</summary>
  public const int MaxPasswordLength = 23;

  /// <summary>The longest new room password.</summary>
  public const int MaxNewPassword = 16;

  /// <summary>The most a chat message keeps.</summary>
  public const int MaxTextLength = 400;

  /// <summary>The room occupancy the create dialog honours.</summary>
  public const int MinOccupancy = 2,
                   MaxOccupancy = 20,
                   DefaultOccupancy = 10;

  /// <summary>
  /// This is the message to show when the confirm field differs from the new password.
  /// </summary>
  public const string ConfirmMismatch = "The password entered in Confirm password does not match.";

  /// <summary>
  /// The most bytes a message may take in the given room, after the room's
  /// name and the speaker's name are taken off.
  /// </summary>
  public static int MaxTextBytes(string room, string chatName)
    => 512 - (MaxOccupancy + ShiftJis.ByteCount(room)) - (9 + ShiftJis.ByteCount(chatName));

  /// <summary>The room's scrollback file, where the hook keeps it.</summary>
  public static string LinesPathForPid(int pid)
    => HookFiles.PathFor(pid, "chatroom.json");

  /// <summary>Fetch the chat zones.</summary>
  public static bool Zones(int pid, string token)
    => HookFiles.WriteRequest(pid, "chatzones", token);

  /// <summary>Fetch a chat zone's rooms from the given offset.</summary>
  public static bool Rooms(int pid, string token, int zone, int offset)
    => HookFiles.WriteRequest(pid, "chatrooms", token, zone, offset);

  /// <summary>Enter a room, saying whether a password goes with it.</summary>
  public static bool Join(int pid, string token, string irc, bool hasPassword, string chatName)
    => HookFiles.WriteRequest(pid, "chatjoin", token, irc, hasPassword ? "1" : "", PolCharacters.Sendable(chatName));

  /// <summary>Say something in the room we joined; the colour and the emote are the game's own.</summary>
  public static bool Send(int pid, string token, string text, int colour = -1, int emote = 0)
    => HookFiles.WriteRequest(pid, "chatsend", token, PolCharacters.Sendable(text), colour, emote);

  /// <summary>
  /// Only a "1" or empty flag says whether a password is set; the password itself is not part of
  /// this request.
  /// </summary>
  public static bool Create(int pid, string token, bool hasPassword, int zone, int occupancy,
                            int members, int purpose, int language, string chatName, string roomName)
    => HookFiles.WriteRequest(pid, "chatcreate", token, hasPassword ? "1" : "", zone, occupancy,
                               members, purpose, language, PolCharacters.Sendable(chatName),
                               PolCharacters.Sendable(roomName));

  /// <summary>
  /// Each operation is sent as an explicit word, so reordering these members does not change what
  /// the hook receives.
  /// </summary>
  public enum MasterOp { Kick, Master, Password }

  /// <summary>
  /// Change the room we joined: kick a member, hand the master role on, or set
  /// a new password.
  /// </summary>
  public static bool Master(int pid, string token, MasterOp op, int memberKey = 0,
                            bool hasPassword = false)
    => HookFiles.WriteRequest(pid, "chatmaster", token, hasPassword ? "1" : "",
                               op == MasterOp.Kick ? "kick"
                             : op == MasterOp.Master ? "master" : "password",
                               memberKey);

  /// <summary>
  /// With no join token, the request carries no extra field at all, rather than an empty one.
  /// </summary>
  public static bool Leave(int pid, string token, string joinToken = "")
    => joinToken.Length <= 0
      ? HookFiles.WriteRequest(pid, "chatleave", token)
      : HookFiles.WriteRequest(pid, "chatleave", token, joinToken);

  /// <summary>Null when a chat name will do, the message to say when it won't.</summary>
  public static string NameProblem(string name)
  {
    if (string.IsNullOrWhiteSpace(name)) return "Enter chat name.";
    // The character check runs before the length check, so a name that is both too long and
    // unusable gets the "can't be used" message.
    if (!PolCharacters.All(name)) return "That chat name can't be used.";
    // Bytes are counted on the full-width form in Shift-JIS, so eight two-byte characters come to
    // 16 bytes and are refused.
    return ShiftJis.ByteCount(PolCharacters.FullWidth(name)) <= MaxNameBytes
      ? null : "Chat names can be up to 15 characters (Japanese characters count as two).";
  }

  /// <summary>Null when a room name will do, the message to say when it won't.</summary>
  public static string RoomNameProblem(string name)
  {
    if (string.IsNullOrWhiteSpace(name)) return "Room name is not set. Cannot create room.";
    // Unlike chat names, room names are limited by UTF-16 length, not by bytes.
    if (name.Length > MaxRoomName) return "Room names can be up to 30 characters.";
    return PolCharacters.All(name)
      ? null : "The entered room name cannot be used. Please enter a different name.";
  }

  /// <summary>Null when a password will do, the message to say when it won't.</summary>
  public static string PasswordProblem(string password)
  {
    // The empty check comes first so an empty password gets its own prompt rather than a length or
    // character message.
    if (password.Length == 0) return "Enter password.";
    if (password.Length > MaxPasswordLength) return "That password is too long.";
    // A password can't hold a space, a control or non-ASCII character, or a comma.
    if (password.Any(c => c <= ' ' || c >= '\x7f' || c == ',')) return "Passwords can only have letters, numbers and symbols, no spaces or commas.";
    return null;
  }

  /// <summary>New room passwords are ASCII letters and digits, up to 16 of them.</summary>
  public static string NewPasswordProblem(string password)
  {
    if (password.Length == 0) return "Room password is not set. Cannot create room.";
    // A password that is too long and one with a symbol get the same message.
    return password.Length <= MaxNewPassword && password.All(char.IsAsciiLetterOrDigit)
      ? null : "Room passwords are up to 16 letters and numbers.";
  }

  /// <summary>The room's lines file as the hook wrote it, or null before the first.</summary>
  public static ChatRoomLines TryReadLines(int pid)
    => HookFiles.ReadJson(pid, "chatroom.json", 4194304, ParseLines);

  /// <summary>
  /// Any exception while parsing gives null rather than a throw, so a half-written or malformed
  /// file reads the same as having no lines.
  /// </summary>
  public static ChatRoomLines ParseLines(string json)
  {
    // JsonDocument, not JsonSerializer: the records are positional.
    try
    {
      // The document is disposed on return, so every value must be copied into the records here;
      // no JsonElement may outlive this block.
      using var doc = JsonDocument.Parse(json);
      var root = doc.RootElement;
      // A missing colour becomes -1, which matches ChatLine's own default colour.
      return new ChatRoomLines(JsonFields.Str(root, "room"),
        JsonFields.Arr(root, "lines", l => new ChatLine(
          JsonFields.Long(l, "seq"), JsonFields.Long(l, "time"), JsonFields.Str(l, "kind"),
          JsonFields.Int(l, "from", 0), JsonFields.Bool(l, "me"),
          JsonFields.Str(l, "name"), JsonFields.Str(l, "text"))
        { Colour = JsonFields.Int(l, "colour", -1), Emote = JsonFields.Int(l, "emote", 0) }));
    }
    catch { return null; }
  }
}

/// <summary>A chat zone: its code, group and name, with its room and people counts.</summary>
public sealed record ChatZone(int Code, string Group, string Name, int Rooms, int People);

/// <summary>A chat category: its code, group and name.</summary>
public sealed record ChatCategory(int Code, string Group, string Name);
