using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Provenance.Wpf.Win32;
using Drawing = System.Drawing;

namespace Provenance.Wpf.Services;

/// <summary>The badge label drawn as a red disc: over the taskbar button, and onto the tray icon.</summary>
public static class BadgePictures
{
    private static readonly Color Red = Color.FromRgb(0xE5, 0x39, 0x35);

    /// <summary>The taskbar button's overlay, 16 units square.</summary>
    public static ImageSource Overlay(string label)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Red), null, new EllipseGeometry(new Point(8, 8), 8, 8)));
        var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            label.Length > 1 ? 8 : 11, Brushes.White, 1.0);
        group.Children.Add(new GeometryDrawing(Brushes.White, null,
            text.BuildGeometry(new Point(8 - text.Width / 2, 8 - text.Height / 2))));
        var image = new DrawingImage(group);
        // Frozen, so the taskbar can take it from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>A copy of the tray icon with the badge in its lower right corner; the caller disposes it.</summary>
    internal static Drawing.Icon Tray(Drawing.Icon plain, string label)
    {
        using var bitmap = plain.ToBitmap();
        using (var g = Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var size = bitmap.Width * 0.65f;
            var disc = new Drawing.RectangleF(bitmap.Width - size, bitmap.Height - size, size, size);
            using var red = new Drawing.SolidBrush(Drawing.Color.FromArgb(Red.R, Red.G, Red.B));
            g.FillEllipse(red, disc);
            using var font = new Drawing.Font("Segoe UI", size * (label.Length > 1 ? 0.45f : 0.65f), Drawing.FontStyle.Bold, Drawing.GraphicsUnit.Pixel);
            using var centred = new Drawing.StringFormat { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center };
            g.DrawString(label, font, Drawing.Brushes.White, disc, centred);
        }
        var handle = bitmap.GetHicon();
        try
        {
            // The clone owns a copy of the handle, so the one GetHicon made can go.
            using var drawn = Drawing.Icon.FromHandle(handle);
            return (Drawing.Icon)drawn.Clone();
        }
        finally
        {
            User32.DestroyIcon(handle);
        }
    }
}
