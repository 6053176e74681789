using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Provenance.Wpf.Controls;

/// <summary>
/// The common chrome for every themed window: the card margin, the
/// rounded or square card corners, the native frame, a height clamp to
/// the work area, Escape-to-close, and tracking of the owner's closing.
/// </summary>
public class AppWindow : Window
{
    /// <summary>
    /// The card's margin inside the transparent window — the room around
    /// the card. A <see cref="DependencyProperty"/> for XAML, defaulted
    /// at <b>14</b> device-independent pixels.
    /// </summary>
    public static readonly DependencyProperty CardMarginProperty =
        DependencyProperty.Register(
            nameof(CardMargin), typeof(Thickness), typeof(AppWindow),
            new PropertyMetadata(new Thickness(14)));

    /// <summary>
    /// The card's margin inside the transparent window.
    /// </summary>
    public Thickness CardMargin
    {
        get => (Thickness)GetValue(CardMarginProperty);
        set => SetValue(CardMarginProperty, value);
    }

    /// <summary>
    /// Whether the window uses the wide shadow. False by default.
    /// </summary>
    public bool WideShadow
    {
        get => (bool)GetValue(WideShadowProperty);
        set => SetValue(WideShadowProperty, value);
    }

    public static readonly DependencyProperty WideShadowProperty =
        DependencyProperty.Register(
            nameof(WideShadow), typeof(bool), typeof(AppWindow), new PropertyMetadata(false));

    /// <summary>
    /// Every window derived from this one takes AppWindow's style in Themes/Generic.xaml.
    /// </summary>
    static AppWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AppWindow), new FrameworkPropertyMetadata(typeof(AppWindow)));
    }

    /// <summary>
    /// Set once the owner window has started closing.
    /// </summary>
    protected bool OwnerClosing { get; private set; }

    /// <summary>
    /// Whether Escape closes the window.
    /// </summary>
    public bool CloseOnEscape { get; set; } = true;

    /// <summary>
    /// The owner's Closing is hooked on Loaded and unhooked on Closed, so Owner is read at those
    /// two moments only. An owner assigned after Loaded is never tracked. ShowDialogOver assigns it
    /// before ShowDialog, so it is in place by then.
    /// </summary>
    public AppWindow()
    {
        Loaded += (_, _) =>
        {
            if (Owner != null)
            {
                Owner.Closing += OnOwnerClosing;
            }
        };

        Closed += (_, _) =>
        {
            if (Owner != null)
            {
                Owner.Closing -= OnOwnerClosing;
            }
        };
    }

    // The working-area clamp runs before the native frame is applied, so
    // the window is born snug on short screens instead of being born tall
    // and resized a moment later.

    /// <summary>
    /// The work-area height the window heights clamp to — the work area
    /// by default; replaceable by the application.
    /// </summary>
    internal static Func<double> WorkAreaHeight { get; set; } =
        () => SystemParameters.WorkArea.Height;

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // MinHeight is clamped as well, because WPF lets MinHeight win over MaxHeight and Height.
        // An unclamped minimum would still force the window taller than the screen. Example: with
        // a 1040 work area, Height 1200 and MinHeight 1100 both become 1040.
        double limit = WorkAreaHeight();
        if (MinHeight > limit) MinHeight = limit;
        if (MaxHeight > limit) MaxHeight = limit;
        if (Height > limit) Height = limit;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template's Card border is squared only when WindowFrame.Rounded is false. A template
        // without a Border named Card keeps its own corners.
        if (!WindowFrame.Rounded && GetTemplateChild("Card") is System.Windows.Controls.Border square)
        {
            square.CornerRadius = new CornerRadius(0);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowFrame.Apply(this);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The key is marked handled only when OnEscape reports it handled. Otherwise Escape keeps
        // routing.
        if (e.Key == Key.Escape && CloseOnEscape && OnEscape())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The Escape verdict — close. A window that handles Escape itself
    /// overrides this and reports whether it handled the key.
    /// </summary>
    protected virtual bool OnEscape()
    {
        Close();
        return true;
    }

    /// <summary>
    /// Show as a dialog over <paramref name="owner"/>: owned by it when
    /// the owner is on screen, centered on the screen when it is hidden
    /// or absent. Returns the dialog result.
    /// </summary>
    public bool? ShowDialogOver(Window? owner)
    {
        // A hidden owner is not made the owner, so the owner-closing tracking never starts for
        // this dialog.
        if (owner is { IsVisible: true })
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return ShowDialog();
    }

    /// <summary>
    /// Set on every Closing of the owner and never cleared, even when a handler cancels that close.
    /// </summary>
    private void OnOwnerClosing(object? sender, CancelEventArgs e)
    {
        OwnerClosing = true;
    }
}
