namespace Provenance.Common.Game.Windower;

/// <summary>
/// The window sizes a Windower copy of a game is drawn with: the stated
/// dimensions and the ones the UI scale computes from them.
/// </summary>
public readonly record struct WindowerSizes(int Width, int Height, int UIWidth, int UIHeight, float UIScale)
{
    /// <param name="display">
    /// The display size to use when <paramref name="width"/> or
    /// <paramref name="height"/> is zero; the primary display when null.
    /// </param>
    public static WindowerSizes For(float uiScale, int width, int height,
        Func<(int Width, int Height)>? display = null)
    {
        // If either size is zero, both are taken from the display. For example, 0 × 900 on a 1920
        // × 1080 display becomes 1920 × 1080.
        if (width is 0 || height is 0)
        {
            (int displayWidth, int displayHeight) = (display ?? Display.PrimaryAsWindowerSeesIt)();
            width = displayWidth;
            height = displayHeight;
        }

        // For example, 1920 × 1080 at scale 1.5 gives a UI of 1280 × 720.
        int uiWidth = Truncate(width, uiScale);
        int uiHeight = Truncate(height, uiScale);
        return uiWidth > 0 && uiHeight > 0 ? new(width, height, uiWidth, uiHeight, uiScale)
            // A scale that leaves nothing to draw falls back to no scaling.
            : new(width, height, width, height, 1);
    }

    /// <summary>
    /// <paramref name="size"/> over <paramref name="scale"/>, truncated;
    /// <see cref="int.MinValue"/> when the result isn't a number or doesn't
    /// fit an int.
    /// </summary>
    internal static int Truncate(int size, float scale)
    {
        // A scale of zero gives infinity here rather than throwing, and a negative scale gives a
        // negative size. Both end in the fallback to scale 1.
        double divider = size / (double)scale;
        // Int.MinValue is never positive, so a NaN or out-of-range result always takes the
        // fallback in For.
        return double.IsNaN(divider) || divider >= int.MaxValue + 1.0 || divider <= int.MinValue - 1.0 ? int.MinValue : (int)divider;
    }
}
