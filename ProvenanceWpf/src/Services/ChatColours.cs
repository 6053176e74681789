using System.Windows;
using System.Windows.Media;

namespace Provenance.Wpf.Services;

/// <summary>
/// A viewer's chat colour turned into a brush that still reads against the UI grounds it
/// sits on.
/// </summary>
internal static class ChatColours
{
    /// <summary>
    /// The viewer's hex against the grounds the resources hold right now. On a dark ground the
    /// lightness is floored and then raised a little at a time until the colour reaches 4.5:1
    /// against every ground; on a light ground it is stepped toward black until it does.
    /// </summary>
    internal static SolidColorBrush LineBrush(uint argb) => LineBrush(argb, Grounds());

    /// <summary>The chat and status grounds the resource dictionaries hold right now.</summary>
    internal static Color[] Grounds()
        => new[] { "Bg.Base", "Surface.1", "Surface.2" }
            .Select(k => Application.Current?.TryFindResource(k) as SolidColorBrush)
            .OfType<SolidColorBrush>().Select(b => b.Color).ToArray();

    /// <summary>Every reads-against rule, over an explicit set of grounds — the testable core.</summary>
    internal static SolidColorBrush LineBrush(uint argb, IReadOnlyList<Color> grounds)
    {
        // Measured by mean luminance, not by which key was found, which a theme is free to rename.
        var light = grounds.Count > 0
            && grounds.Average(c => (c.R + c.G + c.B) / (3d * byte.MaxValue)) > 0.5;

        // The *worst* ground, not only the background: a colour that clears 4.5:1 on one
        // ground may not on another.
        double Worst(Color c) => grounds.Count == 0 ? 21 : grounds.Min(gr => Contrast(c, gr));

        // The alpha byte is dropped and the brush is built fully opaque. With no grounds, Worst
        // reports 21, so neither loop runs and only the dark floor applies.
        var hsl = Hsl.Of(argb);
        if (!light)
        {
            // On a dark ground, lightness 0.3 is raised to 0.68 and saturation 0.8 becomes 0.88.
            // Saturation is capped at 1.
            hsl = hsl with { L = Math.Max(hsl.L, 0.68), S = Math.Min(1, hsl.S * 1.1) };
        }
        var colour = hsl.ToColor();
        // At most about 50 steps of 0.02. L may end slightly below 0, and ToColor clamps it to
        // black.
        while (light && Worst(colour) < 4.5 && hsl.L > 0)
        {
            colour = (hsl = hsl with { L = hsl.L - 0.02 }).ToColor();
        }
        // L may end slightly above 1, and ToColor clamps it to white.
        while (!light && Worst(colour) < 4.5 && hsl.L < 1)
        {
            colour = (hsl = hsl with { L = hsl.L + 0.02 }).ToColor();
        }
        var brush = new SolidColorBrush(colour);
        // A frozen brush can't change and can be used from other threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>WCAG contrast ratio between two colours.</summary>
    internal static double Contrast(Color a, Color b)
    {
        static double Lum(Color c) =>
            0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        static double Ch(byte v)
        {
            double s = v / 255.0;
            return s <= 0.03928
                ? s / 12.92
                : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        var (x, y) = (Lum(a), Lum(b));
        // The 0.05 added to each side bounds the ratio to 1–21. White against black gives 1.05 /
        // 0.05 = 21.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    /// <summary>An sRGB hue/saturation/lightness triple, each in 0–1.</summary>
    private readonly record struct Hsl(double H, double S, double L)
    {
        internal static Hsl Of(uint argb)
        {
            double R = (argb >> 16 & 0xff) / 255.0, G = (argb >> 8 & 0xff) / 255.0, B = (argb & 0xff) / 255.0;
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            double l = (max + min) / 2, h = 0, s = 0;
            if (max > min)
            {
                double d = max - min;
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                // The + 6 keeps hue non-negative when red is highest and blue exceeds green.
                h = max == R ? (G - B) / d + (G < B ? 6 : 0)
                    : max == G ? (B - R) / d + 2 : (R - G) / d + 4;
                h /= 6;
            }
            return new(h, s, l);
        }

        internal Color ToColor()
        {
            static byte C(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
            if (S == 0) return Color.FromRgb(C(L), C(L), C(L));
            double q = L < 0.5 ? L * (1 + S) : L + S - L * S, p = 2 * L - q;
            static double Channel(double p, double q, double t)
            {
                // H ± 1/3 can fall outside 0–1, so t is wrapped back into that range first.
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                return t < 1.0 / 6 ? p + (q - p) * 6 * t
                    : t < 0.5 ? q
                    : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            }
            return Color.FromRgb(C(Channel(p, q, H + 1.0 / 3)), C(Channel(p, q, H)), C(Channel(p, q, H - 1.0 / 3)));
        }
    }
}
