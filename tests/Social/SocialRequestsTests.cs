using Provenance.Common.Hook;
using Provenance.Common.Social;

namespace Provenance.Tests.Social;

public class SocialRequestsTests : HookFolderTests
{
    [Fact]
    public void FriendsShowTheirStatusCharacterWorldAndZone()
    {
        Write("social.json", """
            {"myStatus": "busy", "myHandle": "Me", "friendsLoaded": true, "friends": [
              {"name": "Bo", "comment": "hi", "status": "away", "online": true, "row": 0, "pic": 3, "key": "bo#1",
               "game": {"world": 100, "ctsid": 5, "ctidLow": 2, "ctidHigh": 1}},
              {"name": "Cy", "status": "online", "online": false, "pending": true, "row": 1, "key": "cy#1"}]}
            """);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;
        var bo = snap.Friends[0];
        Assert.Equal((PolStatus.Busy, "Away", "Bahamut"), (snap.MyStatus, bo.StatusLabel, FfxiWorlds.Name(bo.Game!.World)));
        Assert.True(snap.Friends[1].Pending);

        var names = new CharacterNames(Path.Combine(Dir, "characters.json"));
        var lookups = new CharacterLookups(names);
        lookups.Seen(snap.Friends);
        var asked = lookups.Next(DateTime.UtcNow)!;
        Assert.True(SocialRequests.RequestCharacter(Pid, lookups.Token, asked.Character));
        Assert.Equal($"{lookups.Token}\n5\n2\n1", Request("character"));

        Write("social.json", $$"""
            {"character": {"token": "{{lookups.Token}}", "state": "done", "ctsid": 5, "ctidLow": 2, "ctidHigh": 1,
              "name": "Bobby", "nameState": 1, "zoneId": 230, "zoneIdState": 1} }
            """);
        var answer = SocialSnapshotFiles.TryRead(Pid)!;
        Assert.True(lookups.Answer(answer.CharacterJob.Token, answer.CharacterJob.State, answer.Character));
        Assert.Equal("Bobby", names.Get(bo.Game.Character.Key)!.Name);
        Assert.Equal("Southern San d'Oria", lookups.Zone(bo.Game.Character.Key));
        Assert.Equal("Bobby", new CharacterNames(Path.Combine(Dir, "characters.json")).Get(bo.Game.Character.Key)!.Name);
    }

    [Fact]
    public void ANamesFileAnotherCopyHoldsIsNotSavedOver()
    {
        var path = Path.Combine(Dir, "characters.json");
        var names = new CharacterNames(path);
        names.Remember("1:1", new("Al"));
        new CharacterNames(path).Remember("1:3", new("Cy"));

        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            names.Remember("1:2", new("Bo"));
        names.Remember("1:4", new("Di"));

        var saved = new CharacterNames(path);
        Assert.Equal(["Al", "Bo", "Cy", "Di"], new[] { "1:1", "1:2", "1:3", "1:4" }.Select(k => saved.Get(k)?.Name));
    }

    [Fact]
    public void MyStatusAndCommentGoToTheHook()
    {
        Assert.True(SocialRequests.SetStatus(Pid, PolStatus.Away));
        Assert.True(SocialRequests.SetComment(Pid, "t1", "Back\r\nsoon"));

        Assert.Equal("1", Request("status"));
        Assert.Equal("t1\nBack soon", Request("comment"));
    }

    [Fact]
    public void APlayerIsSearchedForAndAskedToBeAFriend()
    {
        Assert.True(SocialRequests.Search(Pid, "s1", FriendSearchKind.Hid, "00-123\n4567"));
        Assert.Equal("s1\nhid\n00-1234567", Request("search"));

        Write("social.json", """
            {"search": {"token": "s1", "state": "done", "kind": "hid", "total": 1,
              "results": [{"index": 0, "name": "Dee", "pic": 4, "key": "dee#1", "world": "Asura"}]}}
            """);
        var found = SocialSnapshotFiles.TryRead(Pid)!;
        Assert.Equal(("done", FriendSearchKind.Hid, "Dee"), (found.SearchJob.State, found.Search.Kind, found.Search.Hits[0].Name));

        Assert.True(SocialRequests.SendFriendRequest(Pid, "r1", 0, "dee#1", "Friend request", "Hi!"));
        Assert.Equal("request\nr1\n0\nFriend request\nHi!\ndee#1", Request("answer"));
    }

    [Fact]
    public void AFriendRequestIsAnsweredOnce()
    {
        var request = new PolMessage("Eve", 0, PolMessage.KindFriendRequest, 1_700_000_000, 9, "stored", "", "") { Mid = 31, FromKey = "eve#1" };
        var answered = new AnsweredRequests("p1", Dir, DateTime.UtcNow);

        Assert.True(SocialRequests.AnswerRequest(Pid, RequestAnswer.Decline, "a1", request.Mid, "Declined"));
        answered.Add(request, DateTime.UtcNow);

        Assert.Equal("decline\na1\n31\nDeclined\n", Request("answer"));
        Assert.True(answered.Has(request));
        Assert.False(answered.Has(request with { Seq = 10 }));
    }

    [Theory]
    [InlineData(FriendEdit.Rename, "rename")]
    [InlineData(FriendEdit.Delete, "delete")]
    [InlineData(FriendEdit.Ignore, "ignore")]
    [InlineData(FriendEdit.Unignore, "unignore")]
    public void AFriendRowIsChanged(FriendEdit edit, string word)
    {
        Assert.True(SocialRequests.EditFriend(Pid, edit, "e1", 3, "bo#1", "Bobby"));

        Assert.Equal($"{word}\ne1\n3\nbo#1\nBobby", Request("friend"));
    }

