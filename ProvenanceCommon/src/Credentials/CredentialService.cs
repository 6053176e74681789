using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.ExceptionServices;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Credentials;

/// <summary>
/// Saves and reads a profile's two logins, each under a target named for the profile. <br />
/// <br />
/// Settings' small, non-secret entries go through the keyless store and never touch
/// <see cref="CredentialKey"/>. The logins go through the wrapped store, which builds the cached key on first use.
/// </summary>
public sealed class CredentialService : ICredentialService
{
    /// <summary>The credential target prefixes of the two logins.</summary>
    private const string POLBaseKey = "POL";
    private const string SquareEnixBaseKey = "SEA";

    /// <summary>
    /// The keyless store: existence checks, id lookups and deletes go here and never open the key.
    /// </summary>
    private readonly WindowsCredentialStore _store;
    /// <summary>
    /// A factory, so building the service never opens the key. A key failure surfaces at the first
    /// read or save of a login.
    /// </summary>
    private readonly Func<WindowsCredentialStore> _wrapped;

    /// <summary>
    /// Latched once <see cref="HasUsableDetails"/> fails to read the store, so the Settings dialog's routine open logs the one event rather than one per open.
    /// </summary>
    private bool _unreadableLogged;

    /// <summary>Its stores: the shared keyless one and the wrapped one the profile's logins need.</summary>
    public CredentialService() : this(CredentialKey.Keyless, CredentialKey.Wrapped) {}

    /// <summary>Built over one store that serves as both the keyless and the wrapped one, for the tests.</summary>
    public CredentialService(WindowsCredentialStore store) : this(store, () => store) {}

    /// <summary>
    /// Built over both stores: the logins go to <paramref name="wrapped"/>, the settings
    /// to <paramref name="keyless"/>.
    /// </summary>
    internal CredentialService(
        WindowsCredentialStore keyless,
        Func<WindowsCredentialStore> wrapped)
    {
        ArgumentNullException.ThrowIfNull(keyless);
        ArgumentNullException.ThrowIfNull(wrapped);
        _store = keyless;
        _wrapped = wrapped;
    }

    /// <summary>
    /// The logins' store, fetched on each use.
    /// </summary>
    private WindowsCredentialStore Wrapped => _wrapped();

    /// <inheritdoc />
    public PolAccount? LoadPolAccount(string profileId)
    {
        // A blob that can't be unwrapped reads as no saved login, the same as a missing one.
        if (ReadOrNull(KeyFor(POLBaseKey, profileId)) is { } stored)
            return new PolAccount(stored.UserName, stored.Secret);

        return null;
    }

    /// <inheritdoc />
    public SquareEnixAccount? LoadSquareEnixAccount(string profileId)
    {
        if (ReadOrNull(KeyFor(SquareEnixBaseKey, profileId)) is { } stored)
            return new SquareEnixAccount(stored.UserName, stored.Secret);

        return null;
    }

    private StoredCredential? ReadOrNull(string key)
    {
        // Only CredentialUnreadableException becomes null. CredentialKeyUnavailableException from
        // opening the key still propagates, so a missing key is not mistaken for a missing login.
        try { return Wrapped.Read(key); }
        catch (CredentialUnreadableException) { return null; }
    }

    /// <inheritdoc />
    public bool HasUsableDetails(string profileId)
    {
        try
        {
            // Both logins are needed. The second check is skipped once the first fails.
            return _store.HasWrappedSecret(KeyFor(POLBaseKey, profileId))
                   && _store.HasWrappedSecret(KeyFor(SquareEnixBaseKey, profileId));
        }
        catch (Win32Exception ex)
        {
            // Logged once: the dialog's start-up asks here on every open and a
            // locked store must not write a line each time
            if (!_unreadableLogged)
                Log.Warning(ex, "Could not read the saved account details");
            // Set without a lock. The flag only limits logging, and it never resets, so later
            // failures stay silent.
            _unreadableLogged = true;
            return false;
        }
    }

    /// <inheritdoc />
    public bool HasEntries(string profileId)
        => _store.Exists(KeyFor(POLBaseKey, profileId))
           && _store.Exists(KeyFor(SquareEnixBaseKey, profileId));

    /// <inheritdoc />
    public (string? PolId, string? SquareEnixId) ReadIds(string profileId)
        => (ReadPolId(profileId), ReadId(KeyFor(SquareEnixBaseKey, profileId)));

    /// <inheritdoc />
    public string? ReadPolId(string profileId)
        => ReadId(KeyFor(POLBaseKey, profileId));

    private string? ReadId(string key)
    {
        // A missing or unreadable login gives nothing rather than an error (the id is
        // a convenience, not a secret a login depends on)
        if (!_store.Exists(key)) return null;
        // Exists is checked on the keyless store first, so an absent entry returns null without
        // opening the key.
        return ReadOrNull(key) is { } stored ? stored.UserName : null;
    }

    /// <inheritdoc />
    public void SavePolAccount(string profileId, PolAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        Wrapped.Save(
            KeyFor(POLBaseKey, profileId),
            account.PolId,
            account.Password,
            oneShot: false);
    }

    /// <inheritdoc />
    public void SaveSquareEnixAccount(string profileId, SquareEnixAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        Wrapped.Save(
            KeyFor(SquareEnixBaseKey, profileId),
            account.Username,
            account.Password,
            oneShot: false);
    }

    /// <inheritdoc />
    public void DeletePolAccount(string profileId)
        => Delete(KeyFor(POLBaseKey, profileId));

    /// <inheritdoc />
    public void DeleteSquareEnixAccount(string profileId)
        => Delete(KeyFor(SquareEnixBaseKey, profileId));

    /// <summary>
    /// Test seam: called with the credential key about to be deleted, or <see langword="null"/> in production.
    /// </summary>
    internal Action<string>? BeforeDeleteForTest { get; set; }

    /// <summary>Every login's delete goes through here, so the seam above sees them all.</summary>
    private void Delete(string key)
    {
        // The seam runs before the delete, so a seam that throws stops the delete.
        BeforeDeleteForTest?.Invoke(key);
        // Deletes go through the keyless store and never need the key.
        _store.Delete(key);
    }

    /// <inheritdoc />
    public void DeleteProfile(string profileId)
    {
        // The second delete runs even when the first throws, so one failed login does not leave
        // the other behind.
        Exception? failed = null;
        try
        {
            DeletePolAccount(profileId);
        }
        catch (Exception ex)
        {
            failed = ex;
        }

        try
        {
            DeleteSquareEnixAccount(profileId);
        }
        catch (Exception ex)
        {
            // The second failure never hides the first
            failed ??= ex;
        }

        // The first failure is rethrown with its original stack trace.
        if (failed is not null)
            ExceptionDispatchInfo.Throw(failed);
    }

    private static string KeyFor(string baseKey, string profileId)
    {
        // A null, empty or whitespace profile id throws before any store is touched. KeyFor("POL",
        // "abc") gives "POL:abc".
        ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
        return $"{baseKey}:{profileId}";
    }
}
