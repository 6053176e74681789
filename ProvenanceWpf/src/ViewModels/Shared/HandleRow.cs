using System.Windows.Media;
using Provenance.Common.Social;
namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>
/// One handle in the switcher: its group, the characters that resolved into it, and the actions
/// a viewer may take. Shared by your own roster and the read-only profile view—the difference
/// between them is only <see cref="Editable"/>.
/// </summary>
public sealed record HandleRow(
	HandleGroup Group,
	ImageSource? Picture,
	IReadOnlyList<HandleCharacterRow> Characters,
	bool Editable)
{
	/// <summary>
	/// Record equality compares Characters and Picture by reference, so a rebuilt list or image
	/// makes the row unequal.
	/// </summary>
	public PolHandle Handle => Group.Handle;
	public string Name => Handle.Name;
	public bool Active => Handle.Active;

	/// <summary>false on the handle you're already in - switching to yourself is a no-op</summary>
	public bool CanSwitch => Editable && !Handle.Active;
	/// <summary>
	/// Set only at construction; false unless given.
	/// </summary>
	public bool CanDelete { get; init; }
	public bool Full => Group.Full;

	/// <summary>nothing is linked to this handle yet</summary>
	public bool NoCharacters => Characters.Count == 0;
}
