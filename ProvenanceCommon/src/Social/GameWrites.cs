namespace Provenance.Common.Social;

/// <summary>Which gateway tables a lease pass persists.</summary>
/// <param name="Send">The send queue.</param>
/// <param name="Status">The game-status cells.</param>
/// <param name="Edits">The edit log.</param>
public sealed record GameWrites(bool Send, bool Status, bool Edits)
{
    /// <summary>A pass persisted no gateway tables.</summary>
    public static readonly GameWrites None = new(false, false, false);
}
