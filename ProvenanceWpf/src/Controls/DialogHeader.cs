/*
 * A templated title bar whose look comes from the default style keyed to its own type; when the
 * template applies, a Button part named PART_Close is wired to close the hosting window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Controls;

/// <summary>
/// The dialogs' title bar: a templated title with a close button.
/// </summary>
public class DialogHeader : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
            typeof(DialogHeader), new PropertyMetadata(null));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    static DialogHeader()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHeader),
            new FrameworkPropertyMetadata(typeof(DialogHeader)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template's close button closes the host window.
        if (GetTemplateChild("PART_Close") is Button close)
        {
            close.Click += (_, _) =>
            {
                // The window is looked up at click time, not template time; a header outside any
                // window makes the click do nothing.
                if (Window.GetWindow(this) is { } window)
                {
                    SystemCommands.CloseWindow(window);
                }
            };
        }
    }
}
