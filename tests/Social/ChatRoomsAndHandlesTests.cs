using Provenance.Common.Hook;
using Provenance.Common.Social;

namespace Provenance.Tests.Social;

public class ChatRoomsAndHandlesTests : HookFolderTests
{
    [Fact]
    public void AGroupsChatIsJoinedReadAndKept()
    {
        Assert.True(GroupChatFiles.Join(Pid, "j1", "LS", 1, "alt#1"));
        Assert.True(GroupChatFiles.Send(Pid, "s1", "Hi all"));
        Assert.Equal(("j1\nLS\n1\nalt#1", "s1\nHi all"), (Request("groupchatjoin"), Request("groupchatsend")));

        Write("groupchat.json", """
            {"group": "LS", "lines": [{"seq": 2, "time": 1700000002, "name": "Bo", "text": "later"},
                                      {"seq": 1, "time": 1700000001, "from": 3, "name": "Bo", "text": "first"}]}
            """);
        Write("social.json", """{"groupChat": {"token": "j1", "state": "joined", "group": "LS", "lineSeq": 2}}""");
        var lines = GroupChatFiles.TryReadLines(Pid)!;
        var log = new GroupChatLog("p1", Dir);
        log.Add("ls", lines.After(0).Select(GroupChatEntry.From));

        Assert.Equal(["first", "later"], log.Lines("LS").Select(l => l.Text));
        Assert.Empty(lines.After(2));
        Assert.Equal(("joined", 2L), (SocialSnapshotFiles.TryRead(Pid)!.GroupChat!.Job.State, SocialSnapshotFiles.TryRead(Pid)!.GroupChat!.LineSeq));
        Assert.True(log.Delete("LS", log.Lines("LS")[0].Id));
        Assert.Single(log.Lines("LS"));
    }

    [Fact]
    public void AChatRoomIsJoinedTalkedInRunAndLeft()
    {
        Assert.True(ChatRoomFiles.Join(Pid, "j1", "#room", true, "Bobby"));
        Assert.True(ChatRoomFiles.Send(Pid, "s1", "hello", 3, 2));
        Assert.True(ChatRoomFiles.Master(Pid, "m1", ChatRoomFiles.MasterOp.Kick, 7));
        Assert.True(ChatRoomFiles.Leave(Pid, "l1"));
        Assert.Equal(("j1\n#room\n1\nBobby", "s1\nhello\n3\n2", "m1\n\nkick\n7", "l1"),
            (Request("chatjoin"), Request("chatsend"), Request("chatmaster"), Request("chatleave")));

        Write("chatroom.json", """{"room": "#room", "lines": [{"seq": 1, "time": 1700000000, "kind": "say", "name": "Bo", "text": "hey", "emote": 4}]}""");
        Write("social.json", """
            {"chat": {"lineSeq": 1, "zones": {"token": "z1", "state": "searching", "list": [{"code": 1, "name": "Town", "rooms": 2}]},
              "room": {"token": "j1", "state": "joined", "irc": "#room", "limit": 10, "members": [{"key": 7, "name": "Cy", "master": true}]},
              "send": {"token": "s1", "state": "sent"}}}
            """);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;
        var line = ChatRoomFiles.TryReadLines(Pid)!.Lines[0];

        Assert.Equal(("hey", -1, 4), (line.Text, line.Colour, line.Emote));
        Assert.Equal(("Town", "Cy", true), (snap.Chat!.Zones[0].Name, snap.Chat.Members[0].Name, snap.ProfileServerBusy));
        var gate = new ChatSendGate(TimeSpan.FromSeconds(30));
        gate.Sent("s1", "hello", DateTime.UtcNow);
        Assert.Equal(("sent", "hello"), gate.Settle(snap.Chat.SendJob.Token, snap.Chat.SendJob.State, DateTime.UtcNow)!.Value);
        Assert.True(gate.CanSend);
    }

    [Theory]
    [InlineData("", "Enter password.")]
    [InlineData("has space", "Passwords can only have letters, numbers and symbols, no spaces or commas.")]
    [InlineData("ok!pass", null)]
    public void ARoomPasswordIsChecked(string password, string? problem) =>
        Assert.Equal(problem, ChatRoomFiles.PasswordProblem(password));

