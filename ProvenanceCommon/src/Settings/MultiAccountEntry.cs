namespace Provenance.Common.Settings;

/// <summary>One account's place in a multi-account run.</summary>
public sealed class MultiAccountEntry
{
    public string ProfileId { get; set; } = "";

    public bool Enabled { get; set; }

    /// <summary>The Windower profile or Ashita boot configuration the account starts with; null for none picked.</summary>
    public string? ThirdPartyHookProfile { get; set; }

    /// <summary>Why the account was switched off in the last run, or null.</summary>
    public string? Problem { get; set; }

    /// <summary>PlayOnline refused the account's saved details, so it stays off until they're changed.</summary>
    public bool CredentialsRefused { get; set; }
}
