namespace Provenance.Common.Social;

/// <summary>The geometry of the badge mark: a <see cref="ViewWidth"/> x <see cref="ViewHeight"/> view whose
/// layout is scaled to a given diameter.</summary>
public static class XiBadgeGeometry
{
    public const double ViewWidth = 40, ViewHeight = 20;

    public const double BodyTop = 1;

    public const double Corner = 4.2;

    public const double LettersLeft = 18.92;

    public const double WidthOfDiameter = 0.64;
    public const double LeftOfDiameter = 0.62;

    /// <summary>Scale per unit of diameter.</summary>
    private const double Unit = 0.016;

    public const double FrameLeft = -11.7, FrameWidth = 51.7;

    public const double FrameBodyLeft = 0;

    /// <summary>Placement of the layer, scaled by <c>diameter * Unit</c>.</summary>
    public readonly record struct Layout(double Left, double Top, double Width, double Height);

    /// <summary>
    /// For a diameter of 100, x is 1.6. That gives Left = 50 - 4.2 * 1.6 = 43.28, Top = -1.6, Width
    /// = 82.72 and Height = 32. Top is negative, so the layer starts above the origin.
    /// </summary>
    public static Layout For(double diameter)
    {
        var x = diameter * Unit;
        return new Layout(
            Left: diameter / 2 - Corner * x,
            Top: (FrameBodyLeft - BodyTop) * x,
            Width: FrameWidth * x,
            Height: ViewHeight * x);
    }
}
