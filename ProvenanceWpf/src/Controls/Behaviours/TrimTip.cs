/*
 * Shows an element's tooltip only when its text doesn't fit. Setting OnlyWhenCut to true hooks
 * ToolTipOpening, and the handler cancels the tooltip unless IsCut says the text is cut. IsCut
 * handles each element type in its own way: a TextBlock is measured with FormattedText against its
 * own size, a FitText reports its own IsCut, and a Panel counts as cut if any TextBlock or FitText
 * child is cut.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Only offers a ToolTip when there's truncated text to reveal.
/// </summary>
public static class TrimTip
{
    public static readonly DependencyProperty OnlyWhenCutProperty =
        DependencyProperty.RegisterAttached("OnlyWhenCut", typeof(bool), typeof(TrimTip), new(false, OnChanged));

    public static bool GetOnlyWhenCut(DependencyObject d) => (bool)d.GetValue(OnlyWhenCutProperty);

    public static void SetOnlyWhenCut(DependencyObject d, bool value) => d.SetValue(OnlyWhenCutProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;
        // The handler is detached first, so it is never attached twice.
        element.ToolTipOpening -= OnOpening;
        if (e.NewValue is true)
            element.ToolTipOpening += OnOpening;
    }

    private static void OnOpening(object sender, ToolTipEventArgs e)
    {
        // Marking the event handled cancels the tooltip.
        if (sender is FrameworkElement el && !IsCut(el))
            e.Handled = true;
    }

    /// <summary>
    /// Any other element type returns false, so while the flag is on its tooltip never opens.
    /// </summary>
    internal static bool IsCut(FrameworkElement element) => element switch
    {
        TextBlock block => IsCut(block),
        FitText fit => fit.IsCut,
        Panel panel => panel.Children.OfType<FrameworkElement>().Any(c => c is TextBlock or FitText && IsCut(c)),
        _ => false,
    };

    private static bool IsCut(TextBlock block)
    {
        // When Text is empty, the text is read from the block's inline content instead.
        var text = block.Text.Length > 0 ? block.Text : new TextRange(block.ContentStart, block.ContentEnd).Text;
        // A block with no text, or one not yet laid out, never counts as cut.
        if (text.Length == 0 || block.ActualWidth <= 0)
            return false;

        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            block.FlowDirection,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
            block.FontSize,
            Brushes.Black, // only the measurements matter
            null,
            TextOptions.GetTextFormattingMode(block),
            VisualTreeHelper.GetDpi(block).PixelsPerDip);

        // The width is clamped to 1, so heavy padding can't give a zero or negative width.
        var width = Math.Max(1, block.ActualWidth - block.Padding.Left - block.Padding.Right);
        // Single-line text is cut only when it is wider than the room plus 0.5. For example, 100.3
        // against a width of 100 is not cut.
        if (block.TextWrapping == TextWrapping.NoWrap)
            return formatted.Width > width + 0.5;

        // Wrapped text is laid out at that width, and it counts as cut when it grows taller than
        // the room.
        formatted.MaxTextWidth = width;
        return formatted.Height > block.ActualHeight - block.Padding.Top - block.Padding.Bottom + 0.5;
    }
}