    private const string Handles = """
        {"handles": [{"slot": 0, "name": "Me", "key": "me#1", "order": 0, "active": true, "contentIds": [0, 1]},
                     {"slot": 1, "name": "Alt", "key": "alt#1", "order": 1, "contentIds": []}],
         "contentIds": [{"index": 0, "type": 1, "name": "Bobby", "order": 8, "handle": 0, "key": "c0"},
                        {"index": 1, "type": 1, "name": "", "order": 0, "handle": 0, "key": "c1"},
                        {"index": 5, "type": 1, "name": "Newby", "order": 16, "handle": -1, "key": "c5"},
                        {"index": 6, "type": 1, "name": "Lost", "order": 24, "handle": 7, "key": "c6"}]}
        """;

    [Fact]
    public void HandlesAreSwitchedAndTheirCharactersOrdered()
    {
        Write("social.json", Handles);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;

        var (groups, unlinked) = HandleList.Build(snap);

        Assert.Equal(["Content ID", "Bobby"], groups[0].Characters.Select(c => c.Label));
        Assert.Empty(groups[1].Characters);
        Assert.Equal([("Newby", false), ("Lost", true)], unlinked.Select(c => (c.Label, c.Orphan)));
        Assert.True(SocialRequests.SwitchHandle(Pid, "h1", snap.Handles[1]));
        Assert.Equal("switch\nh1\n1\nalt#1", Request("handle"));
        Assert.True(SocialRequests.ReorderContentIds(Pid, "h2",
            HandleOrder.Changes(snap.ContentIds, ["c0", "c1", "c5", "c6"])));
        Assert.Equal("order\nh2\n0\nc0\n0\n1\nc1\n8", Request("handle"));
        Assert.Equal("Bobby is now linked to the handle Me.", HandleList.Done(HandleChange.Link, "Me", "Bobby"));
        Assert.Equal("Not saved: that character is already linked to a handle.", HandleList.Failed(HandleChange.Link, "failed:-7168"));
    }

    private PreLaunchLink Link(string answer, List<string> asked, List<string> failed) => new()
    {
        Pid = () => Pid,
        Alive = _ => true,
        Ask = question => { asked.Add(question); return true; },
        Failed = failed.Add,
        // The hook's part: it answers the handle request it finds with a snapshot carrying its token.
        Delay = _ =>
        {
            var request = HookFiles.PathFor(Pid, "handle");
            if (File.Exists(request))
            {
                var token = File.ReadAllLines(request)[1];
                File.Delete(request);
                Write("social.json", Handles.TrimEnd()[..^1] + $$""", "handleJob": {"token": "{{token}}", "state": "{{answer}}"} }""");
            }
            return Task.CompletedTask;
        },
    };

    [Fact]
    public async Task AnUnlinkedCharacterIsLinkedBeforeTheGameStarts()
    {
        Write("social.json", Handles);
        List<string> asked = [], failed = [];

        var result = await Link("saved", asked, failed).RunAsync();

        Assert.Equal(PreLaunchResult.Play, result);
        Assert.Equal([string.Format(PreLaunchLink.AskText, "Me")], asked);
        Assert.Empty(failed);
    }

    [Fact]
    public async Task ALinkPlayOnlineRefusesStopsTheGame()
    {
        Write("social.json", Handles);
        List<string> asked = [], failed = [];

        var result = await Link("failed:-7168", asked, failed).RunAsync();

        Assert.Equal(PreLaunchResult.Stop, result);
        Assert.Equal([PreLaunchLink.FailedText("Not saved: one of the characters is already linked to a handle.")], failed);
    }

    [Fact]
    public void NothingUnlinkedIsNoPlan()
    {
        Write("social.json", Handles.Replace("\"handle\": -1", "\"handle\": 1"));

        Assert.Null(PreLaunchLink.For(SocialSnapshotFiles.TryRead(Pid)!));
    }
}
