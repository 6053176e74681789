namespace Provenance.Common.Login;

/// <summary>One account in a multi-account run.</summary>
/// <param name="ProfileId">The profile to log into.</param>
/// <param name="Name">The name shown while the run is working it out.</param>
public sealed record MultiRunAccount(string ProfileId, string Name);
