namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// Where a character is, in one line: "Name (World) - Area", leaving out each part that isn't known.
/// </summary>
public static class PlayingText
{
    /// <returns>The line, and whether it names the character (an anonymous one shows only its world).</returns>
    public static (string Text, bool Named) For(string name, string? world, string? area)
    {
        world ??= "";
        var who = name.Length == 0 ? world : world.Length == 0 ? name : $"{name} ({world})";
        var text = string.IsNullOrEmpty(area) ? who : who.Length == 0 ? area : $"{who} - {area}";
        return (text, name.Length > 0);
    }
}
