// Stands in for MaterialDesignThemes' HintAssist: the hint a field shows while it is empty, drawn over
// a text box, password box or combo box in its own colour, dimmed.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null, OnHintChanged));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control)
            return;
        control.Loaded -= Attach;
        control.Loaded += Attach;
        if (control.IsLoaded)
            Attach(control, null);
    }

    private static void Attach(object sender, RoutedEventArgs? e)
    {
        var control = (Control)sender;
        if (AdornerLayer.GetAdornerLayer(control) is not { } layer)
            return;
        if (layer.GetAdorners(control)?.FirstOrDefault(a => a is HintAdorner) is { } hint)
            hint.InvalidateVisual();
        else
            layer.Add(new HintAdorner(control));
    }

    private sealed class HintAdorner : Adorner
    {
        public HintAdorner(Control control) : base(control)
        {
            IsHitTestVisible = false;
            switch (control)
            {
                case TextBox box: box.TextChanged += (_, _) => InvalidateVisual(); break;
                case PasswordBox box: box.PasswordChanged += (_, _) => InvalidateVisual(); break;
                case ComboBox box: box.SelectionChanged += (_, _) => InvalidateVisual(); break;
            }
        }

        private bool Empty => AdornedElement switch
        {
            TextBox box => box.Text.Length == 0,
            PasswordBox box => box.SecurePassword.Length == 0,
            ComboBox box => box.SelectedItem is null,
            _ => false,
        };

        protected override void OnRender(DrawingContext drawing)
        {
            var control = (Control)AdornedElement;
            if (!Empty || GetHint(control)?.ToString() is not { Length: > 0 } hint)
                return;
            var text = new FormattedText(hint, CultureInfo.CurrentUICulture, control.FlowDirection,
                new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch),
                control.FontSize, control.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawing.PushOpacity(0.6);
            drawing.DrawText(text, new Point(control.BorderThickness.Left + control.Padding.Left + 2,
                Math.Max(0, (control.ActualHeight - text.Height) / 2)));
            drawing.Pop();
        }
    }
}
