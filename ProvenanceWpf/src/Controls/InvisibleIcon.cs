using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.Controls;

/// <summary>The mark of someone signed out: the invisible asset, or a hollow ring in the theme's third text colour where that asset doesn't load.</summary>
internal static class InvisibleIcon
{
    public static UIElement Build()
    {
        if (SvgIcons.Online("invisible") is { } art)
            return new Image { Source = art, Stretch = Stretch.Uniform };
        var ring = new Ellipse { Width = 9, Height = 9, StrokeThickness = 1.5 };
        ring.SetResourceReference(Shape.StrokeProperty, "Text.3");
        return ring;
    }
}
