namespace Provenance.Common.Social;

/// <summary>A tell this game typed, read back from Pol.</summary>
public sealed record PolSentLine(
    string To, string ToKey, int ToSlot, long Time, long Seq,
    string State, string Subject, string Text, int Mid = 0)
{
    /// <summary>
    /// The "game:" prefix keeps sent keys apart from received ones. ToKey is used when non-empty,
    /// otherwise To. For example, To "Bo", empty ToKey, slot 2, Seq 5, Time 100 gives
    /// "game:Bo|2|5|100".
    /// </summary>
    public string Key => $"game:{(ToKey.Length > 0 ? ToKey : To)}|{ToSlot}|{Seq}|{Time}";

    /// <summary>Client-side only: where the send was typed to — -1 = a tell, otherwise a
    /// party slot.</summary>
    public int FromSlot { get; init; } = -1;

    /// <summary>The addressee is someone other than me.</summary>
    public bool ToOther { get; init; }
}

/// <summary>Both box indexes off one polled folder: received tells and tells typed to
/// someone else.</summary>
public sealed record PolStoredLines(
    IReadOnlyList<PolMessage> Received, IReadOnlyList<PolSentLine> Sent);
