using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Which focus cues show. <see cref="FocusLook"/> decides what they look like.
/// </summary>
public static class FocusCue
{
    /// <summary>
    /// Whether the control is showing its focus, for the focus look to see.
    ///
    /// This is not <see cref="UIElement.IsKeyboardFocused"/>, which would show a
    /// cue on every click: it is true when the control got its focus from the
    /// keyboard, moving within one window, and false again once it loses focus.
    /// </summary>
    public static readonly DependencyProperty ShownProperty =
        DependencyProperty.RegisterAttached("Shown", typeof(bool), typeof(FocusCue), new PropertyMetadata(false));

    public static bool GetShown(DependencyObject d) => (bool)d.GetValue(ShownProperty);
    public static void SetShown(DependencyObject d, bool value) => d.SetValue(ShownProperty, value);

    /// <summary>
    /// Whether this style, or one it is based on, is one of the app's focus rings,
    /// which is recognised by its setter for <see cref="RingProperty"/>.
    /// </summary>
    public static bool IsRing(Style? style)
    {
        // This walks the BasedOn chain, so a style based on a ring counts as a ring.
        for (; style is not null; style = style.BasedOn)
            if (style.Setters.OfType<Setter>().Any(s => ReferenceEquals(s.Property, RingProperty))) return true;
        return false;
    }

    /// <summary>
    /// Set by the focus ring styles, so that <see cref="IsRing"/> can recognise them.
    /// </summary>
    public static readonly DependencyProperty RingProperty =
        DependencyProperty.RegisterAttached("Ring", typeof(bool), typeof(FocusCue), new PropertyMetadata(false));

    public static bool GetRing(DependencyObject d) => (bool)d.GetValue(RingProperty);
    public static void SetRing(DependencyObject d, bool value) => d.SetValue(RingProperty, value);

    /// <summary>
    /// Runs the first time any member of this class is used, so cues are tracked only from then on.
    /// Handled focus events are seen too, so a control that handles them still gets its cue set.
    /// </summary>
    static FocusCue()
    {
        EventManager.RegisterClassHandler(typeof(UIElement), Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnGot), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(UIElement), Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnLost), handledEventsToo: true);
    }

    // A new focus is shown when the last input was the keyboard and the focus
    // moved there from within the same window.
    private static void OnGot(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus events route through ancestors; only the element that actually took focus is
        // marked.
        if (sender is not UIElement next || e.NewFocus != next) return;
        SetShown(next, ShowFor(
            InputManager.Current.MostRecentInputDevice is KeyboardDevice,
            e.OldFocus as DependencyObject, next));
    }

    internal static bool ShowFor(bool lastInputWasKeyboard, DependencyObject? oldFocus, DependencyObject newFocus)
    {
        // Focus that comes from no previous element shows no cue, even after keyboard input.
        if (!lastInputWasKeyboard || oldFocus is null) return false;
        var window = Window.GetWindow(oldFocus);
        // An element outside any Window, or focus coming from another window, shows no cue.
        return window is not null && ReferenceEquals(window, Window.GetWindow(newFocus));
    }

    private static void OnLost(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only the element that lost focus is cleared, not its ancestors.
        if (sender is UIElement lost && e.OldFocus == lost) SetShown(lost, false);
    }
}
