using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// One picker tile in the theme list. When the tile becomes picked, the pick callback
/// is invoked with this tile's <see cref="Index"/>; <see cref="Picked"/> drives the tile's own highlight.
/// </summary>
public sealed class ThemeTile : ObservableObject
{
    private readonly Action<int> _pick;
    private bool _picked;
    internal ThemeTile(string theme, string title, int index, Action<int> pick)
    {
        Title = title;
        Index = index;
        // Pack URI into the Provenance assembly's resources, keyed by the theme name.
        Image = $"pack://application:,,,/Provenance;component/Assets/themes/theme-{theme}.png";
        _pick = pick;
    }

    public string Title { get; }
    public int Index { get; }
    public string Image { get; }
    public bool Picked
    {
        get => _picked;
        // SetProperty returns false when unchanged, so the callback runs only on a real change to
        // true; unpicking never calls it.
        set { if (SetProperty(ref _picked, value) && value) _pick(Index); }
    }
}
