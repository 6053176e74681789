/*
 * An attached behaviour that makes Up, Down, PageUp and PageDown scroll a TextBoxBase instead of
 * moving its caret. Setting Enabled on the box adds or removes a PreviewKeyDown handler. In the
 * preview phase, that handler scrolls the box and marks the key handled. Other keys, and any key
 * pressed with a modifier, reach the box unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Arrow and page keys scroll a TextBox even while it has keyboard focus, instead of moving the caret.
/// Keys pressed with a modifier are left alone.
/// </summary>
public static class KeyScroll
{
    /// <summary>
    /// Defaults to false, and OnEnabledChanged runs on every change.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(KeyScroll), new(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBoxBase box)
            return;
        // The handler is removed before it is re-added, so setting true twice still leaves only
        // one handler attached.
        box.PreviewKeyDown -= OnKey;
        if ((bool)e.NewValue)
            box.PreviewKeyDown += OnKey;
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        // With Shift, Ctrl or Alt held, the key goes through untouched.
        if (Keyboard.Modifiers != ModifierKeys.None)
            return;
        var box = (TextBoxBase)sender;
        switch (e.Key)
        {
            case Key.Up:
                box.LineUp();
                break;
            case Key.Down:
                box.LineDown();
                break;
            case Key.PageUp:
                box.PageUp();
                break;
            case Key.PageDown:
                box.PageDown();
                break;
            default:
                // Other keys return before Handled is set, so the box still gets them.
                return;
        }
        // Marking the key handled keeps the box from also moving its caret.
        e.Handled = true;
    }
}
