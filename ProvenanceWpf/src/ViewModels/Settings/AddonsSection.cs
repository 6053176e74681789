using CommunityToolkit.Mvvm.ComponentModel;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// A display grouping: a title and optional help text.
/// </summary>
public sealed record AddonGroup(string Title, string? Help);

/// <summary>
/// One group's rows; <see cref="IsOpen"/> reads and writes the page's
/// shared fold.
/// </summary>
public sealed partial class AddonsSection : ObservableObject
{
    private readonly AddonsPluginsViewModel _page;

    /// <summary>The display group every row of this section shares.</summary>
    public AddonGroup Group { get; }

    public string Header => $"{Group.Title} ({Count})";

    /// <summary>Mirrors the page-level IsOpen fold.</summary>
    public bool IsOpen
    {
        get => _page.SectionsOpen;
        // Opening passes false, because the page call takes the folded state. All sections read
        // that one fold.
        set => _page.FoldSections(!value);
    }

    /// <summary>
    /// IsOpen has no backing field, so its change must be raised by hand.
    /// </summary>
    internal void FoldChanged() => OnPropertyChanged(nameof(IsOpen));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    private int _count;

    internal AddonsSection(AddonsPluginsViewModel page, AddonGroup group)
    {
        _page = page;
        Group = group;
    }
}
