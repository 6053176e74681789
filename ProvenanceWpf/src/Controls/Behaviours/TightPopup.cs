using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Puts a given template on a MaterialDesign ComboBox's drop-down: the ComboBoxPopup named
/// PART_Popup gets it as its ClassicContentTemplate, and the popup's current content gets it too.
/// </summary>
public static class TightPopup
{
    public static readonly DependencyProperty TemplateProperty =
        DependencyProperty.RegisterAttached("Template", typeof(ControlTemplate), typeof(TightPopup),
            new PropertyMetadata(null, OnChanged));

    public static ControlTemplate? GetTemplate(DependencyObject d) => (ControlTemplate?)d.GetValue(TemplateProperty);
    public static void SetTemplate(DependencyObject d, ControlTemplate? value) => d.SetValue(TemplateProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox combo)
            return;
        // Unhook first, so the handler is never attached twice.
        combo.Loaded -= OnLoaded;
        // Clearing the template only unhooks; a template already set on the popup stays there.
        if (e.NewValue is null)
            return;
        // Loaded fires each time the combo joins a tree again, so the template is reapplied then.
        combo.Loaded += OnLoaded;

        // Already in a tree: Loaded won't fire again.
        if (combo.IsLoaded)
            Apply(combo);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Apply((ComboBox)sender);

    private static void Apply(ComboBox combo)
    {
        if (GetTemplate(combo) is not { } template)
            return;

        // Builds the control template now, so that PART_Popup can be found.
        combo.ApplyTemplate();
        // Under any other template, or with no popup of that type, nothing changes.
        if (combo.Template?.FindName("PART_Popup", combo) is not ComboBoxPopup popup)
            return;

        popup.ClassicContentTemplate = template;

        // The popup's content may already exist; it gets the template as well.
        if (popup.Child is ContentControl content)
            content.Template = template;
    }
}
