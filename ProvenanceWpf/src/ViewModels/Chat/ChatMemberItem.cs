namespace Provenance.Wpf.ViewModels.Chat;

/// <summary>
/// One member of the room panel. <see cref="Note"/> flattens the
/// member's status into a short badge string.
/// </summary>
public sealed record ChatMemberItem(
    string Name,
    bool Me,
    bool Master,
    bool Away,
    int Key = 0)
{
    /// <summary>The small badge text shown at the right edge of the row.</summary>
    public string Note => Away ? "Away" : Me ? "You" : "";
}
