namespace Provenance.Common.Social;

/// <summary>The game a friend is playing: the world and the character.</summary>
public sealed record PolFriendGame(int World, CharacterId Character);

/// <summary>
/// One row of the friend list, as the hook wrote it: Row is the row's place in PlayOnline's list,
/// Key the friend's own key (empty when unknown).
/// </summary>
public sealed record PolFriend(string Name, string Comment, PolStatus Status, bool Online, bool Pending,
    int Row, int ProfilePictureId, string Key)
{
    /// <summary>The row is my own handle.</summary>
    public bool IsMe { get; init; }

    /// <summary>The game the friend is in, null when not playing.</summary>
    public PolFriendGame? Game { get; init; }

    /// <summary>The status as the window shows it.</summary>
    public string StatusLabel => PolStatusText.Label(Status);
}
