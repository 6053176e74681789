/*
 * Turns the JSON files that the hook writes into a per-pid workspace into snapshot objects.
 * TryRead and TryReadStore pass a pid, a file name, the byte cap and a parser to
 * HookFiles.ReadJson. Parse and ParseStore then build the objects through JsonFields accessors and
 * small private readers, one for each nested shape. Both parsers catch every exception and return
 * null, so unreadable JSON yields no snapshot rather than an error. The social snapshot and the
 * stored lines are separate files under the same pid, and DeleteStore removes only the store file.
 */
using System.Text.Json;
using Provenance.Common.Hook;

namespace Provenance.Common.Social;

/// <summary>Reads the social snapshot the hook wrote: <c>social.json</c> under the given pid's workspace.</summary>
public static class SocialSnapshotFiles
{
    /// <summary>
    /// Cap passed to HookFiles.ReadJson for both files: 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// TryRead passes the literal "social.json" to HookFiles.ReadJson instead of using this path,
    /// so the two names must be changed together; the same holds for "store.json" in
    /// StorePathForPid and TryReadStore.
    /// </summary>
    public static string PathForPid(int pid) => HookFiles.PathFor(pid, "social.json");

    /// <summary>Same shape as <see cref="PathForPid"/>, different file: the stored lines, kept in a file
    /// of their own.</summary>
    public static string StorePathForPid(int pid) => HookFiles.PathFor(pid, "store.json");

