using Provenance.Common.Hook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Social;

/// Builds the messenger's request files for the hook. Text is sent
/// converted through PolCharacters.Sendable.
public static class SocialRequests
{
    /// Ask the messenger to open its full server grid.
    public static bool GoFull(int pid) =>
        HookFiles.WriteRequest(pid, "full", [1]);

    /// Send a status change.
    public static bool SetStatus(int pid, PolStatus status) =>
        HookFiles.WriteRequest(pid, "status", [PolStatusText.Code(status).ToString()]);

    /// Send a message to a friend row; `token` is the entry's Token,
    /// the name confirms the row still holds who it did when listed.
    public static bool Send(int pid, int friendRow, string friendName, string token,
                            string subject, string text)
    {
        return HookFiles.WriteRequest(pid, "send",
            friendRow, token, friendName, Pol(subject), HookFiles.Body(Pol(text)));
    }

    /// Acknowledge these message ids.
    public static bool Ack(int pid, IEnumerable<int> mids)
    {
        // Merge into the pending file rather than rewrite it whole:
        // a request queued a moment earlier has not run yet, and
        // WriteRequest keeps the same name, so rewriting would
        // silently drop it.
        try
        {
            return HookFiles.WriteRequest(pid, "ack",
                Unread(pid, "ack", mids.Select(m => m.ToString())));
        }
        catch
        {
            // Any failure, including a pending file that exists but cannot be read, reports false
            // and leaves the pending file as it was.
            return false;
        }
    }

