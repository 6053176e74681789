/*
 * Draws a circular profile picture by rebuilding its whole content each time the source, diameter
 * or in-game flag changes. The picture sits in a grid clipped to a circle, and the control takes
 * the diameter as its size. When the in-game flag is on and a badge icon and layout exist, a
 * canvas holding the badge is stacked beneath that grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Provenance.Common.Social;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.Controls;

/// <summary>
/// A profile picture clipped to a circle, on the surface background.
/// <see cref="InGame"/> draws the Xi badge beneath the circle.
/// </summary>
public sealed class ProfilePictureCircle : ContentControl
{
    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public bool InGame
    {
        get => (bool)GetValue(InGameProperty);
        set => SetValue(InGameProperty, value);
    }

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ProfilePictureCircle),
            new PropertyMetadata(null, (d, _) => ((ProfilePictureCircle)d).Rebuild()));

    public static readonly DependencyProperty DiameterProperty =
        DependencyProperty.Register(nameof(Diameter), typeof(double), typeof(ProfilePictureCircle),
            new PropertyMetadata(36.0, (d, _) => ((ProfilePictureCircle)d).Rebuild()));

    public static readonly DependencyProperty InGameProperty =
        DependencyProperty.Register(nameof(InGame), typeof(bool), typeof(ProfilePictureCircle),
            new PropertyMetadata(false, (d, _) => ((ProfilePictureCircle)d).Rebuild()));

    /// <summary>
    /// The badge image, when drawn.
    /// </summary>
    internal Image? Badge { get; private set; }

    public ProfilePictureCircle()
    {
        // Never takes keyboard focus.
        Focusable = false;
        // Called directly because the property callbacks fire only on change, so the defaults (36,
        // no source, not in game) would otherwise build nothing.
        Rebuild();
    }

    private void Rebuild()
    {
        double d = Diameter;
        Width = Height = d;
        // The ellipse fits the square exactly: at the default 36 it is a circle of radius 18
        // centred at (18, 18).
        var clip = new EllipseGeometry(new Point(d / 2, d / 2), d / 2, d / 2);
        var core = new Grid
        {
            Width = d,
            Height = d,
            Clip = clip,
        };
        // A resource reference rather than a fixed brush, so the background follows a change to
        // Surface.2.
        core.SetResourceReference(Panel.BackgroundProperty, "Surface.2");
        var picture = new Image
        {
            Source = Source,
            Width = d,
            Height = d,
            Stretch = Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        core.Children.Add(picture);
        // Cleared first so Badge reads null whenever this rebuild draws no badge, even if an
        // earlier one did.
        Badge = null;
        // The badge paints under the circle; its placement comes from the
        // shared badge geometry for this diameter.
        if (InGame &&
            SvgIcons.XiBadgeTucked is { } icon &&
            XiBadgeGeometry.For(d) is { } layout)
        {
            Badge = new Image
            {
                Source = icon,
                Width = layout.Width,
                Height = layout.Height,
                Stretch = Stretch.Uniform,
            };
            Canvas.SetLeft(Badge, layout.Left);
            Canvas.SetTop(Badge, layout.Top);
            var under = new Canvas
            {
                Children = { Badge },
            };
            // Neither the canvas nor the grid clips, so the badge may reach past the d-by-d square
            // at the layout's offsets.
            Content = new Grid
            {
                Width = d,
                Height = d,
                Children = { under, core },
            };
        }
        else
        {
            Content = core;
        }
    }
}
