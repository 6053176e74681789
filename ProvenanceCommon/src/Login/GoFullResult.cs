using Provenance.Common.Social;

namespace Provenance.Common.Login;

/// <summary>
///     The result of going full.
/// </summary>
public sealed record GoFullResult(int Code, string? Text, PolSocialSnapshot? Snapshot = null);
