using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Provenance.Wpf.Controls;

/// <summary>
/// Wrapped text with near-equal lines: the narrowest width that keeps
/// the wrapped height equal to its natural height — so a second line
/// never barely continues the first. The message is glued through
/// <see cref="NoBreak.Glue"/> first, so known names never wrap.
/// </summary>
public sealed class BalancedText : FrameworkElement
{
    private readonly TextBlock _text = new()
    {
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// The text to show.
    /// </summary>
    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Glued through <see cref="NoBreak.Glue"/> into the TextBlock.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(BalancedText),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                (d, e) => ((BalancedText)d)._text.Text =
                    NoBreak.Glue((string?)e.NewValue ?? "")));

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    /// <summary>
    /// Inherited by the TextBlock.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(BalancedText));

    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    /// <summary>
    /// Inherited by the TextBlock.
    /// </summary>
    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(typeof(BalancedText));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Inherited by the TextBlock.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(BalancedText));

    /// <summary>
    /// Centered by default; the caller aligns otherwise.
    /// </summary>
    static BalancedText()
    {
        HorizontalAlignmentProperty.OverrideMetadata(
            typeof(BalancedText),
            new FrameworkPropertyMetadata(HorizontalAlignment.Center));
    }

    /// <summary>
    /// The glued text, which differs from Message wherever spaces became U+00A0.
    /// </summary>
    public string Shown => _text.Text;

    public BalancedText()
    {
        AddVisualChild(_text);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _text;
    }

    /// <summary>
    /// Bisection for the narrowest width that keeps the natural height. hi starts at a width that
    /// wraps like the natural measure, so hi always passes. Ten halvings shrink the range
    /// 1024-fold: 300 starts end within about 0.3.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        _text.Measure(available);
        Size desired = _text.DesiredSize;
        // Without a finite width there is nothing to narrow against, and empty text has no width
        // to balance.
        if (double.IsInfinity(available.Width) || desired.Width <= 0)
        {
            return desired;
        }
        double lo = 0, hi = Math.Min(available.Width, desired.Width + 1);
        for (int i = 0; i < 10; i++)
        {
            double mid = (lo + hi) / 2;
            _text.Measure(new Size(mid, available.Height));
            // Half a pixel of tolerance, so rounding in the measured height does not count as an
            // extra line.
            if (_text.DesiredSize.Height <= desired.Height + 0.5)
            {
                hi = mid;
            }
            else
            {
                lo = mid;
            }
        }
        // The last measure in the loop may have been at the failing lo. Re-measuring at hi leaves
        // the TextBlock sized for the width that is reported.
        _text.Measure(new Size(hi, available.Height));
        // One unit of slack over the found width, never past the available width.
        return new Size(Math.Min(available.Width, hi + 1), _text.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _text.Arrange(new Rect(final));
        return final;
    }
}
