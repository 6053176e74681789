namespace Provenance.Common.Credentials;

/// <summary>The POL/SEA account pair for a profile.</summary>
public interface ICredentialService
{
    /// <summary>
    /// Returns non-nullable types, unlike ReadPolId, so a missing account can't be signalled here
    /// by returning null.
    /// </summary>
    PolAccount LoadPolAccount(string profileId);
    SquareEnixAccount LoadSquareEnixAccount(string profileId);

    /// <summary>True once both halves are stored and usable for a login.</summary>
    bool HasUsableDetails(string profileId);

    /// <summary>True once the profile has any stored entries.</summary>
    bool HasEntries(string profileId);

    /// <summary>The stored POLID.</summary>
    string? ReadPolId(string profileId);

    /// <summary>Stored POLID and member ID in one read.</summary>
    (string? PolId, string? SquareEnixId) ReadIds(string profileId);

    void SavePolAccount(string profileId, PolAccount account);
    void SaveSquareEnixAccount(string profileId, SquareEnixAccount account);

    void DeletePolAccount(string profileId);
    void DeleteSquareEnixAccount(string profileId);
    void DeleteProfile(string profileId);
}
