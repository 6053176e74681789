using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Provenance.Common.Social;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.Controls;

/// A presence state mark. `Online` false swaps to the invisible one (signed out /
/// disconnected), and the fallback dot reads the theme's state colours — no fill is hardcoded.
public sealed class StatusMark : ContentControl
{
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(
            nameof(Status), typeof(PolStatus), typeof(StatusMark),
            new PropertyMetadata(PolStatus.Online, (d, _) => ((StatusMark)d).Rebuild()));

    public static readonly DependencyProperty OnlineProperty =
        DependencyProperty.Register(
            nameof(Online), typeof(bool), typeof(StatusMark),
            new PropertyMetadata(true, (d, _) => ((StatusMark)d).Rebuild()));

    public static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(
            nameof(Shown), typeof(bool), typeof(StatusMark),
            new PropertyMetadata(true, (d, _) => ((StatusMark)d).Rebuild()));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(
            nameof(Filled), typeof(bool), typeof(StatusMark),
            new PropertyMetadata(true, (d, _) => ((StatusMark)d).Rebuild()));

    public PolStatus Status
    {
        get => (PolStatus)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool Online
    {
        get => (bool)GetValue(OnlineProperty);
        set => SetValue(OnlineProperty, value);
    }

    /// Whether there is anything to show at all.
    public bool Shown
    {
        get => (bool)GetValue(ShownProperty);
        set => SetValue(ShownProperty, value);
    }

    /// The asset is filled by default; `false` selects its outlined variant.
    /// Held in the property, so a rebuild keeps the selection.
    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public StatusMark()
    {
        // The mark is an icon; without a size of its own it measures zero and
        // vanishes wherever it is placed.
        Width = 16;
        Height = 16;
        VerticalAlignment = VerticalAlignment.Center;
        // Property-changed callbacks do not run for default values, so the first build happens
        // here; otherwise a mark left at its defaults would stay empty.
        Rebuild();
    }

    /// <summary>
    /// Any status other than Online, Away or Busy maps to "invisible". The fallback dot colours
    /// below are chosen from these same keys.
    /// </summary>
    internal static string Key(PolStatus status) => status switch
    {
        PolStatus.Online => "online",
        PolStatus.Away => "away",
        PolStatus.Busy => "busy",
        _ => "invisible",
    };

    private void Rebuild()
    {
        // Hidden drops the content and collapses the mark, so it takes no layout space.
        if (!Shown)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        // Signed out overrides Status: whatever Status holds, the invisible icon is shown.
        if (!Online)
        {
            Content = InvisibleIcon.Build();
            return;
        }
        var key = Key(Status);
        var art = Provenance.Wpf.Services.SvgIcons.Online(key, Filled);
        // No themed asset for this key and fill: fall back to a 9px dot inside the 16px box.
        if (art is not null)
        {
            Content = new Image { Source = art, Stretch = Stretch.Uniform };
            return;
        }
        var dot = new Ellipse { Width = 9, Height = 9 };
        // A resource reference rather than a fixed brush, so a theme switch recolours the dot
        // without a rebuild.
        dot.SetResourceReference(Shape.FillProperty, key switch
        {
            "online" => "State.Online",
            "away" => "State.Warn",
            "busy" => "State.Down",
            _ => "Text.3",
        });
        Content = dot;
    }
}
