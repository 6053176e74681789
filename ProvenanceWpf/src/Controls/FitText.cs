using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Provenance.Wpf.Controls;

/// <summary>
/// Shows the long string when it fits the available width, the short
/// one otherwise. Unlike <see cref="UIElement.ClipToBounds"/> on a
/// TextBlock, which cuts glyphs into a fragment, the cut lands between
/// the two full strings.
/// </summary>
public sealed class FitText : FrameworkElement
{
    /// <summary>
    /// If even the short string is too wide, the TextBlock trims it with an ellipsis. IsCut then
    /// reports it as cut.
    /// </summary>
    private readonly TextBlock _text = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    public string? Long
    {
        get => (string?)GetValue(LongProperty);
        set => SetValue(LongProperty, value);
    }

    /// <summary>
    /// A change re-measures, which re-picks the shown text.
    /// </summary>
    public static readonly DependencyProperty LongProperty =
        DependencyProperty.Register(nameof(Long), typeof(string), typeof(FitText),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure));

    public string? Short
    {
        get => (string?)GetValue(ShortProperty);
        set => SetValue(ShortProperty, value);
    }

    /// <summary>
    /// A change re-measures, which re-picks the shown text.
    /// </summary>
    public static readonly DependencyProperty ShortProperty =
        DependencyProperty.Register(nameof(Short), typeof(string), typeof(FitText),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    /// <summary>
    /// The font and foreground properties are the text element's own, so
    /// the element styles with the same setters a TextBlock takes.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(FitText));

    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(typeof(FitText));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(FitText));

    /// <summary>
    /// The text currently shown — what a test reads instead of walking a
    /// private child.
    /// </summary>
    public string Shown => _text.Text;

    /// <summary>
    /// Whether the full text no longer fits — it shows the short one, or
    /// the shown one is wider than the element.
    /// </summary>
    public bool IsCut => Shown != (Long ?? "") || TextWidth(Shown) > ActualWidth + 0.5;

    public FitText()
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
    /// The choice happens during measure: with a width of 120, a long string 150 wide switches to
    /// the short one. An infinite width always shows the long one.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        // A null string is treated as empty.
        string full = Long ?? "";
        if (!double.IsInfinity(available.Width) &&
            TextWidth(full) > available.Width)
        {
            full = Short ?? "";
        }
        // Set before measuring, so the TextBlock's size is that of the text actually shown.
        _text.Text = full;
        _text.Measure(available);
        return _text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size final)
    {
        _text.Arrange(new Rect(final));
        return final;
    }

    /// <summary>
    /// Unwrapped width of <paramref name="text"/> at the TextBlock's own
    /// font and size — the same formatting the block itself lays out
    /// with, so the fit verdict and the rendering cannot disagree.
    /// </summary>
    private double TextWidth(string text)
    {
        // Empty text is width 0 without building a FormattedText.
        if (text.Length == 0) return 0;
        // The element's own DPI keeps the width in device-independent units at the current scale.
        var dpi = VisualTreeHelper.GetDpi(this);
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection,
            new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
            _text.FontSize,
            Brushes.Black,
            dpi.PixelsPerDip);
        // Trailing spaces count toward the width, since the TextBlock lays them out too.
        return formatted.WidthIncludingTrailingWhitespace;
    }
}
