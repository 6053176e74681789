/*
 * Declares four attached properties that views set on elements so that styles and templates can
 * trigger on them. None of them has a change callback, so they only store values.
 */
using System.Windows;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>Attached properties carrying view state for styles and templates.</summary>
public static class State
{
    /// <summary>
    /// IsError and IsCurrent both default to false.
    /// </summary>
    public static readonly DependencyProperty IsErrorProperty =
        DependencyProperty.RegisterAttached("IsError", typeof(bool), typeof(State), new PropertyMetadata(false));

    public static readonly DependencyProperty IsCurrentProperty =
        DependencyProperty.RegisterAttached("IsCurrent", typeof(bool), typeof(State), new PropertyMetadata(false));

    /// <summary>
    /// Defaults to -1 while unset, which is below any real count of zero or more, so a trigger can
    /// tell an unset count from an empty one.
    /// </summary>
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.RegisterAttached("Count", typeof(int), typeof(State), new PropertyMetadata(-1));

    /// <summary>
    /// Defaults to null, which is why GetStatus returns a nullable string.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.RegisterAttached("Status", typeof(string), typeof(State), new PropertyMetadata(null));

    public static int GetCount(DependencyObject d) => (int)d.GetValue(CountProperty);
    public static void SetCount(DependencyObject d, int value) => d.SetValue(CountProperty, value);

    public static string? GetStatus(DependencyObject d) => (string?)d.GetValue(StatusProperty);
    public static void SetStatus(DependencyObject d, string? value) => d.SetValue(StatusProperty, value);

    public static bool GetIsError(DependencyObject d) => (bool)d.GetValue(IsErrorProperty);
    public static void SetIsError(DependencyObject d, bool value) => d.SetValue(IsErrorProperty, value);

    public static bool GetIsCurrent(DependencyObject d) => (bool)d.GetValue(IsCurrentProperty);
    public static void SetIsCurrent(DependencyObject d, bool value) => d.SetValue(IsCurrentProperty, value);
}
