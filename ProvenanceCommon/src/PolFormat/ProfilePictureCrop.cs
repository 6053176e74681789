namespace Provenance.Common.PolFormat;

/// <summary>
/// Where, within one picture's 64x96 cell of its sheet, the circle worth showing lives. The cells have
/// no fixed framing, so each one is cut on its own.
/// </summary>
/// <param name="Cx">The face's middle, in the cell's own pixels; may lie outside it.</param>
/// <param name="Cy">The face's middle, in the cell's own pixels; may lie outside it.</param>
/// <param name="Diameter">Across the face, in pixels.</param>
public sealed record ProfilePictureCrop(double Cx, double Cy, double Diameter)
{
    /// <summary>The cut for a set the table doesn't know.</summary>
    public static readonly ProfilePictureCrop Default = new(32, 44.8, 64);

    /// <summary>The cut for a set; <paramref name="table"/> stands in for the shipped table.</summary>
    public static ProfilePictureCrop For(string setKey, IReadOnlyDictionary<string, ProfilePictureCrop>? table = null) =>
        (table ?? ProfilePictureCropTable.Crops).TryGetValue(setKey, out var crop) ? crop : Default;

    /// <summary>A square cut, placed inside a rectangle of the sheet.</summary>
    public sealed record Region(double X, double Y, double Size);

    /// <summary>
    /// The cut, held inside <paramref name="width"/> x <paramref name="height"/>: keeping the whole
    /// circle is the aim, the centre second. Null when there's no cut at all.
    /// </summary>
    public Region? Within(double left, double top, double width, double height)
    {
        // Capping at the rectangle's shorter side keeps the circle inside it: the Default cut in a
        // 64x96 rectangle at 0,0 gives d = 64, x = 32 and y = 44.8, so the region is (0, 12.8,
        // 64).
        var d = Math.Min(Diameter, Math.Min(width, height));
        // Written as !(d > 0) so that a NaN size returns null along with zero and negative sizes.
        if (!(d > 0)) return null;
        var half = d / 2;
        // Since d never exceeds width or height, the lower bound never passes the upper one and
        // Clamp cannot throw. A centre outside the rectangle ends up against its nearer edge.
        var x = Math.Clamp(left + Cx, left + half, left + width - half);
        var y = Math.Clamp(top + Cy, top + half, top + height - half);
        return new Region(x - half, y - half, d);
    }
}
