namespace Provenance.Common.Settings;

/// <summary>The names accounts are shown and looked up by.</summary>
public static class AccountNames
{
    /// <summary>
    /// The account's display name, or its handle name where it has none. Where another account shows the same name, the
    /// handle name is added so the two can be told apart.
    /// </summary>
    public static string Of(IEnumerable<Account> profiles, Account profile)
    {
        var name = Plain(profile);
        return profiles.Any(p => p != profile && string.Equals(Plain(p), name, StringComparison.OrdinalIgnoreCase))
               && profile.HandleName.Length > 0 && !name.Equals(profile.HandleName, StringComparison.OrdinalIgnoreCase)
            ? $"{name} ({profile.HandleName})"
            : name;
    }

    /// <summary>The account with this handle name, case ignored; null when there's none.</summary>
    public static Account? Find(IEnumerable<Account> profiles, string handle)
        => profiles.FirstOrDefault(p => p.HandleName.Equals(handle.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string Plain(Account profile)
        => string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.HandleName : profile.DisplayName.Trim();
}
