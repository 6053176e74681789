// Stands in for MaterialDesignThemes' TextFieldAssist: whether a field shows its character counter.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class TextFieldAssist
{
    public static readonly DependencyProperty CharacterCounterVisibilityProperty = DependencyProperty.RegisterAttached(
        "CharacterCounterVisibility", typeof(Visibility), typeof(TextFieldAssist),
        new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.Inherits));

    public static Visibility GetCharacterCounterVisibility(DependencyObject element)
        => (Visibility)element.GetValue(CharacterCounterVisibilityProperty);

    public static void SetCharacterCounterVisibility(DependencyObject element, Visibility value)
        => element.SetValue(CharacterCounterVisibilityProperty, value);
}
