using Provenance.Common.Social;

namespace Provenance.Tests.Social;

public class ChatStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-chat").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static PolMessage Line(string text, long seq, bool read = false) =>
        new("Bo", 0, 0, 1_700_000_000 + seq, seq, "stored", "", text) { FromKey = "bo#1", Read = read };

    [Fact]
    public void ALineFromPlayOnlineIsKeptOnceAndReadOnce()
    {
        var chat = new ChatStore("p1", _dir);

        Assert.True(chat.MergeIncoming(Line("hi", 1)));
        Assert.False(chat.MergeIncoming(Line("hi", 1)));
        Assert.True(chat.MergeIncoming(Line("there", 2)));
        Assert.False(chat.MergeIncoming(Line("not chat", 3) with { Kind = PolMessage.KindFriendRequest }));

        Assert.Equal(2, chat.UnreadFrom("BO", "bo#1"));
        Assert.Equal((1_700_000_002, 2), chat.NewestUnread("Bo", "bo#1"));
        Assert.Equal([Line("hi", 1).Key, Line("there", 2).Key], chat.MarkRead("Bo", "bo#1"));
        Assert.Equal(0, chat.Unread);
        Assert.Empty(chat.MarkRead("Bo", "bo#1"));
        Assert.Equal(["hi", "there"], chat.With("Bo", "bo#1").Select(e => e.Text));
    }

    [Fact]
    public void ADeletedLineDoesntComeBackTillPlayOnlineNoLongerHoldsIt()
    {
        var chat = new ChatStore("p1", _dir);
        chat.MergeIncoming(Line("hi", 1));
        chat.AddOutgoing("Bo", "bo#1", "on its way", "t1");

        Assert.Equal(1, chat.DeleteKeys([Line("hi", 1).Key, "out:t1"]));
        Assert.False(chat.MergeIncoming(Line("hi", 1)));

        chat.PruneDeleted(1_700_000_002);
        Assert.True(chat.MergeIncoming(Line("hi", 1)));
    }

    [Fact]
    public void ASendSettlesOnceAndItsEchoConfirmsIt()
    {
        var chat = new ChatStore("p1", _dir);
        chat.AddOutgoing("Bo", "bo#1", "one", "t1");
        chat.AddOutgoing("Bo", "bo#1", "two", "t2");

        Assert.True(chat.SetSendState("t1", "sent", 1_700_000_100, 7));
        Assert.False(chat.SetSendState("t1", "failed:busy", 0, 0));
        Assert.True(chat.SetSentFrom("t1", 2, true));
        Assert.True(chat.SentAt(1_700_000_100, 7, 2));
        Assert.True(chat.SentLines()(1_700_000_100, 7, 2));

        Assert.True(chat.SetSendState("t2", "unconfirmed", 1_700_000_200, 8));
        Assert.True(chat.MarkReturned(1_700_000_200, 8, -1));
        Assert.False(chat.MarkReturned(1_700_000_200, 8, -1));
        Assert.Equal(["sent", "sent"], chat.Entries.Select(e => e.State));
    }

    [Fact]
    public void ALineStillSendingExpiresUnlessTheQueueHoldsIt()
    {
        var chat = new ChatStore("p1", _dir);
        chat.AddOutgoing("Bo", "", "held", "t1");
        chat.AddOutgoing("Bo", "", "lost", "t2");

        Assert.False(ChatStore.CanDelete(chat.Entries[0]));
        Assert.True(chat.ExpireSending(TimeSpan.Zero, new HashSet<string> { "out:t1" }));
        Assert.Equal(["sending", "unconfirmed"], chat.Entries.Select(e => e.State));
        Assert.False(chat.RemoveFailed("out:t2"));

        chat.SetSendState("t1", "failed:too long", 0, 0);
        Assert.True(chat.RemoveFailed("out:t1"));
        Assert.True(chat.Adopt("bo", "bo#1"));
        Assert.False(chat.HasKeyless);
        Assert.Equal("Bo", chat.NameFor("bo#1"));
    }

    [Fact]
    public void MyOwnLineFromElsewhereGoesInAsSent()
    {
        var chat = new ChatStore("p1", _dir);
        chat.AddNote("Al", "al#2", "You accepted the friend request.");

        chat.MergeIncoming(Line("from my other PC", 4) with { FromKey = "me#9", IsMe = true, ToKey = "al#2" });

        var (_, entry, names) = Assert.Single(chat.Writers);
        Assert.Equal(("Al", true, "al#2"), (entry.Peer, entry.Outgoing, entry.PeerKey));
        Assert.Equal(["Al"], names);
        Assert.Equal(0, chat.Unread);
    }
}
