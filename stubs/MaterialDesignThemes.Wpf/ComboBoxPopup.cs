// Stands in for MaterialDesignThemes' ComboBoxPopup: a combo box's drop-down, with the template its
// content is drawn with.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf;

public class ComboBoxPopup : Popup
{
    public static readonly DependencyProperty ClassicContentTemplateProperty = DependencyProperty.Register(
        nameof(ClassicContentTemplate), typeof(ControlTemplate), typeof(ComboBoxPopup), new FrameworkPropertyMetadata(null));

    public ControlTemplate? ClassicContentTemplate
    {
        get => (ControlTemplate?)GetValue(ClassicContentTemplateProperty);
        set => SetValue(ClassicContentTemplateProperty, value);
    }
}
