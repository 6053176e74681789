namespace Provenance.Wpf.Views.Settings
{
    // Icon representations for settings appearance, used to determine which to use per page
    public record GlyphIcon(string Glyph);
    /// <summary>
    /// Kind holds names like "BellOutline", as passed in SettingsPages.
    /// </summary>
    public record MaterialIcon(string Kind);
}
