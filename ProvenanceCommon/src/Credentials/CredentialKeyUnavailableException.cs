namespace Provenance.Common.Credentials;

/// <summary>
/// Raised in place of <see cref="CryptographicException"/> when the one key that
/// <see cref="ICredentialService"/> wraps saved logins under is missing or unreadable.
/// <para>
/// The distinction matters. <see cref="CryptographicException"/> after a successful
/// key load means an on-disk wrapped blob failed under this build's key; a missing or
/// damaged key file is a separate, fixable condition and must not be reported as
/// per-login re-entry.
/// </para>
/// </summary>
public sealed class CredentialKeyUnavailableException : Exception
{
    /// <summary>
    /// The message matches CredentialKey.UnavailableText word for word. The cause stays in
    /// InnerException for the log.
    /// </summary>
    public CredentialKeyUnavailableException(Exception inner)
        : base(
            "Provenance can't open the key that protects your saved login details. " +
            "Restart Provenance and try again.",
            inner)
    {
        Shown.Mark(this);
    }
}
