using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Windows.Media;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// A header's text becomes the name of the control the header is for, when that
/// control has no name or label of its own. A header is the text a window puts
/// above something and exists to say what it is, so it is also what a screen
/// reader says for it.
///
/// A field's label is a different matter and is declared with
/// <see cref="AutomationProperties.LabeledBy"/>.
///
/// Attach to <see cref="HeaderedContentControl"/>; the name is given when the
/// control loads.
/// </summary>
public static class HeaderNames
{
    public static readonly DependencyProperty NamesContentProperty =
        DependencyProperty.RegisterAttached("NamesContent", typeof(bool), typeof(HeaderNames), new PropertyMetadata(false, OnChanged));

    public static bool GetNamesContent(DependencyObject d) => (bool)d.GetValue(NamesContentProperty);
    public static void SetNamesContent(DependencyObject d, bool value) => d.SetValue(NamesContentProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not HeaderedContentControl control) return;
        // Removed first so setting true twice subscribes once. Setting false only detaches, and a
        // name already given stays.
        control.Loaded -= OnLoaded;
        if (e.NewValue is true) control.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Name(sender);

    // Names the first input control of the content after the header, when the
    // header is text and the control has no accessible name or label of its own.
    internal static void Name(object sender)
    {
        // Only a non-empty string header names anything. Only content that is itself an element is
        // searched, not data shown through a template.
        if (sender is not HeaderedContentControl { Header: string header and { Length: > 0 },
                                                  Content: DependencyObject editor }) return;

        // A later load finds the name already set and keeps it, so a changed header does not
        // rename the control.
        var control = FirstControl(editor);

        // A control that already has a name, or is labelled by another element,
        // keeps what it has.
        if (control is not null
                 && AutomationProperties.GetName(control) is not { Length: > 0 }
                 && AutomationProperties.GetLabeledBy(control) is null)
            AutomationProperties.SetName(control, header);
    }

    // The first input control in the visual tree, depth first.
    private static DependencyObject? FirstControl(DependencyObject d)
    {
        // A ContentControl whose content is a string is a label, not a field, and
        // the walk does not go into it: a panel of labelled buttons would otherwise
        // name the first button rather than find the field.
        if (d is ContentControl { Content: string s } && s.Length > 0) return null;

        // The label check above runs first, so a toggle or check box with string content counts as
        // a label: it is not named, and the walk stops there.
        if (
            d is Selector or RangeBase
                or TextBoxBase or PasswordBox or ToggleButton) return d;

        // Children are searched in order, so the first field found at any depth wins and later
        // ones are not named.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            if (FirstControl(VisualTreeHelper.GetChild(d, i)) is { } control) return control;

        return null;
    }
}
