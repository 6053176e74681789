namespace Provenance.Common.Social;

public sealed record PolMessage(
    // "Name" or "Name#Tag" — the server appends a tag when two accounts share a name
    string From, int FromSlot, int Kind, long Time, long Seq,
    string State, string Subject, string Text,
    int Mid = 0, string FromKey = "")
{
    public const int KindFriendRequest = 1, KindFriendAccepted = 9, KindFriendDeclined = 10;
    public const int KindGroupInvite   = 14, KindGroupAccepted = 15, KindGroupDeclined = 16,
                     KindGroupRemoved  = 18, KindGroupDisbanded = 19;
    /// <summary>
    /// The limit counts bytes, not characters.
    /// </summary>
    public const int MaxTextBytes = 300;

    /// <summary>
    /// A Time of zero or below gives null rather than the 1970 epoch.
    /// </summary>
    public DateTimeOffset? When => Time > 0 ? DateTimeOffset.FromUnixTimeSeconds(Time).ToLocalTime() : null;
    /// <summary>
    /// Seq and Time both go into the key, so a resend with a new Time counts as a new message. For
    /// example, Name#Tag, slot 0, Seq 42, Time 1000 gives "Name#Tag|0|42|1000".
    /// </summary>
    public string Key => $"{From}|{FromSlot}|{Seq}|{Time}";

    /// <summary>
    /// Only these four states count as carrying a body. Any other State does not.
    /// </summary>
    public bool HasBody  => State is "read" or "realtime" or "local" or "stored";
    public bool IsChat   => Kind == 0;
    public bool IsLocal  => State == "local";      // sent in-client, not stored at Pol
    public bool IsStored => State == "stored";     // held by Pol after a game-side send
    /// <summary>Client-side only: marks the line as sent by the account the client
    /// knows it is playing.</summary>
    public bool IsMe { get; init; }

    // Client-side only: the tells conversation this line belongs to and how it reached us.
    /// <summary>The addressee account as "Name#Tag". Empty when unknown.</summary>
    public string ToKey { get; init; } = "";
    /// <summary>This line was addressed to my account.</summary>
    public bool ToMe { get; init; }
    /// <summary>The line has been read.</summary>
    public bool Read { get; init; }
    /// <summary>The sender of this line is ignored.</summary>
    public bool Ignored { get; init; }
    /// <summary>Sent-side only: which group this line is for (Public, Kingdom, Party0-3, ...).
    /// Empty on a received line (those are routed by From).</summary>
    public string Group { get; init; } = "";

    /// <summary>True when the game is showing this line.</summary>
    public bool ShownInGame { get; init; }
}
