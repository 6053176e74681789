namespace Provenance.Common.Login;

/// <summary>The result of the log-in.</summary>
public sealed record LogInResult(int Code, int? Refusal);
