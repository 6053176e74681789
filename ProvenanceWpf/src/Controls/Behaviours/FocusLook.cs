using System;
using System.Collections.Generic;
using Material = MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using System.Windows.Shapes;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// What a focus cue looks like: a rounded ring in the theme's primary colour,
/// drawn only while the control shows its focus (see <see cref="FocusCue"/>)
/// and is a tab stop. <see cref="Install"/> makes the box ring the default
/// focus visual everywhere and replaces any focus visual that is not a ring.
/// </summary>
public static class FocusLook
{
    /// <summary>
    /// Each ring is built on first use and shared by every element that uses it.
    /// </summary>
    private static Style? _row;
    private static Style? _box;
    private static Style? _pill;
    private static Style? _round;
    private static bool _installed;

    /// <summary>
    /// Around a list row, inside its bounds.
    /// </summary>
    public static Style RowRing => _row ??= Build(new Thickness(0), 6);

    /// <summary>
    /// Around a box: 1px out with a 4px radius.
    /// </summary>
    public static Style BoxRing => _box ??= Build(new Thickness(-1), 4);

    /// <summary>
    /// Around a control the theme draws as a pill.
    /// </summary>
    public static Style PillRing => _pill ??= Build(new Thickness(-2, -2, 6, 4), 18);

    /// <summary>
    /// Around a control drawn as a circle.
    /// </summary>
    public static Style RoundRing => _round ??= Build(new Thickness(-3), 41);

    private static Style Build(Thickness margin, double radius)
    {
        var ring = new FrameworkElementFactory(typeof(Rectangle));
        ring.SetValue(FrameworkElement.MarginProperty, margin);
        ring.SetValue(Rectangle.RadiusXProperty, radius);
        ring.SetValue(Rectangle.RadiusYProperty, radius);
        ring.SetValue(Shape.StrokeThicknessProperty, 2.0);
        // The stroke is a dynamic resource reference, so the ring follows a change of the Primary
        // brush without being rebuilt.
        ring.SetResourceReference(Shape.StrokeProperty, "Primary");

        // Visible only while the adorned control shows its focus and is a tab stop.
        var adorner = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Adorner), 1);
        // If the bindings cannot resolve, the ring stays visible rather than disappearing.
        var visibility = new MultiBinding { Converter = new RingShown(), FallbackValue = Visibility.Visible };
        visibility.Bindings.Add(new Binding
        {
            Path = new PropertyPath("AdornedElement.(0)", FocusCue.ShownProperty),
            RelativeSource = adorner,
        });
        visibility.Bindings.Add(new Binding
        {
            Path = new PropertyPath("AdornedElement.IsTabStop"),
            RelativeSource = adorner,
            FallbackValue = true,
        });
        ring.SetBinding(UIElement.VisibilityProperty, visibility);

        var style = new Style();
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate { VisualTree = ring }));
        // This setter is what IsRing looks for, so the coercion in Install keeps this style.
        style.Setters.Add(new Setter(FocusCue.RingProperty, true));
        // Sealed because one instance is shared by every element.
        style.Seal();
        return style;
    }

    // Every non-generic type deriving directly from FrameworkElement in WPF, the
    // theme and this assembly: overriding the focus visual on these reaches
    // every element below them.
    private static IEnumerable<Type> Roots()
    {
        foreach (var assembly in new[] { typeof(FrameworkElement).Assembly, typeof(Material.Card).Assembly, typeof(FocusLook).Assembly })
            foreach (var type in assembly.GetTypes())
                if (type.BaseType == typeof(FrameworkElement) && !type.IsGenericTypeDefinition)
                    yield return type;
    }

    public static void Install()
    {
        // Overriding metadata twice for the same type throws, so this body runs only once.
        if (_installed) return;
        _installed = true;
        // BoxRing is the default and the coercion applies to every element. A null value is kept,
        // so a control can still turn its focus visual off; any other style that is not a ring is
        // replaced by the box ring.
        foreach (var type in Roots())
            FrameworkElement.FocusVisualStyleProperty.OverrideMetadata(type,
                new FrameworkPropertyMetadata(BoxRing, null,
                    (_, value) => value is not null && !FocusCue.IsRing(value as Style) ? BoxRing : value));
    }

    private sealed class RingShown : IMultiValueConverter
    {
        /// <summary>
        /// Anything but two bools shows the ring; two bools show it only when both are true.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values is { Length: 2 } && values[0] is bool shown && values[1] is bool tabStop
                ? (shown && tabStop ? Visibility.Visible : Visibility.Collapsed)
                : Visibility.Visible;

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
