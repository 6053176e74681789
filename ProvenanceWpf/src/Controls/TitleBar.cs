using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;

namespace Provenance.Wpf.Controls;

/// The in-window title bar of a borderless window: the logo, the title, and the maximise
/// and close buttons of its template, which the bar wires to the window it sits in.
public class TitleBar : ContentControl
{
    // The bar's template and colours, one dictionary for every bar.
    private static readonly ResourceDictionary BarResources = new() { Source = new Uri("/Provenance;component/Themes/TitleBar.xaml", UriKind.Relative) };

    // The crystal glyph, loaded once and frozen - every bar shares it.
    private static ImageSource? _crystal;

    private Window? _window;

    /// <summary>
    /// A new title is shown again at once, uppercased if UpperCase is on.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null, (d, _) => ((TitleBar)d).ShowTitle()));

    public static readonly DependencyProperty IconProperty = Register(nameof(Icon), typeof(ImageSource), null);
    public static readonly DependencyProperty TitleSizeProperty = Register(nameof(TitleSize), typeof(double), (double)13);
    public static readonly DependencyProperty DimTitleProperty = Register(nameof(DimTitle), typeof(bool), true);
    public static readonly DependencyProperty GlyphSizeProperty = Register(nameof(GlyphSize), typeof(double), (double)17);
    public static readonly DependencyProperty ShowMaximiseProperty = Register(nameof(ShowMaximise), typeof(bool), false);
    public static readonly DependencyProperty ShowCloseProperty = Register(nameof(ShowClose), typeof(bool), true);
    public static readonly DependencyProperty CloseToolTipProperty = Register(nameof(CloseToolTip), typeof(string), null);
    public static readonly DependencyProperty CloseNameProperty = Register(nameof(CloseName), typeof(string), "Close");

    // The shown title's case, shown again as it changes.
    public static readonly DependencyProperty UpperCaseProperty = DependencyProperty.Register(
        nameof(UpperCase), typeof(bool), typeof(TitleBar), new PropertyMetadata(true, (d, _) => ((TitleBar)d).ShowTitle()));

    // What the bar shows: the Title, in uppercase unless UpperCase is off.
    private static readonly DependencyPropertyKey ShownTitleKey = DependencyProperty.RegisterReadOnly(
        nameof(ShownTitle), typeof(string), typeof(TitleBar), new PropertyMetadata(null));

    /// <summary>
    /// Read-only outside the bar: only ShowTitle sets it, through the key.
    /// </summary>
    public static readonly DependencyProperty ShownTitleProperty = ShownTitleKey.DependencyProperty;

