namespace Provenance.Common.Social;

/// <summary>
/// A character's engine id pair, the (Ctsid, Ctid) the client itself uses. Ctid is not globally unique,
/// so the pair is the whole identity.
/// </summary>
public readonly record struct CharacterId(uint Ctsid, ulong Ctid)
{
    /// <summary>Text key for the pair.</summary>
    public string Key => $"{Ctsid}:{Ctid}";
}