    /// Mark these messages read, merged into any pending request.
    public static bool Read(int pid, IEnumerable<int> mids)
    {
        // Same merge as Ack, for the "read" request file.
        try
        {
            return HookFiles.WriteRequest(pid, "read",
                Unread(pid, "read", mids.Select(m => m.ToString())));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entries with blank UserData are skipped. Each remaining entry becomes one line of direction,
    /// time, sequence and peer key. For example, an outgoing entry with Time 100, Seq 2 and PeerKey
    /// "abc" gives "s|100|2|abc".
    /// </summary>
    public static bool DeleteFiles(int pid, IEnumerable<ChatEntry> entries)
    {
        const string sep = "|";

        var lines = entries
            .Where(e => !string.IsNullOrWhiteSpace(e.UserData))
            .Select(e => $"{(e.Outgoing ? 's' : 'r')}{sep}{e.Time}{sep}{e.Seq}{sep}{e.PeerKey}")
            .ToList();

        // With nothing left to delete, this reports success without touching any pending file.
        if (lines.Count == 0)
            return true;

        try
        {
            return HookFiles.WriteRequest(pid, "deletefiles", Unread(pid, "deletefiles", lines));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends new lines after the text of a request file that is still pending, so the earlier
    /// request's lines keep their place. Duplicates are not removed: an id already pending appears
    /// twice.
    /// </summary>
    private static HookFiles.RequestBody Unread(int pid, string request, IEnumerable<string> lines)
    {
        var text = string.Join("\n", lines);
        try
        {
            // Only a missing file counts as "nothing pending". Any other read error propagates,
            // and the callers' catch turns it into false before anything is written.
            text = File.ReadAllText(HookFiles.PathFor(pid, request)) + "\n" + text;
        }
        catch (FileNotFoundException)
        {
        }
        return HookFiles.Body(text);
    }

    public static bool SetProfilePicture(int pid, int picId, string token) =>
        HookFiles.WriteRequest(pid, "pic", [picId, token]);

    /// Request a rename, ignore, unignore or delete of a friend row.
    public static bool EditFriend(int pid, FriendEdit op, string token,
                                  int row, string key, string arg = "") =>
        HookFiles.WriteRequest(pid, "friend",
            op switch
            {
                FriendEdit.Rename => "rename",
                FriendEdit.Delete => "delete",
                FriendEdit.Ignore => "ignore",
                _ => "unignore",
            }, token, row, key, Pol(arg));

    // Answer a friend request: accept, decline or ignore it.
    public static bool AnswerRequest(int pid, RequestAnswer answer,
                                     string token, int mid, string subject) =>
        HookFiles.WriteRequest(pid, "answer",
            answer switch
            {
                RequestAnswer.Accept => "accept",
                RequestAnswer.Decline => "decline",
                _ => "ignore",
            }, token, mid, Pol(subject), "");

    /// <summary>
    /// A null value throws before any request is written.
    /// </summary>
    public static bool Search(int pid, string token, FriendSearchKind kind, string value) =>
        // Literal CR/LF are stripped from the search value.
        HookFiles.WriteRequest(pid, "search", token, FriendSearch.Wire(kind),
            Pol(value.Replace("\r", "").Replace("\n", "")));

    /// Send a friend request to a player found by a search.
    public static bool SendFriendRequest(int pid, string token,
                                         int index, string hitKey,
                                         string subject, string text) =>
        // index is the profile's position among this search's hits;
        // the key confirms it resolves the same profile.
        HookFiles.WriteRequest(pid, "answer", "request",
            token, index, Pol(subject), Pol(text), hitKey);

    /// <summary>
    /// The key confirms the row still holds the same friend.
    /// </summary>
    public static bool RequestProfile(int pid, string token, int friendRow, string friendKey) =>
        HookFiles.WriteRequest(pid, "profile", token, friendRow, friendKey);

    /// <summary>
    /// Every "group" request carries seven values after its name: action, token, group id and four
    /// more. Empty strings fill the unused slots so each value keeps its position.
    /// </summary>
    public static bool CreateGroup(int pid, string token, string name) =>
        HookFiles.WriteRequest(pid, "group", "create", token, "", Pol(name), "", "", "");

    public static bool DisbandGroup(int pid, string token, string groupId) =>
        HookFiles.WriteRequest(pid, "group", "disband", token, groupId, "", "", "", "");

    public static bool LeaveGroup(int pid, string token, string groupId) =>
        HookFiles.WriteRequest(pid, "group", "leave", token, groupId, "", "", "", "");

    public static bool SetMemberRole(int pid, string token, string groupId,
                                     int memberIndex, GroupRole role, string memberKey) =>
        // The key confirms the position still holds the same member.
        HookFiles.WriteRequest(pid, "group", "class", token, groupId, memberIndex, (int)role, "", memberKey);

    public static bool SetGroupComment(int pid, string token, string groupId, string text) =>
        HookFiles.WriteRequest(pid, "group", "comment", token, groupId, Pol(text), "", "", "");

    public static bool InviteToGroup(int pid, string token, string groupId,
                                     int friendRow, string subject, string text, string friendKey) =>
        // The key confirms the row still holds the same friend.
        HookFiles.WriteRequest(pid, "group", "invite", token, groupId,
            friendRow, Pol(subject), Pol(text), friendKey);

    /// Accept or decline a group invitation. The id confirms the row
    /// still holds the invitation it did when listed.
    public static bool AnswerGroupInvite(int pid, string token, bool accept, int messageId, string subject) =>
        HookFiles.WriteRequest(pid, "group",
            accept ? "accept" : "decline", token, "", messageId, Pol(subject), "", "");

    public static bool SetComment(int pid, string token, string text) =>
        HookFiles.WriteRequest(pid, "comment", token, Pol(text));

    /// <summary>
    /// The low half goes first. A Ctid of 0x0000000100000002 travels as 2, then 1.
    /// </summary>
    public static bool RequestCharacter(int pid, string token, CharacterId id) =>
        // The 64-bit id travels as two 32-bit halves.
        HookFiles.WriteRequest(pid, "character", token, id.Ctsid,
            (uint)id.Ctid, (uint)(id.Ctid >> 32));

    /// Read a friend's character profile from the listed row.
    public static bool RequestFfxiProfile(int pid, string token,
                                          int friendRow, string friendKey, int slot) =>
        HookFiles.WriteRequest(pid, "ffxiprofile", token,
            friendRow, friendKey, slot);

    public static bool RequestMyFfxiProfile(int pid, string token,
                                            string characterKey, int slot) =>
        HookFiles.WriteRequest(pid, "myffxiprofile", token, characterKey, slot);

    public static bool RequestMyProfile(int pid, string token) =>
        HookFiles.WriteRequest(pid, "myprofile", token);

    public static bool SaveMyProfile(int pid, string token, PrivacyLevel level,
                                     IEnumerable<KeyValuePair<string, string>> fields,
                                     string noMailText = "")
    {
        // The privacy level travels as its integer value.
        var values = new List<object> { token, (int)level };
        // nomail is added only when text is given. Profile fields follow as key=value pairs, and
        // only the values are converted.
        if (noMailText.Length > 0) values.Add("nomail=" + Pol(noMailText));
        values.AddRange(fields.Select(f => f.Key + "=" + Pol(f.Value)));
        return HookFiles.WriteRequest(pid, "saveprofile", [.. values]);
    }

    /// Rename by name; the key confirms the target.
    public static bool RenameHandle(int pid, string token, string name, string key) =>
        HookFiles.WriteRequest(pid, "rename", token, Pol(name), key);

    /// The reason a request failed: the state without its "failed:"
    /// prefix, or the state as it is when it has none.
    public static string FailReason(string state) =>
        state.StartsWith("failed:", StringComparison.Ordinal)
            ? state[7..]
            : state;

    // --- account tools ---------------------------------------------

    /// Link up to eight characters to the account in one request and
    /// set the active handle.
    public static bool LinkAll(int pid, string token, PolHandle active,
                               IReadOnlyList<PolContentId> contents)
    {
        int total = contents.Count;
        // An empty list or more than eight characters writes nothing and reports false.
        if (total == 0 || total > 8) return false;
        // Layout is "linkall", token, active slot, active key, then one index/key pair per
        // character. Three characters give 4 + 6 = 10 values.
        var values = new List<object> { "linkall", token, active.Slot, active.Key };
        foreach (var c in contents)
            values.AddRange([c.Index, c.Key]);
        return HookFiles.WriteRequest(pid, "handle", [.. values]);
    }

    /// Switch the active handle.
    public static bool SwitchHandle(int pid, string token, PolHandle handle) =>
        HookFiles.WriteRequest(pid, "handle", "switch", token,
            handle.Slot, handle.Key);

    /// Link one more character to a handle.
    public static bool LinkCharacter(int pid, string token, PolHandle handle,
                                     PolContentId content) =>
        HookFiles.WriteRequest(pid, "handle", "link", token,
            handle.Slot, handle.Key, content.Index, content.Key);

    /// Create a new handle by name.
    public static bool CreateHandle(int pid, string token, string name) =>
        HookFiles.WriteRequest(pid, "handle", "create", token, Pol(name));

    /// Delete a handle from the account.
    public static bool DeleteHandle(int pid, string token, PolHandle handle) =>
        HookFiles.WriteRequest(pid, "handle", "delete", token,
            handle.Slot, handle.Key);

    /// Set the order of up to 64 characters in one request.
    public static bool ReorderContentIds(int pid, string token,
                                         IReadOnlyList<ContentIdOrder> changes)
    {
        int total = changes.Count;
        // An empty list or more than 64 changes writes nothing and reports false.
        if (total == 0 || total > 64) return false;
        // Each change adds an index, key and order triple. 64 changes give 2 + 192 = 194 values.
        var values = new List<object> { "order", token };
        foreach (var change in changes)
            values.AddRange([change.Record.Index, change.Record.Key, change.Order]);
        return HookFiles.WriteRequest(pid, "handle", [.. values]);
    }

    /// True when a SEND request is queued for the process but not yet
    /// consumed.
    public static bool SendPending(int pid) =>
        HookFiles.RequestPaths(pid, "send").Any(File.Exists);

    /// A text converted to the form the client can send.
    private static string Pol(string text) => PolCharacters.Sendable(text);
}
