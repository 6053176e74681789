using System;
using System.Text.Json;
using Provenance.Common.Hook;

namespace Provenance.Common.Social;

/// <summary>One room as it appears in a room listing.</summary>
public sealed record ChatRoomEntry(string Irc, string Name, bool Locked,
                                   int People, int Capacity,
                                   System.Collections.Generic.IReadOnlyList<int> Categories,
                                   long Created);

/// <summary>One occupant of the open room.</summary>
public sealed record ChatMember(int Key, string Name, bool Me, bool Master, bool Away);

/// <summary>
/// One push of the chat page's whole state.  The widget lists and the room view are disjoint
/// on screen but they are ONE token watch: a single "where am I" has to win.
/// </summary>
public sealed record ChatRoomsSnapshot(long LineSeq,
    HookJob ZonesJob, System.Collections.Generic.IReadOnlyList<ChatZone> Zones,
    System.Collections.Generic.IReadOnlyList<ChatCategory> Categories,
    HookJob RoomsJob, int Zone, int Offset, int Total,
    System.Collections.Generic.IReadOnlyList<ChatRoomEntry> Rooms,
    HookJob RoomJob, string RoomIrc, int Limit, bool Locked,
    System.Collections.Generic.IReadOnlyList<ChatMember> Members,
    HookJob SendJob) {

    /// <summary>
    /// Set by <see cref="Read"/> from the "master" job.  A Job nobody wrote is still
    /// <c>HookJob.None</c> (§37.2.9), which can never arrive.
    /// </summary>
    public HookJob MasterJob { get; init; } = HookJob.None;

    public static ChatRoomsSnapshot? Read(JsonElement c) {
        // A push that is not a JSON object yields no snapshot at all, rather than an empty one.
        if (c.ValueKind != JsonValueKind.Object) return null;
        var rooms = JsonFields.Obj(c, "rooms");
        var room = JsonFields.Obj(c, "room");
        return new ChatRoomsSnapshot(JsonFields.Long(c, "lineSeq"),
            JsonFields.Job(c, "zones"),
            JsonFields.Arr(JsonFields.Obj(c, "zones"), "list", x => new ChatZone(
                JsonFields.Int(x, "code", 0), JsonFields.Str(x, "group"),
                JsonFields.Str(x, "name"), JsonFields.Int(x, "rooms", 0),
                JsonFields.Int(x, "people", 0))),
            JsonFields.Arr(c, "categories", x => new ChatCategory(
                JsonFields.Int(x, "code", 0), JsonFields.Str(x, "group"),
                JsonFields.Str(x, "name"))),
            JsonFields.Job(c, "rooms"),
            JsonFields.Int(rooms, "zone", 0), JsonFields.Int(rooms, "offset", 0),
            JsonFields.Int(rooms, "total", 0),
            JsonFields.Arr(rooms, "list", x => new ChatRoomEntry(
                JsonFields.Str(x, "irc"), JsonFields.Str(x, "name"), JsonFields.Bool(x, "locked"),
                JsonFields.Int(x, "people", 0), JsonFields.Int(x, "capacity", 0),
                JsonFields.Arr(x, "categories", n => n.TryGetInt32(out var v) ? v : 0),
                JsonFields.Long(x, "created"))),
            JsonFields.Job(c, "room"), JsonFields.Str(room, "irc"),
            JsonFields.Int(room, "limit", 0), JsonFields.Bool(room, "locked"),
            JsonFields.Arr(room, "members", m => new ChatMember(
                JsonFields.Int(m, "key", 0), JsonFields.Str(m, "name"), JsonFields.Bool(m, "me"),
                JsonFields.Bool(m, "master"), JsonFields.Bool(m, "away"))),
            JsonFields.Job(c, "send")) {
            // MasterJob sits outside the positional list, so it is filled here. Leaving it out
            // keeps HookJob.None.
            MasterJob = JsonFields.Job(c, "master"),
        };
    }
}

/// <summary>
/// The chat page's outbox - <see cref="HookSettleGate"/>'s twin for its sends (§24.9.4), with
/// one extra rule (§35.37.2): read the SETTLE from the PUSH, never the reply.
///
/// Chat sends into the server, not into the game (§35.2.1.4), so nobody attaches: the line only
/// shows up when the server writes it back, which is AFTER the hook returns.  Deciding nothing
/// from the reply is what stops that delivery arriving while we are still writing the same
/// immutable snapshot, and that race is what made sends never read as sent.
/// </summary>
public sealed class ChatSendGate {
    private System.TimeSpan _giveUp;
    private readonly HookJobWatch _watch = new();
    private string _text = "";

    /// <summary>
    /// The same give-up span is applied to every line when Sent begins its watch.
    /// </summary>
    public ChatSendGate(System.TimeSpan giveUp) {
        _giveUp = giveUp;
    }

    /// <summary>The token to invoke the hook with; empty while nothing is in flight.</summary>
    public string Token => _watch.Token;

    /// <summary>True when there is nothing in flight, i.e. the page may send another line.</summary>
    public bool CanSend => !_watch.Running;

    /// <summary>
    /// Call this after invoking the hook with the token. The give-up window starts at now. No
    /// CanSend check is made here, so a second call replaces the tracked text.
    /// </summary>
    public void Sent(string token, string text, System.DateTime now) {
        _watch.Begin(token, _giveUp, now);
        _text = text;
    }

    /// <summary>
    /// PUSH-driven: <c>hookState</c> is what the push carried for OUR token - empty while ours
    /// is not the request in flight (§37.2.6).  "sent" or a "failed..." is the settle.
    /// </summary>
    public (string State, string Text)? Settle(string? hookToken, string? hookState,
                                               System.DateTime now) {
        // Only our own token settles. The state must be exactly "sent", start with "sent:", or
        // start with "failed", compared ordinally. Any other state, such as a pending one, falls
        // through.
        if (Token != null && hookToken == Token
            && hookState != null
            && (hookState == "sent" || hookState.StartsWith("sent:", StringComparison.Ordinal)
                || hookState.StartsWith("failed", StringComparison.Ordinal))) {
            return Done(hookState);
        }
        // A push that does not settle our line still checks the deadline, so a timeout can come
        // from either path.
        return Expire(now);
    }

    /// <summary>TIME-driven: settle as a failure once the give-up window has passed.</summary>
    public (string State, string Text)? Expire(System.DateTime now) {
        // Returns null when nothing is in flight or the window is still open. A timeout settles
        // with "failed:timeout", which callers read like any other failure.
        if (_watch.Running && _watch.Overdue(now)) return Done("failed:timeout");
        return null;
    }

    /// <summary>
    /// The text is read before Reset clears it. Reset runs before returning, so a line is settled
    /// at most once by this gate.
    /// </summary>
    private (string State, string Text) Done(string state) {
        var text = _text;
        Reset();
        return (state, text);
    }

    public void Reset() {
        _watch.Forget();
        _text = "";
    }
}
