namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// A selectable Hook-sync profile: its Name, and the name
/// shown in the dropdown.
/// </summary>
public sealed record HookProfileItem(string Name, string Display)
{
    /// <summary>
    /// Without a template, WPF dropdowns show ToString, so items display Display rather than Name.
    /// </summary>
    public override string ToString() => Display;
}
