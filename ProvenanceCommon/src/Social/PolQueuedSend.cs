namespace Provenance.Common.Social;

/// <summary>The host's POL handoff unit: an unrealised token plus captured state.</summary>
public sealed record PolQueuedSend(string Token, string State);
