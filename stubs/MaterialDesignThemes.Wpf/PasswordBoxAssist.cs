// Stands in for MaterialDesignThemes' PasswordBoxAssist: whether a password box shows its password.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class PasswordBoxAssist
{
    public static readonly DependencyProperty IsPasswordRevealedProperty = DependencyProperty.RegisterAttached(
        "IsPasswordRevealed", typeof(bool), typeof(PasswordBoxAssist), new FrameworkPropertyMetadata(false));

    public static bool GetIsPasswordRevealed(DependencyObject element) => (bool)element.GetValue(IsPasswordRevealedProperty);

    public static void SetIsPasswordRevealed(DependencyObject element, bool value)
        => element.SetValue(IsPasswordRevealedProperty, value);
}
