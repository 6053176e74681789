namespace Provenance.Common.Social;

/// <summary>A received POL token together with the state it arrived in.</summary>
/// <param name="Token">The token string.</param>
/// <param name="State">The state string as received.</param>
/// <param name="Time">The token's timestamp; <c>0</c> when not set.</param>
/// <param name="Seq">The send's tiebreak seq; <c>0</c> when not set.</param>
/// <param name="FromSlot">
/// The 0-based storage slot the token was taken from. Default <c>-1</c> ("not from a device").
/// </param>
/// <param name="ToOther">
/// Whether the token is on the transport's other side, so it is moved across the boundary.
/// Defaults to <c>false</c>.
/// </param>
public sealed record PolSendResult(
    string Token, string State, long Time = 0, long Seq = 0, int FromSlot = -1, bool ToOther = false);