    // For the maximise glyph: the one that restores is worth knowing.
    private static readonly DependencyPropertyKey IsMaximisedKey = DependencyProperty.RegisterReadOnly(
        nameof(IsMaximised), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));

    public static readonly DependencyProperty IsMaximisedProperty = IsMaximisedKey.DependencyProperty;

    /// <summary>
    /// The bar's default style is looked up by the TitleBar type instead of by ContentControl's.
    /// </summary>
    static TitleBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public TitleBar()
    {
        // The same static dictionary instance is merged into every bar's resources.
        Resources.MergedDictionaries.Add(BarResources);

        // Only the first bar loads the image; later bars reuse the frozen one.
        if (_crystal is null)
        {
            var crystal = new BitmapImage(new Uri("pack://application:,,,/Assets/provenance-256.png"));
            crystal.Freeze();
            _crystal = crystal;
        }

        // This is a local value, so an Icon set on the bar afterwards, in XAML or code, replaces
        // it.
        Icon = _crystal;

        // A heading gives way before the buttons do; without this the buttons truncate instead.
        SizeChanged += (_, _) => FitTitle();
    }

    private void ShowTitle()
    {
        // The case change uses the current culture, so the same title can uppercase differently
        // from one culture to another. A null Title stays null and shows nothing.
        var text = UpperCase ? Title?.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : Title;
        SetValue(ShownTitleKey, text);

        // The window's own title follows what the bar shows, so the taskbar reads the same;
        // a title that already matches is left alone.
        if (_window is { } window && !string.IsNullOrEmpty(text) && window.Title != text)
        {
            // The bar's Title is bound to this window title, so this write comes back through the
            // binding. The equality check above is what ends that round trip.
            window.Title = text;
        }
    }

    // Caps the title so that it leaves room for the buttons and for content aligned right.
    private void FitTitle()
    {
        // SizeChanged can fire before the template is applied. The title is fitted again from
        // OnApplyTemplate.
        if (GetTemplateChild("TitleText") is not TextBlock title)
        {
            return;
        }

        // Each shown button takes 22 + 22 from the title's room; a hidden one takes none.
        var buttons = (ShowClose ? 22 + 22 : 0) + (ShowMaximise ? 22 + 22 : 0);

        // Content aligned right takes its width and its margins from the title's room.
        double sized;
        sized = Content is FrameworkElement extra && extra.HorizontalAlignment == System.Windows.HorizontalAlignment.Right
            ? extra.DesiredSize.Width + extra.Margin.Left + extra.Margin.Right
            : 0;

        // Example: a bar 400 wide with only the close button and no right-aligned content gives
        // 400 - 12 - 28 - 44 - 12 = 304. The title never gets less than 60, even when the bar is
        // narrower than the sum.
        title.MaxWidth = Math.Max(60, ActualWidth - 12 - 28 - buttons - sized - 12);
    }

    /// <summary>
    /// There is no change callback, so changing one of these neither refits nor re-shows the title.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? value) =>
        DependencyProperty.Register(name, type, typeof(TitleBar), new PropertyMetadata(value));

    /// The title shown in the bar - the window's title, normally.
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// The crystal glyph in the bar.
    public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// Whether the title shown in the bar is the window's <see cref="Title"/> in uppercase.
    public bool UpperCase { get => (bool)GetValue(UpperCaseProperty); set => SetValue(UpperCaseProperty, value); }

    /// What the bar actually shows - the <see cref="Title"/>, in uppercase unless
    /// <see cref="UpperCase"/> is off.
    public string ShownTitle => (string)GetValue(ShownTitleProperty);

    /// The title's size, in device-independent pixels.
    public double TitleSize { get => (double)GetValue(TitleSizeProperty); set => SetValue(TitleSizeProperty, value); }

    /// Whether the title is dimmed.
    public bool DimTitle { get => (bool)GetValue(DimTitleProperty); set => SetValue(DimTitleProperty, value); }

    /// The glyph's size, in device-independent pixels.
    public double GlyphSize { get => (double)GetValue(GlyphSizeProperty); set => SetValue(GlyphSizeProperty, value); }
    /// <summary>
    /// Whether the maximise button shows. It is off by default, unlike the close button.
    /// </summary>
    public bool ShowMaximise { get => (bool)GetValue(ShowMaximiseProperty); set => SetValue(ShowMaximiseProperty, value); }

    /// Whether the close button shows.
    public bool ShowClose { get => (bool)GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }

    /// The close button's tooltip.
    public string? CloseToolTip { get => (string?)GetValue(CloseToolTipProperty); set => SetValue(CloseToolTipProperty, value); }

    /// The close button's name.
    public string CloseName { get => (string)GetValue(CloseNameProperty); set => SetValue(CloseNameProperty, value); }
    /// <summary>
    /// True while the window is maximised. It stays false until the template is applied inside a
    /// window.
    /// </summary>
    public bool IsMaximised => (bool)GetValue(IsMaximisedProperty);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // A bar that is not yet inside a window finds none here. The binding and the button wiring
        // below are then skipped.
        _window = Window.GetWindow(this);

        // The bar shows the title it already has until the binding below takes over.
        ShowTitle();

        // Content that changes size changes the title's room.
        if (Content is FrameworkElement content)
        {
            content.SizeChanged += (_, _) => FitTitle();
        }

        FitTitle();

        // The bar follows the window's title, unless it was given a title of its own.
        if (_window is { } window)
        {
            // A title set on the bar, in XAML or code, is a local value and is kept. A binding
            // already set here is also a local value, so it is not made twice.
            if (ReadLocalValue(TitleProperty) == DependencyProperty.UnsetValue)
            {
                SetBinding(TitleProperty, new System.Windows.Data.Binding(nameof(Title)) { Source = window });
            }

            // StateChanged only reports changes, so the current state is read once here.
            SetValue(IsMaximisedKey, window.WindowState == WindowState.Maximized);
            window.StateChanged += (_, _) => SetValue(IsMaximisedKey, window.WindowState == WindowState.Maximized);

            if (GetTemplateChild("PART_Close") is Button close)
            {
                // Closes through the system command, the same way the window's system menu closes
                // it.
                close.Click += (_, _) => SystemCommands.CloseWindow(window);
            }

            if (GetTemplateChild("PART_Maximise") is Button maximise)
            {
                maximise.Click += (_, _) =>
                {
                    // The state is read at click time, so the same button restores a maximised
                    // window and maximises one in any other state.
                    if (window.WindowState == WindowState.Maximized)
                    {
                        SystemCommands.RestoreWindow(window);
                    }
                    else
                    {
                        SystemCommands.MaximizeWindow(window);
                    }
                };
            }
        }
    }
}
