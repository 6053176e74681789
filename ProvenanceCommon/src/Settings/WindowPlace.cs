namespace Provenance.Common.Settings;

/// <summary>Where a window was last, in device-independent units.</summary>
public sealed class WindowPlace
{
    public double Left { get; set; }

    public double Top { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}
