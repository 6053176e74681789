using Provenance.Common.Social;
namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>
/// A character row inside a handle's detail: who it plays and what may be done with it.
/// <para><see cref="Editable"/> comes with the handle's <see cref="HandleRow.Editable"/>:
/// <c>true</c> for your own roster, false for someone else's profile view.</para>
/// </summary>
public sealed record HandleCharacterRow(HandleCharacter Character, PolHandle Handle, bool Editable)
{
	/// <summary>
	/// Record equality also compares the init-only move flags, which default to false. So a row
	/// whose position changed compares unequal even when its character is unchanged.
	/// </summary>
	public string Label => Character.Label;

	/// <summary>true when the row is editable and the character is not orphaned</summary>
	public bool CanLink => Editable && !Character.Orphan;

	/// <summary>true when the detail has more than one entry, so order can be edited</summary>
	public bool ShowMoves { get; init; }

	/// <summary>true when there's a row above this one to swap with</summary>
	public bool CanMoveUp { get; init; }

	/// <summary>true when there's a row below this one to swap with</summary>
	public bool CanMoveDown { get; init; }
}
