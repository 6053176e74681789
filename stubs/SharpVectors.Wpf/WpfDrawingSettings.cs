// Stands in for SharpVectors' WpfDrawingSettings: how an SVG file is turned into a WPF drawing.
namespace SharpVectors.Renderers.Wpf;

public sealed class WpfDrawingSettings
{
    /// <summary>Whether the drawing keeps the reader's own run-time names; this stand-in gives none either way.</summary>
    public bool IncludeRuntime { get; set; } = true;

    /// <summary>Text is drawn as geometry; this stand-in draws it so either way.</summary>
    public bool TextAsGeometry { get; set; }

    /// <summary>Moves the drawing so that the viewBox's corner is at (0,0).</summary>
    public bool EnsureViewboxPosition { get; set; } = true;

    /// <summary>Makes the drawing at least as big as the viewBox, with a transparent rectangle filling it.</summary>
    public bool EnsureViewboxSize { get; set; }
}
