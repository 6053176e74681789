using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Provenance.Wpf.Controls;

/// <summary>
/// A card whose frost is the window backdrop seen through it: a
/// <see cref="VisualBrush"/> filling the template's <b>Frost</b> shape
/// is re-aimed at the <see cref="Backdrop"/> whenever the card moves —
/// the layout of every ancestor is part of the card's position, so the
/// layout pass is hooked.
/// </summary>
public class GlassBanner : ContentControl
{
    /// <summary>
    /// Generous, so the blur at the aim rectangle's edges samples
    /// backdrop instead of the card's own border (whose clipped edge
    /// would show through as a rim).
    /// </summary>
    private const double Bleed = 24;

    private readonly VisualBrush _brush;

    /// <summary>
    /// The element whose rendering the frost shows.
    /// </summary>
    public static readonly DependencyProperty BackdropProperty =
        DependencyProperty.Register(nameof(Backdrop), typeof(FrameworkElement), typeof(GlassBanner),
            new PropertyMetadata(null, (d, _) => ((GlassBanner)d).Follow()));

    public FrameworkElement? Backdrop
    {
        get => (FrameworkElement?)GetValue(BackdropProperty);
        set => SetValue(BackdropProperty, value);
    }

    static GlassBanner()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlassBanner),
            new FrameworkPropertyMetadata(typeof(GlassBanner)));
    }

    public GlassBanner()
    {
        // Absolute viewbox units with Fill map the aimed rectangle of the backdrop onto the Frost
        // shape's bounds.
        _brush = new VisualBrush { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        IsTabStop = false;
        SizeChanged += (_, _) => Follow();
        // LayoutUpdated fires after any layout pass, not just this element's. That is what catches
        // an ancestor moving the card.
        LayoutUpdated += (_, _) => Follow();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // With no Shape named Frost, the brush is never painted.
        if (GetTemplateChild("Frost") is Shape frost)
        {
            frost.Fill = _brush;
        }
    }

    /// <summary>
    /// Aims the brush at the card's box, measured against the backdrop's
    /// parent, with a bleed outward.
    /// </summary>
    private void Follow()
    {
        // While any of these hold, the brush keeps its last aim.
        if (Backdrop is not { } backdrop || !IsVisible || ActualWidth <= 0 ||
            !backdrop.IsVisible)
        {
            return;
        }
        if (VisualTreeHelper.GetParent(backdrop) is not Visual rootVisual)
        {
            return;
        }
        // Example: a 200x60 card at (100,40) aims at (76,16) with size 248x108.
        Point position = TransformToVisual(rootVisual).Transform(new Point(0, 0));
        var viewbox = new Rect(
            position.X - Bleed, position.Y - Bleed,
            ActualWidth + Bleed * 2, ActualHeight + Bleed * 2);
        // Assigned only on change, because Follow runs on every layout pass.
        if (!ReferenceEquals(_brush.Visual, backdrop))
        {
            _brush.Visual = backdrop;
        }
        if (_brush.Viewbox != viewbox)
        {
            _brush.Viewbox = viewbox;
        }
    }
}
