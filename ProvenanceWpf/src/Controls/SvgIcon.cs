using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.Controls;

/// The primary icon control.
public sealed class SvgIcon : Grid
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(SvgIcon),
        new PropertyMetadata("", (d, _) => ((SvgIcon)d).Refresh()));

    public static readonly DependencyProperty IconFileProperty = DependencyProperty.Register(
        nameof(IconFile), typeof(string), typeof(SvgIcon),
        new PropertyMetadata("", (d, _) => ((SvgIcon)d).Refresh()));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, _) => ((SvgIcon)d).Refresh()));

    public static readonly DependencyProperty FlatProperty = DependencyProperty.Register(
        nameof(Flat), typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, _) => ((SvgIcon)d).Refresh()));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, _) => ((SvgIcon)d).Refresh()));

    /// <summary>
    /// Inherited like a text foreground. Tinted assets have the colour baked into the image, so any
    /// change must rebuild the face.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(SvgIcon),
        new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits,
            (d, _) => ((SvgIcon)d).Refresh()));

    /// Mirrored from the hosting button rather than read from it: the button
    /// carries the cue itself, so the cue and the face always agree.
    internal static readonly DependencyProperty HoverProperty = DependencyProperty.Register(
        "Hover", typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, _) => ((SvgIcon)d).Refresh()));

    /// <summary>
    /// Focus counts the same as hover: Refresh passes hover || focused to Resolve as "selected".
    /// </summary>
    internal static readonly DependencyProperty FocusedProperty = DependencyProperty.Register(
        "Focused", typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, _) => ((SvgIcon)d).Refresh()));

    /// <summary>
    /// Press goes through OnPressed rather than straight to Refresh, because it also starts the
    /// settle timer.
    /// </summary>
    internal static readonly DependencyProperty PressedProperty = DependencyProperty.Register(
        "Pressed", typeof(bool), typeof(SvgIcon),
        new PropertyMetadata(false, (d, e) => ((SvgIcon)d).OnPressed((bool)e.NewValue)));

    /// How long the press flash holds before the disc settles back.
    public static readonly TimeSpan TransitionTime = TimeSpan.FromMilliseconds(120);

    private readonly DispatcherTimer _settle;
    /// <summary>
    /// True only between a press and the timer tick, or until the release if that comes first.
    /// </summary>
    private bool _settling;
    /// <summary>
    /// Set once a hosting button is found and never cleared. It is a plain field, so changing it
    /// needs an explicit Refresh.
    /// </summary>
    private bool _onButton;

    private readonly Ellipse _disc = new();
    private readonly Ellipse _press = new() { Opacity = 0.5 };
    private readonly Ellipse _light = new() { Fill = Brushes.White };
    private readonly Ellipse _edge = new() { Stroke = Brushes.White };
    private readonly Image _assetIcon = new()
    {
        Stretch = Stretch.Uniform,
        RenderTransformOrigin = new Point(0.5, 0.5),
    };

    /// <summary>
    /// Defaults are set through metadata, so a Width or Height given on the element still wins over
    /// 20.
    /// </summary>
    static SvgIcon()
    {
        // An SVG with no size of its own measures zero, so a bare one would not
        // show where it is put.
        WidthProperty.OverrideMetadata(typeof(SvgIcon),
            new FrameworkPropertyMetadata(20d));
        HeightProperty.OverrideMetadata(typeof(SvgIcon),
            new FrameworkPropertyMetadata(20d));
        VerticalAlignmentProperty.OverrideMetadata(typeof(SvgIcon),
            new FrameworkPropertyMetadata(VerticalAlignment.Center));
    }

    public SvgIcon()
    {
        _press.SetResourceReference(Shape.FillProperty, "Btn.Fill.Press");
        // The order of adding sets the z-order: disc, press field, light, rim, then the asset on
        // top of all four.
        foreach (var shape in new[] { _disc, _press, _light, _edge })
        {
            shape.HorizontalAlignment = HorizontalAlignment.Center;
            shape.VerticalAlignment = VerticalAlignment.Center;
            shape.Visibility = Visibility.Collapsed;
            shape.IsHitTestVisible = false;   // the hosting button is the hit target
            Children.Add(shape);
        }
        Children.Add(_assetIcon);
        // The automation name lives on the control, but the visible element is the inner image, so
        // the name is copied onto it.
        _assetIcon.SetBinding(AutomationProperties.NameProperty, new Binding("(AutomationProperties.Name)") { Source = this });

        SizeChanged += (_, _) => SizeDisc();

        // A single-shot timer in practice: the tick stops it and ends the Transition state.
        _settle = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TransitionTime };
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            _settling = false;
            Refresh();
        };
        // The button can only be found once the element is in a tree. Loaded can fire again after
        // reparenting; FollowButton's binding check stops a second hook-up.
        Loaded += (_, _) => FollowButton();
    }

    public ImageSource? Source => _assetIcon.Source;

    internal bool HasDisc => _disc.Visibility == Visibility.Visible;

    internal Brush DiscFill => _disc.Fill;

    internal double DiscSize => _disc.Width;

    internal double AssetIconScale => _assetIcon.RenderTransform is ScaleTransform scale ? scale.ScaleX : 1;

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }
    public string IconFile
    {
        get => (string)GetValue(IconFileProperty);
        set => SetValue(IconFileProperty, value);
    }
    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }
    public bool Flat
    {
        get => (bool)GetValue(FlatProperty);
        set => SetValue(FlatProperty, value);
    }
    /// Renders the solid asset. Flat uses it for an always-solid icon; otherwise
    /// interaction promotes the control to solid and restores the outline.
    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }
    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public IconState State { get; private set; }

    /// The single mapping from interaction to what the asset and its backing disc show.
    public static IconState Resolve(bool selected, bool pressed, bool settling, bool open)
    {
        // Unpressed, an open dialog beats hover or focus. A press beats an open dialog: Transition
        // for the first 120ms, then Active.
        if (!pressed)
        {
            if (open) { return IconState.Active; }
            return selected ? IconState.Selected : IconState.Idle;
        }
        return settling ? IconState.Transition : IconState.Active;
    }

    /// Holds the icon found under `button` in its Active state while `dialog` runs.
    /// No-op if given anything that holds no SVG icon.
    public static void OpenWhile(object button, Action dialog)
    {
        // A non-DependencyObject or a tree holding no SvgIcon still runs the dialog, just without
        // the Active face.
        var icon = (button as DependencyObject) is { } d ? Find(d) : null;
        if (icon is not null)
        {
            icon.IsOpen = true;
        }

        // The finally releases Active even if the dialog throws, so the icon never stays stuck
        // open.
        try
        {
            dialog();
        }
        finally
        {
            if (icon is not null)
            {
                icon.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// Depth-first through the logical tree. It returns the first SvgIcon found, including the root
    /// itself.
    /// </summary>
    private static SvgIcon? Find(DependencyObject root)
    {
        if (root is SvgIcon icon)
        {
            return icon;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (Find(child) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// Hosted in a `ButtonBase` (the common case — the button decides hover, press and
    /// focus): mirror its `IsMouseOver` and `IsPressed` rather than listening to the mouse
    /// here.
    private void FollowButton()
    {
        // Flat icons never mirror a button. An existing Hover binding means this already ran on an
        // earlier Loaded.
        if (Flat || BindingOperations.IsDataBound(this, HoverProperty))
        {
            return;
        }

        DependencyObject? o = this;
        while (o is not null and not ButtonBase)
        {
            // The visual parent is preferred; the logical parent covers elements that have no
            // visual parent.
            o = VisualTreeHelper.GetParent(o) ?? LogicalTreeHelper.GetParent(o);
        }
        if (o is not ButtonBase button)
        {
            return;
        }

        _onButton = true;
        SetBinding(HoverProperty, new Binding("IsMouseOver") { Source = button });
        // Focus follows the button's FocusCue.Shown value, not its keyboard focus, so the face
        // lights only when that cue shows.
        SetBinding(FocusedProperty, new Binding { Path = new PropertyPath(Behaviours.FocusCue.ShownProperty), Source = button });
        SetBinding(PressedProperty, new Binding("IsPressed") { Source = button });
        Refresh();
    }

    private void OnPressed(bool pressed)
    {
        // Stopping first makes a repeated press restart the full 120ms. A release clears settling
        // at once.
        _settle.Stop();
        _settling = pressed;   // the cream flash is the Transition state; the glyph is unchanged
        if (pressed)
        {
            _settle.Start();   // 120ms later the disc settles back
        }
        Refresh();
    }

    private void Refresh()
    {
        State = Resolve((bool)GetValue(HoverProperty) || (bool)GetValue(FocusedProperty), (bool)GetValue(PressedProperty), _settling, IsOpen);
        // Only the tinted branches change opacity; without this reset, a Flat or file icon
        // switched back to a button glyph would keep a faded tint.
        _assetIcon.Opacity = 1;

        // An icon file takes priority over Glyph and Flat. It gets no scale and no disc layers.
        if (IconFile.Length > 0)
        {
            // A brush that is not a solid colour tints black. The brush's own opacity goes onto
            // the image, not into the colour.
            var tint = Foreground as SolidColorBrush;
            _assetIcon.Source = SvgIcons.TintedFile(IconFile, tint?.Color ?? Colors.Black);
            _assetIcon.Opacity = tint?.Opacity ?? 1;
            _assetIcon.RenderTransform = Transform.Identity;
            _disc.Visibility = _light.Visibility = _edge.Visibility = _press.Visibility = Visibility.Collapsed;
            return;
        }

        if (Flat)
        {
            var tint = Foreground as SolidColorBrush;
            _assetIcon.Source = Glyph.Length == 0 ? null : SvgIcons.Tinted(Glyph, tint?.Color ?? Colors.Black, Filled);
            _assetIcon.Opacity = tint?.Opacity ?? 1;
        }
        else
        {
            _assetIcon.Source = Glyph.Length == 0
                ? null
                : _onButton
                    ? Services.SvgIcons.ButtonGlyph(Glyph, State)
                    : Services.SvgIcons.Glyph(Glyph, State);
        }
        // A Flat icon or an empty glyph is never scaled. No transform is allocated when the scale
        // is exactly 1.
        var ownScale = Flat || Glyph.Length == 0 ? 1
            : _onButton ? Services.SvgIcons.ButtonScale(Glyph) : Services.SvgIcons.GlyphScale(Glyph);
        _assetIcon.RenderTransform = ownScale == 1 ? Transform.Identity : new ScaleTransform(ownScale, ownScale);
        // The disc, light and rim show only for a non-Flat glyph hosted on a button.
        var onHost = _onButton && !Flat && Glyph.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _disc.Visibility = _light.Visibility = _edge.Visibility = onHost;
        // The press field shows only in Transition, the first 120ms of a press.
        _press.Visibility = _onButton && !Flat && State == IconState.Transition ? Visibility.Visible : Visibility.Collapsed;

        if (!_onButton || Flat)
        {
            return;
        }

        _disc.SetResourceReference(Shape.FillProperty, State switch
        {
            IconState.Transition or IconState.Selected => "Btn.Fill.Hover",
            IconState.Active => "Btn.Icon.Active",
            _ => "Btn.Fill",
        });
        // The light is hidden entirely while Active and strongest when Selected.
        _light.Opacity = State switch
        {
            IconState.Selected => 0.32,
            IconState.Transition => 0.26,
            IconState.Active => 0,
            _ => 0.2,
        };
        _edge.Opacity = State switch
        {
            IconState.Selected => 0.65,
            IconState.Transition => 0.5,
            IconState.Active => 0.8,
            _ => 0.45,
        };
        SizeDisc();
    }

    /// The disc is the button's own surface: as big as the glyph, so the block
    /// is a uniform formation of equal squares rather than glyphs floating in a
    /// strip. Diameter is the one hit-size multiplier, applied to disc, rim,
    /// cream and press field together. Wired to SizeChanged too: that box is
    /// sized by the hosting button's template, which settles only after the
    /// first refresh.
    private void SizeDisc()
    {
        if (Glyph.Length == 0)
        {
            return;
        }
        // Before the first layout ActualWidth is 0, so the disc sizes to 0 until SizeChanged runs
        // this again. With a 20x20 box and HitScale 1, the diameter is 20 and the rim is 1 thick.
        var size = Math.Min(ActualWidth, ActualHeight) * HitScale;
        foreach (var disc in new[] { _disc, _press, _light, _edge })
        {
            disc.Width = disc.Height = size;
        }
        _edge.StrokeThickness = size / 20;
    }

    /// The disc diameter as a multiple of the icon's box.
    const double HitScale = 1;
}
