using System.Security.Cryptography;
using System.Text;
using Provenance.Common.Credentials;
using Provenance.Common.Settings;

namespace Provenance.Common.Login;

/// <summary>
/// Per-account count of typed passwords the servers refused, and the last
/// word on a locked account. The count is keyed by the account name HMAC'd
/// with the machine's credential key - settings must not keep readable account
/// names - and lives in settings so it survives a restart of the client.
/// </summary>
public sealed class RefusedPasswords(ISettingsService settings, Func<byte[]> key)
{
    /// <summary>
    /// Uses the machine's credential key in use.
    /// </summary>
    public RefusedPasswords(ISettingsService settings)
        : this(settings, CredentialKey.InUse) { }

    public int Count(string polId) =>
        settings.Current.PasswordRefusals.GetValueOrDefault(NameOf(polId));

    public void Add(string polId) => Change(polId, n => n + 1);

    /// <summary>Records the verdict that ends an account's run - locked.</summary>
    public void MarkLocked(string polId) => Change(polId, n => Math.Max(n, 3));

    public void Clear(string polId)
    {
        var name = NameOf(polId);
        // Skips a settings save when there is nothing to remove.
        if (settings.Current.PasswordRefusals.ContainsKey(name))
            settings.SaveChange(s => s.PasswordRefusals.Remove(name));
    }

    private void Change(string polId, Func<int, int> to)
    {
        var name = NameOf(polId);
        // Read and written inside the same change, so the new count builds on the stored one.
        settings.SaveChange(s => s.PasswordRefusals[name] = to(s.PasswordRefusals.GetValueOrDefault(name)));
    }

    private string NameOf(string polId)
    {
        // The bytes are wiped after use, so key must hand out an array the caller may zero.
        var bytes = key();
        try
        {
            // Trimmed and upper-cased, so " abc" and "ABC" share a count. The first 16 of the 32
            // HMAC bytes give a 32-character lower-case hex name.
            return Convert.ToHexString(
                    HMACSHA256.HashData(bytes, Encoding.UTF8.GetBytes(polId.Trim().ToUpperInvariant())), 0, 16)
                .ToLowerInvariant();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
