namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>A code/display-text pair. Lists of these bind a selector's SelectedValue,
/// rendering Text and committing Code.</summary>
public sealed record Choice<T>(T Code, string Text)
{
	/// <summary>
	/// Selectors with no template or DisplayMemberPath render ToString, so show Text.
	/// </summary>
	public override string ToString() => Text;
}
