using Provenance.Common.Hook;
using Provenance.Common.Social;

namespace Provenance.Tests.Social;

public class MessagesTests : HookFolderTests
{
    private readonly ChatStore _chat;
    private readonly MailSendQueue _sends = new();
    private readonly ChatSync _sync;

    public MessagesTests()
    {
        _chat = new ChatStore("p1", Dir);
        _sync = new ChatSync(_sends);
    }

    private ChatSyncResult Capture(string json, params (string Name, string Key)[] open)
    {
        Write("social.json", json);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;
        return _sync.Merge(_chat, snap, Pid, false, open, m => m.Kind == PolMessage.KindFriendAccepted ? "Accepted your request." : null, s => s);
    }

    [Fact]
    public void AMessageIsSentItsAnswerReadAndTheHistoryKept()
    {
        _sends.Add(_chat, 0, "Bo", "bo#1", "Hello\u0001", Pid, blocked: false);
        var token = _chat.Entries[0].Key[4..];
        Assert.Equal($"0\n{token}\nBo\n\nHello", Request("send"));
        File.Delete(HookFiles.PathFor(Pid, "send"));

        var result = Capture($$"""
            {"sends": [{"token": "{{token}}", "state": "sent", "time": 1700000100, "seq": 5}],
             "messages": [{"from": "Bo", "fromKey": "bo#1", "kind": 0, "time": 1700000200, "seq": 6, "state": "stored", "text": "Hi back", "mid": 77},
                          {"from": "Bo", "fromKey": "bo#1", "kind": 9, "time": 1700000300, "seq": 7, "state": "stored", "mid": 78}]}
            """, ("Bo", "bo#1"));

        Assert.True(result.Changed);
        Assert.Equal([new ChatNews(ChatNewsKind.Message, "Bo", "Hi back"), new ChatNews(ChatNewsKind.Notice, "Bo", "Bo accepted your request.")],
            result.News);
        Assert.Empty(result.ToAck);
        Assert.False(_sends.Going);
        Assert.Equal([("Hello", "sent"), ("Hi back", "stored"), ("Accepted your request.", "stored")],
            _chat.With("Bo", "bo#1").Select(e => (e.Text, e.State)));
        Assert.Equal(0, _chat.Unread);
        Assert.Equal([77], _sync.TakeRead());
        Assert.NotEqual(_chat.Version, _chat.SavedVersion);

        Assert.Equal(1, _chat.DeleteKeys([_chat.Entries[1].Key]));
        Assert.True(SocialRequests.DeleteFiles(Pid, [_chat.Entries[0], new ChatEntry("r", "Bo", false, "", "x", 1700000200, true, "") { Seq = 6, PeerKey = "bo#1", UserData = "k" }]));
        Assert.Equal("r|1700000200|6|bo#1", Request("deletefiles"));
        Assert.False(Capture(File.ReadAllText(HookFiles.PathFor(Pid, "social.json"))).Changed);
    }

    [Fact]
    public void ASendTheHookNeverTookIsNotSentWhenTheSessionEnds()
    {
        _sends.Add(_chat, 0, "Bo", "bo#1", "one", Pid, blocked: false);

        _sends.Settle(_chat, drained: true, "failed:session");

        Assert.Equal("failed:session", _chat.Entries[0].State);
        Assert.False(File.Exists(HookFiles.PathFor(Pid, "send")));
        Assert.True(_chat.RemoveFailed(_chat.Entries[0].Key));
    }

    [Fact]
    public void OnlyOneSendWaitsOnTheHookAtATime()
    {
        _sends.Add(_chat, 0, "Bo", "bo#1", "one", Pid, blocked: false);
        _sends.Add(_chat, 0, "Bo", "bo#1", "two", Pid, blocked: false);

        Assert.Equal(1, _sends.Queued);
        Assert.EndsWith("one", Request("send"));
        File.Delete(HookFiles.PathFor(Pid, "send"));
        _sends.Pump(_chat, Pid, blocked: false);
        Assert.EndsWith("two", Request("send"));
        Assert.Equal(0, _sends.Queued);
    }
}
