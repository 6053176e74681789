using CommunityToolkit.Mvvm.ComponentModel;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The list's fixed top line: a note on what the shown rows are, and a warning line.
/// </summary>
/// <param name="help">Help text; null for none.</param>
public sealed partial class AddonsHeading(string? help = null) : ObservableObject
{
    /// <summary>
    /// Help is fixed at construction. Note and Warning notify as they change.
    /// </summary>
    public string? Help { get; } = help;
    [ObservableProperty]
    private string? _note;
    [ObservableProperty]
    private string? _warning;
}
