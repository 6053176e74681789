using Provenance.Common.Social;

namespace Provenance.Tests.Social;

public class SocialRulesTests
{
    [Theory]
    [InlineData(FriendSearchKind.Hid, "00-1234567", true)]
    [InlineData(FriendSearchKind.Hid, "17592186044415", true)]
    [InlineData(FriendSearchKind.Hid, "17592186044416", false)]
    [InlineData(FriendSearchKind.Hid, "- -", false)]
    [InlineData(FriendSearchKind.Character, "Alice", true)]
    [InlineData(FriendSearchKind.Character, "Al ice", false)]
    [InlineData(FriendSearchKind.Handle, "   ", false)]
    [InlineData(FriendSearchKind.Handle, "Al ice!", true)]
    public void ASearchTakesOnlyWhatItsKindAllows(FriendSearchKind kind, string text, bool ok)
    {
        Assert.Equal(ok, FriendSearch.Ok(kind, text));
        Assert.Equal(kind, FriendSearch.FromWire(FriendSearch.Wire(kind)));
    }

    private static PolContentId Character(int index, string key, int order, ContentIdType type = ContentIdType.Ffxi) =>
        new(index, type, key, "", order, 0, key);

    [Fact]
    public void AReorderSendsOnlyTheBytesThatChange()
    {
        List<PolContentId> ids = [Character(0, "a", 0), Character(1, "x", 8, ContentIdType.None), Character(2, "b", 16)];

        var changes = HandleOrder.Changes(ids, ["b", "a"]);

        Assert.Equal([("b", 0), ("a", 16)], changes.Select(c => (c.Record.Key!, c.Order)));
        Assert.Empty(HandleOrder.Changes(ids, ["a", "b"]));
        Assert.Empty(HandleOrder.Changes(ids, ["b", "b"]));
        // Tied bytes number the records 8 apart.
        List<PolContentId> tied = [Character(0, "a", 0), Character(1, "b", 0), Character(2, "c", 0)];
        Assert.Equal([("a", 8), ("b", 16)], HandleOrder.Changes(tied, ["c", "a", "b"]).Select(c => (c.Record.Key!, c.Order)));
    }

    [Fact]
    public void ACharacterCardSaysPrivateOrNotSetForWhatItCantShow()
    {
        var card = new PolFfxiProfile(0, PrivacyLevel.Public, "Alice", ProfileFieldState.Shown, "", ProfileFieldState.Shown)
        {
            Nation = (1, ProfileFieldState.Shown),
            Job = (3, ProfileFieldState.Private),
            Race = (99, ProfileFieldState.Shown),
        };

        var rows = FfxiProfileText.Rows(card, "Private", "Not set", s => s.ToUpperInvariant());

        Assert.Equal(("World Name", "Not set"), (rows[0].Label, rows[0].Value));
        Assert.Equal(("Bastok", "bastok"), (rows[1].Value, rows[1].EmblemAsset));
        Assert.Equal(["Not set", "Private", "Not set", "Not set"], rows.Skip(2).Select(r => r.Value));
    }
}