    [Fact]
    public void AFriendsProfileAndCharacterCardAreRead()
    {
        Assert.True(SocialRequests.RequestProfile(Pid, "p1", 2, "bo#1"));
        Assert.True(SocialRequests.RequestFfxiProfile(Pid, "f1", 2, "bo#1", 1));
        Assert.Equal(("p1\n2\nbo#1", "f1\n2\nbo#1\n1"), (Request("profile"), Request("ffxiprofile")));

        Write("social.json", """
            {"profile": {"token": "p1", "state": "done", "name": "Bo", "mailState": 2, "hid": "00-1", "level": 3,
               "rows": [{"label": "Job", "field": "z_job", "state": 1, "lines": ["Dancer"]}],
               "characters": [{"slot": 1, "ctsid": 5, "ctidLow": 2, "world": 100}]},
             "ffxiprofile": {"token": "f1", "state": "loading", "name": "Bobby"}}
            """);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;

        var p = snap.Profile!;
        Assert.Equal((PrivacyLevel.Public, ProfileFieldState.Private, "Dancer"), (p.Level, p.MailState, p.Rows[0].Lines[0]));
        Assert.Equal(new PolFfxiCharacter(1, new CharacterId(5, 2), 100), p.Characters[0]);
        Assert.Null(snap.FfxiProfile);
        Assert.True(snap.ProfileServerBusy);
    }

    [Fact]
    public void MyProfileIsReadSavedAndTheHandleRenamed()
    {
        Write("myprofile.json", """
            {"token": "m1", "key": "me#1", "handle": "Me", "hid": "00-7", "level": 2,
             "fields": [{"name": "z_sex", "label": "Sex", "level": 2, "value": 1}, {"name": "z_mail", "text": "a@b.c"}],
             "tables": [{"name": "z_sex", "choices": [{"code": 1, "parts": ["Male"]}]}],
             "characters": [{"slot": 0, "key": "000000050000000200000001", "world": 100, "name": "Bobby"}]}
            """);

        var mine = MyProfile.TryRead(Pid)!;

        Assert.Equal(("m1", PrivacyLevel.Friends, 1L, "a@b.c"), (mine.Token, mine.Level, mine.Fields["z_sex"].Value, mine.Fields["z_mail"].Text));
        Assert.Equal("Male", mine.Tables["z_sex"][0].Parts[0]);
        Assert.Equal((new CharacterId(5, 0x1_0000_0002), "Bahamut"), (mine.Characters[0].Id, mine.Characters[0].WorldName));
        Assert.Null(MyProfile.Parse("[]"));

        Assert.True(SocialRequests.SaveMyProfile(Pid, "s1", PrivacyLevel.Private, [new("z_sex", "2")], "No mail"));
        Assert.True(SocialRequests.RenameHandle(Pid, "n1", "Me2", "me#1"));
        Assert.Equal(("s1\n1\nnomail=No mail\nz_sex=2", "n1\nMe2\nme#1"), (Request("saveprofile"), Request("rename")));
    }

    [Fact]
    public void AProfilePictureIsPickedFromTheCatalogue()
    {
        var catalog = Provenance.Common.PolFormat.ProfilePictureCatalog.Parse(
            "Animals\tani\t2\nSecret\tsec\t4", "1\tani\t-\t2\tCat\tAl\n0\tani\t-\t\tDog\n1\tani\t-\t\tOwl", region: 1, _ => true);
        var owl = catalog.ProfilePictures.Single(p => p.Name == "Owl");

        Assert.Equal(["Animals"], catalog.Categories.Select(c => c.Name));
        Assert.True(SocialRequests.SetProfilePicture(Pid, owl.Id, "c1"));
        Assert.Equal($"{owl.Id}\nc1", Request("pic"));
    }

    [Fact]
    public void FriendGroupsAreListedAndChanged()
    {
        Write("social.json", """
            {"handles": [{"slot": 0, "name": "Me", "key": "me#1", "active": true}, {"slot": 1, "name": "Alt", "key": "alt#1"}],
             "groupList": [{"id": "g1", "name": "LS", "myClass": 2, "myStatus": 1, "members": [
               {"index": 0, "name": "Alt", "key": "alt#1", "class": 4, "status": 3, "mine": true, "slot": 1, "hid": "alt#1"},
               {"index": 1, "name": "Bo", "key": "bo#1", "class": 1, "status": 0}]}]}
            """);
        var snap = SocialSnapshotFiles.TryRead(Pid)!;
        var group = snap.GroupList[0];

        Assert.Equal((GroupRole.Member, GroupRole.GroupMaster, GroupRole.Invited), (group.MyRole, group.Members[0].Role, group.Members[1].Role));
        Assert.True(group.Members[0].Online);
        Assert.Equal(PolStatus.Busy, group.Members[0].Status.ToPolStatus());
        Assert.False(group.Members[1].Online);
        Assert.Equal("alt#1", GroupHandleCheck.For(snap, group)!.To!.Key);

        Assert.True(SocialRequests.SetMemberRole(Pid, "g2", "g1", 1, GroupRole.Removed, "bo#1"));
        Assert.Equal("class\ng2\ng1\n1\n0\n\nbo#1", Request("group"));
        Assert.True(SocialRequests.AnswerGroupInvite(Pid, "g3", true, 44, "Joined"));
        Assert.Equal("accept\ng3\n\n44\nJoined\n\n", Request("group"));
    }
}
