using System;
using System.Windows.Media;

using Provenance.Common.Social;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// One row of the social sidebar: a friend (or a group invite awaiting an
/// accept), everything the sidebar needs to draw it.
/// </summary>
/// <param name="Online">the legacy "can be reached" flag.</param>
public sealed record FriendItem(
	string Name, string Playing, string Comment, string StatusLabel,
	bool Online, int Row, ImageSource? Avatar = null, int Unread = 0,
	FriendSection Section = FriendSection.Favorites)
{
	/// <summary>The wire presence status.</summary>
	public PolStatus Status { get; init; }

	/// <summary>Whether <see cref="StatusLabel"/> shows at all.</summary>
	public bool HasStatus { get { return StatusLabel.Length > 0; } }

	/// <summary>The sidebar title of <see cref="Section"/>.</summary>
	public string SectionTitle { get { return FriendSections.Title(Section); } }

	/// <summary>What this friend is up to.</summary>
	public PartyState Party { get; init; }

	/// <summary>The badge file for <see cref="Party"/>, or "" for no badge.</summary>
	public string PartyIconFile { get { return PartyIcons.For(Party); } }

	/// <summary>Whether PartyIconFile is set; lets the sidebar hide the
	/// button outright rather than show a blank.</summary>
	public bool HasPartyIcon { get { return PartyIconFile.Length > 0; } }

	/// <summary>The hover tooltip for the badge: "" when there is none,
	/// PartyText.Tip otherwise.</summary>
	public string PartyTip { get { return HasPartyIcon ? PartyText.Tip(Party) : ""; } }

	/// <summary>One rendered badge, for the sidebar's button; null when
	/// there is none.</summary>
	public PartyIconView? PartyIcon
	{
		get
		{
			// Returns null rather than a view with an empty file, which lets the sidebar drop the
			// button.
			if (!HasPartyIcon) return null;
			// A new view is built on every read, so two reads never return the same instance. It
			// also follows any change to Party made through a with copy.
			return new PartyIconView(PartyIconFile, PartyTip);
		}
	}

	/// <summary>Stable identity key, or "" when there is none. Is prefers
	/// this over Name, so two accounts that share a display name stay two
	/// different sidebar entries.</summary>
	public string Key { get; init; } = "";

	/// <summary>Sent and not yet answered; such a row can't be messaged.</summary>
	public bool Pending { get; init; }

	/// <summary>Non-zero for an incoming friend request: the id to answer
	/// it with. 0 for an already-friend row.</summary>
	public int RequestMid { get; init; }

	/// <summary>Whether this row is a group invite rather than a plain
	/// friend request.</summary>
	public bool IsGroupInvite { get; init; }

	/// <summary>Whether this row is the player's own identity.</summary>
	public bool IsMe { get; init; }

	/// <summary>Whether this row is a sender the player has ignored.</summary>
	public bool SenderIgnored { get; init; }

	/// <summary>Whether there's anything to accept/decline.</summary>
	public bool IsRequest { get { return RequestMid > 0 && !IsGroupInvite; } }

	/// <summary>Whether there's unread chat to show.</summary>
	public bool HasUnread { get { return Unread > 0; } }

	/// <summary>Currently inside a game.</summary>
	public bool InGame { get; init; }

	/// <summary>The (wall second, id) of the newest unread message.</summary>
	public (long Wall, long Id) NewestUnread { get; init; }

	/// <summary>Whether this row is a friend list row, as opposed to a
	/// request.</summary>
	public bool IsFriend { get { return Row >= 0; } }

	/// <summary>Whether clicking the row can actually start a chat - already
	/// a friend, not pending, and not the signed-in player's own identity.</summary>
	public bool CanMessage { get { return IsFriend && !Pending && !IsMe; } }

	/// <summary>
	/// Same identity: by <see cref="Key"/> when both rows have one,
	/// otherwise by name, ignoring case.
	/// </summary>
	public bool Is(FriendItem other)
	{
		// Keys are compared exactly, case included. If only one row has a key, the name decides,
		// so a keyed row can match an unkeyed row of the same name. other must not be null, since
		// its Key is read directly.
		if (Key.Length > 0 && other.Key.Length > 0)
			return Key == other.Key;
		// This is an ordinal, case-ignoring comparison, so "Ann" and "ANN" match whatever the
		// current culture is.
		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}
}
