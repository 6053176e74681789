namespace Provenance.Common.Credentials;

/// <summary>The two credential families a Provenance profile keeps in the Windows Credential Manager.</summary>
public static class CredentialTargets
{
    /// <summary>
    /// This becomes the key's first part, giving targets such as Provenance:POL:&lt;profile&gt;.
    /// </summary>
    public const string Pol = "POL";
    public const string Sea = "SEA";
}
