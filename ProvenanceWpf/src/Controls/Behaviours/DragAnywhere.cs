using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Lets a window be dragged by any point of it that is not inside a text box
/// or password box.
///
/// Attach to <see cref="Window"/>.
/// </summary>
public static class DragAnywhere
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DragAnywhere),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window) return;
        window.MouseLeftButtonDown -= OnDown;
        // The handler is always removed first, so setting true twice subscribes once and setting
        // false detaches.
        if (e.NewValue is true) window.MouseLeftButtonDown += OnDown;
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is not down, hence the state check.
        if (sender is not Window window || e.ButtonState != MouseButtonState.Pressed) return;
        if (!CanStartFrom(e.OriginalSource)) return;
        window.DragMove();
    }

    /// <summary>
    /// Whether a drag may start from the source: not from inside a text box or
    /// a password box, which keep their own mouse behaviour. The walk up follows
    /// the visual tree for visuals and the logical tree otherwise.
    /// </summary>
    internal static bool CanStartFrom(object source)
    {
        // A source that is not a DependencyObject never blocks a drag.
        var d = source as DependencyObject;
        while (d is not null)
        {
            if (d is TextBoxBase or PasswordBox) return false;
            // Text elements such as a Run are not visuals, so they are walked up through the
            // logical tree to reach their box.
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return true;
    }
}
