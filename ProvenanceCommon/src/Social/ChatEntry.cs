using System.Globalization;
using System.Text.Json.Serialization;

namespace Provenance.Common.Social;

/// <summary>
/// One line of a private message conversation.
/// </summary>
public sealed record ChatEntry(string Key, string Peer, bool Outgoing, string Subject, string Text, long Time, bool Read, string State)
{
    public string Key { get; init; } = Key;
    public string Peer { get; init; } = Peer;
    public bool Outgoing { get; init; } = Outgoing;
    public string Subject { get; init; } = Subject;
    /// <summary>
    /// The message itself.
    /// </summary>
    public string Text { get; init; } = Text;
    /// <summary>
    /// Unix seconds. When converts it to local time, so TimeText follows the machine's time zone
    /// and culture.
    /// </summary>
    public long Time { get; init; } = Time;
    public bool Read { get; init; } = Read;
    /// <summary>
    /// Whether it got there: queued, sending, sent, unconfirmed, unsent or failed with a reason.
    /// </summary>
    public string State { get; init; } = State;
    /// <summary>
    /// A key for the other person, compared exactly when both sides have one (IsWith); otherwise
    /// the peer's name is compared without case.
    /// </summary>
    public string PeerKey { get; init; } = "";
    /// <summary>
    /// PlayOnline's own identifier for the message.
    /// </summary>
    public long Seq { get; init; }
    /// <summary>
    /// Which slot it arrived in, -1 when that isn't known.
    /// </summary>
    public int FromSlot { get; init; } = -1;
    /// <summary>
    /// Whose inbox this message is in; null when there's nothing to say it by.
    /// </summary>
    public bool? ToOther { get; init; }
    /// <summary>
    /// The key of PlayOnline's own record of the message, which FINAL FANTASY XI and PlayOnline
    /// Viewer keep in their files; empty for a line only Provenance holds.
    /// </summary>
    public string UserData { get; init; } = "";

    [JsonIgnore]
    public DateTimeOffset When => DateTimeOffset.FromUnixTimeSeconds(Time).ToLocalTime();
    [JsonIgnore]
    public string TimeText => When.ToString("t", CultureInfo.CurrentCulture);
    /// <summary>
    /// The day heading shown when this is the first message of its day; null on every other one.
    /// </summary>
    [JsonIgnore]
    public string? DayBreak { get; init; }
    /// <summary>
    /// What the conversation window shows for the message: the text when there is one, the subject
    /// on its own when there isn't.
    /// </summary>
    [JsonIgnore]
    public string Display => Text.Length > 0 ? Text : Subject;

    /// <summary>
    /// Only outgoing messages can count as failed. An incoming one whose State starts with "failed"
    /// is still false here.
    /// </summary>
    [JsonIgnore]
    public bool Failed => Outgoing && State.StartsWith("failed", StringComparison.Ordinal);

    /// <summary>
    /// Arms are tried in order and compared ordinally, so the exact "failed:" reasons must stay
    /// above the catch-all prefix arm. A state that matches nothing, including an empty one, shows
    /// no text.
    /// </summary>
    [JsonIgnore]
    public string StateText => State switch
    {
        "sending" or "queued" => "Sending...",
        "sent" => "Delivered to PlayOnline",
        "failed:timeout" => "Not sent: PlayOnline didn't answer.",
        "unconfirmed" => "Not confirmed: Provenance didn't hear back from PlayOnline. It might still have been sent.",
        "unsent" => "Not sent: FINAL FANTASY XI didn't finish sending it.",
        "failed:no such friend" or "failed:friend list changed" => "Not sent: the friend list changed.",
        "failed:pending" => "Not sent: this person hasn't accepted your friend request yet.",
        "failed:self" => "Not sent: you can't send a message to your own handle.",
        "failed:too long" => "Not sent: messages can't be longer than 300 characters, and some characters count as two.",
        "failed:write" => "Not sent: Provenance couldn't send it to PlayOnline.",
        "failed:stopped" => "Not sent: PlayOnline didn't take your recent messages, so sending is off until you log in again.",
        "failed:hourly limit" => "Not sent: you've sent 600 messages in the last hour. Try again later.",
        "failed:session" => "Not sent: the PlayOnline session ended before it went.",
        "failed:game" => "Not sent: FINAL FANTASY XI started before it went.",
        "failed:ingame" => "You cannot send messages from Provenance whilst FINAL FANTASY XI is running.",
        "failed:handle changing" => "Your handle was changing, so the message wasn't sent. Try again.",
        "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
        "failed:returned" => "Not delivered: PlayOnline sent it back.",
        _ when State.StartsWith("failed", StringComparison.Ordinal) => "Not sent: PlayOnline didn't accept it.",
        _ => "",
    };

    /// <summary>
    /// A key match wins only when both keys are non-empty. Then two entries with the same name but
    /// different keys are not the same peer. If either key is empty, the names are compared without
    /// case.
    /// </summary>
    public bool IsWith(string name, string key) =>
        key.Length > 0 && PeerKey.Length > 0
            ? PeerKey == key
            : string.Equals(Peer, name, StringComparison.OrdinalIgnoreCase);
}