    /// <summary>
    /// Returns null when the root is not an object or when any read below throws, because the catch
    /// covers the whole body; otherwise every field is read, with -1 passed as the default for most
    /// row, pic, slot and index reads.
    /// </summary>
    public static PolSocialSnapshot? Parse(string json)
    {
        try
        {
            // The using disposes the document when the try ends, which is why every value is
            // copied into new objects before returning.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array or scalar root gives null here; ParseStore has no such check.
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            // Each friend goes through PolStatusText.Parse for its status, and ReadGame turns a
            // missing or non-object "game" into null.
            var friends = JsonFields.Arr(root, "friends", f => new PolFriend(
                    JsonFields.Str(f, "name"), JsonFields.Str(f, "comment"),
                    PolStatusText.Parse(JsonFields.Str(f, "status")),
                    JsonFields.Bool(f, "online"), JsonFields.Bool(f, "pending"),
                    JsonFields.Int(f, "row", -1), JsonFields.Int(f, "pic", -1), JsonFields.Str(f, "key"))
                {
                    IsMe = JsonFields.Bool(f, "me"),
                    Game = ReadGame(JsonFields.Obj(f, "game")),
                });
            var messages = JsonFields.Arr(root, "messages", ReadMessage);
            // The kind, total and tooMany reads are guarded by hasSearch, so a missing "search"
            // object yields Handle, 0 and false.
            var srch = JsonFields.Obj(root, "search");
            var hasSearch = srch.ValueKind is JsonValueKind.Object;
            // The profile and ffxiprofile job states are read first because they decide further
            // down whether the matching detail objects are parsed at all.
            var prof = JsonFields.Job(root, "profile");
            var ff = JsonFields.Job(root, "ffxiprofile");
            // "notice" is read as a long and narrowed with an unchecked int cast, so a value
            // outside the int range wraps instead of throwing.
            var snap = new PolSocialSnapshot(
                PolStatusText.Parse(JsonFields.Str(root, "myStatus")),
                JsonFields.Str(root, "myHandle"),
                JsonFields.Int(root, "myPic", -1),
                friends,
                messages,
                JsonFields.Str(root, "ffxiService"),
                (int)JsonFields.Long(root, "notice"),
                JsonFields.Str(root, "presence"))
            {
                SendJob = JsonFields.Job(root, "send"),
                FriendsLoaded = JsonFields.Bool(root, "friendsLoaded"),
                Sampler = JsonFields.Str(root, "sampler"),
            };
            // A missing or non-object "gameWrites" leaves GameWrites null, which is distinct from
            // a record whose three flags are all false.
            var gw = JsonFields.Obj(root, "gameWrites");
            snap.GameWrites = gw.ValueKind is JsonValueKind.Object
                ? new GameWrites(JsonFields.Bool(gw, "send"), JsonFields.Bool(gw, "status"), JsonFields.Bool(gw, "edits"))
                : null;
            snap.GameSent = JsonFields.Arr(root, "gameSent", ReadSent);
            // A number that is fractional or outside the Int32 range becomes 0, while an entry
            // that is not a number makes TryGetInt32 throw, and the catch then turns the whole
            // snapshot into null.
            snap.AnsweredInGame = JsonFields.Arr(root, "answeredInGame",
                a => a.TryGetInt32(out var v) ? v : 0);
            snap.GameFriends = JsonFields.Bool(root, "gameFriends");
            snap.Beat = JsonFields.Int(root, "beat", 0);
            snap.Lean = JsonFields.Bool(root, "lean");
            snap.Mail = JsonFields.Str(root, "mail");
            snap.StatusBusy = JsonFields.Bool(root, "statusBusy");
            snap.NoticeDays = JsonFields.Int(root, "noticeDays", 0);
            snap.BadPassword = JsonFields.Bool(root, "badPassword");
            snap.SendResults = JsonFields.Arr(root, "sends", s => new PolSendResult(
                JsonFields.Str(s, "token"), JsonFields.Str(s, "state"),
                JsonFields.Long(s, "time"), JsonFields.Long(s, "seq"),
                JsonFields.Int(s, "fromSlot", -1), JsonFields.Bool(s, "toOther")));
            snap.SendQueue = JsonFields.Arr(root, "queue", q => new PolQueuedSend(
                JsonFields.Str(q, "token"), JsonFields.Str(q, "state")));
            snap.Returned = JsonFields.Arr(root, "returned", r => new PolReturnedSend(
                JsonFields.Long(r, "time"), JsonFields.Long(r, "seq"),
                JsonFields.Int(r, "fromSlot", -1)));
            snap.EditJob = JsonFields.Job(root, "edit");
            // MyComment is trimmed at both ends, whereas "away" in ReadProfile is trimmed only at
            // the end.
            snap.MyComment = JsonFields.Str(root, "myComment").Trim();
            snap.MyKey = JsonFields.Str(root, "myKey");
            snap.Blocked = JsonFields.Arr(root, "blocked", x => new PolBlocked(
                (int)JsonFields.Long(x, "index"), JsonFields.Str(x, "name"),
                JsonFields.Str(x, "key"), JsonFields.Bool(x, "allHandles")));
            snap.PictureJob = JsonFields.Job(root, "pic");
            snap.SearchJob = JsonFields.Job(root, "search");
            // Only kind, total and tooMany are guarded by hasSearch, and the results array is read
            // from srch in either case.
            snap.Search = new SearchResult(
                hasSearch ? FriendSearch.FromWire(JsonFields.Str(srch, "kind")) : FriendSearchKind.Handle,
                hasSearch ? JsonFields.Int(srch, "total", 0) : 0,
                hasSearch && JsonFields.Bool(srch, "tooMany"),
                JsonFields.Arr(srch, "results", h => new PolSearchHit(
                    (int)JsonFields.Long(h, "index"), JsonFields.Str(h, "name"),
                    (int)JsonFields.Long(h, "pic"), JsonFields.Str(h, "key"),
                    JsonFields.Bool(h, "friend"))
                {
                    IsMe = JsonFields.Bool(h, "me"),
                    Handle = JsonFields.Str(h, "handle"),
                    World = JsonFields.Str(h, "world"),
                }));
            snap.ProfileJob = prof;
            // The profile is parsed only when its job state is exactly "done" (an ordinal,
            // case-sensitive compare), so a profile object that is present under another state
            // gives null; the "profile" key supplies both the job and the object.
            snap.Profile = prof.State == "done" ? ReadProfile(JsonFields.Obj(root, "profile")) : null;
            snap.GroupList = JsonFields.Arr(root, "groupList", ReadGroup);
            snap.GroupJob = JsonFields.Job(root, "group");
            snap.MeJob = JsonFields.Job(root, "me");
            snap.CharacterJob = JsonFields.Job(root, "character");
            // Unlike Profile and FfxiProfile, Character is parsed whenever "character" is an
            // object, whatever the state of CharacterJob.
            snap.Character = ReadCharacter(JsonFields.Obj(root, "character"));
            snap.FfxiProfileJob = ff;
            snap.FfxiProfile = ff.State == "done" ? ReadFfxiProfile(JsonFields.Obj(root, "ffxiprofile")) : null;
            // Any content id in a handle that is not a fitting Int32 becomes -1; a non-number
            // entry throws in the same way as in answeredInGame.
            snap.Handles = JsonFields.Arr(root, "handles", h => new PolHandle(
                JsonFields.Int(h, "slot", -1), JsonFields.Str(h, "name"),
                JsonFields.Str(h, "key"), JsonFields.Int(h, "pic", -1),
                (int)JsonFields.Long(h, "order"), JsonFields.Bool(h, "active"),
                JsonFields.Arr(h, "contentIds", i => i.TryGetInt32(out var v) ? v : -1)));
            snap.ContentIds = JsonFields.Arr(root, "contentIds", c => new PolContentId(
                JsonFields.Int(c, "index", -1), (ContentIdType)(int)JsonFields.Long(c, "type"),
                JsonFields.Str(c, "name"), JsonFields.Str(c, "text"),
                (int)JsonFields.Long(c, "order"), JsonFields.Int(c, "handle", -1),
                JsonFields.Str(c, "key")));
            snap.HandleJob = JsonFields.Job(root, "handleJob");
            var hj = JsonFields.Obj(root, "handleJob");
            // HandleOp falls back to "" when handleJob is not an object, but HandleUnconfirmed on
            // the next line reads the same element without that guard.
            snap.HandleOp = hj.ValueKind == JsonValueKind.Object ? JsonFields.Str(hj, "op") : "";
            snap.HandleUnconfirmed = JsonFields.Bool(JsonFields.Obj(root, "handleJob"), "unconfirmed");
            // Chat and group chat receive the raw elements, which may be missing or non-object,
            // and their own Read methods handle those cases.
            snap.Chat = ChatRoomsSnapshot.Read(JsonFields.Obj(root, "chat"));
            snap.GroupChat = GroupChatSnapshot.Read(JsonFields.Obj(root, "groupChat"));
            return snap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by Parse and ParseStore, so changing it alters both results. The final constructor
    /// argument is always 0, and fromSlot defaults to -1 while toSlot defaults to whatever
    /// JsonFields.Long gives.
    /// </summary>
    private static PolSentLine ReadSent(JsonElement s) => new(
        JsonFields.Str(s, "to"), JsonFields.Str(s, "toKey"), (int)JsonFields.Long(s, "toSlot"),
        JsonFields.Long(s, "time"), JsonFields.Long(s, "seq"),
        JsonFields.Str(s, "state"), JsonFields.Str(s, "subject"), JsonFields.Str(s, "text"), 0)
        {
            FromSlot = JsonFields.Int(s, "fromSlot", -1),
            ToOther = JsonFields.Bool(s, "toOther"),
        };

    /// <summary>
    /// Also shared by both parsers. Every numeric field is read as a long and narrowed with an int
    /// cast, which wraps silently on overflow.
    /// </summary>
    private static PolMessage ReadMessage(JsonElement m) => new(
        JsonFields.Str(m, "from"), (int)JsonFields.Long(m, "fromSlot"),
        (int)JsonFields.Long(m, "kind"),
        JsonFields.Long(m, "time"), JsonFields.Long(m, "seq"),
        JsonFields.Str(m, "state"), JsonFields.Str(m, "subject"), JsonFields.Str(m, "text"),
        (int)JsonFields.Long(m, "mid"), JsonFields.Str(m, "fromKey"))
        {
            IsMe = JsonFields.Bool(m, "me"),
            ToKey = JsonFields.Str(m, "toKey"),
            ToMe = JsonFields.Bool(m, "toMe"),
            Read = JsonFields.Bool(m, "read"),
            Ignored = JsonFields.Bool(m, "ignored"),
            Group = JsonFields.Str(m, "group"),
            ShownInGame = JsonFields.Bool(m, "shownInGame"),
        };

    /// <summary>
    /// Unlike ReadFfxiProfile, this reader has no object check and is reached only after the "done"
    /// test in Parse. The enum casts accept any integer, including values that are not defined
    /// members.
    /// </summary>
    private static PolProfile ReadProfile(JsonElement p) => new(
        JsonFields.Str(p, "name"), JsonFields.Str(p, "mail"),
        (ProfileFieldState)(int)JsonFields.Long(p, "mailState"), JsonFields.Str(p, "hid"),
        JsonFields.Long(p, "updated"), (PrivacyLevel)(int)JsonFields.Long(p, "level"),
        JsonFields.Arr(p, "rows", r => new PolProfileRow(
            JsonFields.Str(r, "label"), JsonFields.Str(r, "field"),
            (ProfileFieldState)(int)JsonFields.Long(r, "state"),
            JsonFields.Arr(r, "lines", l => l.GetString() ?? ""), (int)JsonFields.Long(r, "pic"))),
        JsonFields.Str(p, "away").TrimEnd(), JsonFields.Str(p, "awayFrom"))
    {
        NameState = (ProfileFieldState)(int)JsonFields.Long(p, "nameState"),
        Characters = JsonFields.Arr(p, "characters", c => new PolFfxiCharacter(
            (int)JsonFields.Long(c, "slot"), ReadCharacterId(c), (int)JsonFields.Long(c, "world"))),
    };

    /// <summary>
    /// Pair reads a value and its state from sibling keys; for example, Pair("jobId") reads "jobId"
    /// and "jobIdState", and a missing state falls back to 1 through FieldState.
    /// </summary>
    private static PolFfxiProfile? ReadFfxiProfile(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new PolFfxiProfile(
            JsonFields.Int(p, "slot", -1), (PrivacyLevel)(int)JsonFields.Long(p, "level"),
            JsonFields.Str(p, "name").Trim(), FieldState(p, "nameState"),
            JsonFields.Str(p, "worldName").Trim(), FieldState(p, "worldNameState"))
        {
            Nation = Pair("countryId"), Area = Pair("zoneId"), Job = Pair("jobId"),
            JobLevel = Pair("jobLevel"), Race = Pair("raceId"),
            Character = ReadCharacterId(p),
        };

        (int Value, ProfileFieldState State) Pair(string n) =>
            ((int)JsonFields.Long(p, n), FieldState(p, n + "State"));
    }

    private static PolGroup ReadGroup(JsonElement g) => new(
        JsonFields.Str(g, "id"), JsonFields.Str(g, "name"),
        (GroupRole)(int)JsonFields.Long(g, "myClass"), (MemberStatus)(int)JsonFields.Long(g, "myStatus"),
        JsonFields.Arr(g, "members", m => new PolGroupMember(
            (int)JsonFields.Long(m, "index"), JsonFields.Str(m, "name"),
            JsonFields.Str(m, "key"), (int)JsonFields.Long(m, "pic"),
            (GroupRole)(int)JsonFields.Long(m, "class"), (MemberStatus)(int)JsonFields.Long(m, "status"),
            JsonFields.Bool(m, "me"), JsonFields.Bool(m, "ignored"),
            JsonFields.Str(m, "text"), JsonFields.Str(m, "comment"))
        {
            Slot = JsonFields.Int(m, "slot", -1), Hid = JsonFields.Str(m, "hid"),
            Mine = JsonFields.Bool(m, "mine"), InChat = JsonFields.Bool(m, "inChat"),
        }));

    /// <summary>
    /// A missing state key gives (ProfileFieldState)1, and the cast does not check that the number
    /// is a defined member.
    /// </summary>
    private static ProfileFieldState FieldState(JsonElement e, string n) =>
        (ProfileFieldState)JsonFields.Int(e, n, 1);

    /// <summary>
    /// Builds a 64-bit id as ctidHigh shifted left by 32 and ORed with ctidLow; for example, high 1
    /// and low 2 give 0x1_0000_0002 = 4,294,967,298, while ctsid stays a separate 32-bit value.
    /// </summary>
    private static CharacterId ReadCharacterId(JsonElement e) =>
        new((uint)JsonFields.UInt(e, "ctsid"), ((ulong)JsonFields.UInt(e, "ctidHigh") << 32) | JsonFields.UInt(e, "ctidLow"));

    /// <summary>
    /// A friend with no "game" object gets a null Game rather than an empty one.
    /// </summary>
    private static PolFriendGame? ReadGame(JsonElement g)
    {
        if (g.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new PolFriendGame((int)JsonFields.Long(g, "world"), ReadCharacterId(g));
    }

    /// <summary>
    /// A missing or non-object "character" gives a null Character, independent of the state of
    /// CharacterJob.
    /// </summary>
    private static PolCharacterLookup? ReadCharacter(JsonElement c)
    {
        if (c.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new PolCharacterLookup(
            ReadCharacterId(c), JsonFields.Str(c, "name").Trim(), FieldState(c, "nameState"),
            (PrivacyLevel)(int)JsonFields.Long(c, "level"),
            JsonFields.Str(c, "worldName"), (int)JsonFields.Long(c, "zoneId"), FieldState(c, "zoneIdState"));
    }

    /// <summary>Reads the stored lines. Tolerant the same way the snapshot is: a file it cannot read gives
    /// null.</summary>
    public static PolStoredLines? ParseStore(string json)
    {
        try
        {
            // Unlike Parse, there is no root-kind check here. Any exception, including a
            // JsonException from malformed text, returns null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new PolStoredLines(
                JsonFields.Arr(root, "messages", ReadMessage),
                JsonFields.Arr(root, "gameSent", ReadSent));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads the stored lines for the given pid.</summary>
    public static PolStoredLines? TryReadStore(int pid) => HookFiles.ReadJson(pid, "store.json", MaxBytes, ParseStore);

    /// <summary>Deletes the stored lines for the given pid.</summary>
    public static void DeleteStore(int pid) => Provenance.Common.IO.FileDelete.Try(StorePathForPid(pid));

    /// <summary>Reads the social snapshot for the given pid.</summary>
    public static PolSocialSnapshot? TryRead(int pid) => HookFiles.ReadJson(pid, "social.json", MaxBytes, Parse);
}
