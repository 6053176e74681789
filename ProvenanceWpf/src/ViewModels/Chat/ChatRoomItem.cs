using Provenance.Common.Social;

namespace Provenance.Wpf.ViewModels.Chat;

/// <summary>
/// One listed room - a <see cref="ChatRoomEntry"/> pre-formatted for
/// display. <see cref="People"/> is the occupancy column (<c>N/X</c>
/// occupants over capacity).
/// </summary>
public sealed record ChatRoomItem(ChatRoomEntry Room, string Name, string Categories)
{
    /// <summary>The occupancy column - "occupants/capacity".</summary>
    public string People =>
        string.Concat(Room.People.ToString(), "/", Room.Capacity.ToString());

    /// <summary>True for a password-guarded room.</summary>
    public bool Locked => Room.Locked;

    /// <summary>True when the room carries category tags.</summary>
    public bool HasCategories => Categories.Length > 0;

    /// <summary>The language of the room's categories rendered for display.</summary>
    public string Language => ChatLook.Language(Room.Categories);

    /// <summary>True when there is a language value worth showing.</summary>
    public bool HasLanguage => Language.Length > 0;
}
