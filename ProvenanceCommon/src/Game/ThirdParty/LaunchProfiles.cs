using Provenance.Common.Settings;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// Keeps the third-party profile names that saved launches use in step when a profile
/// is renamed or replaced.
/// </summary>
public static class LaunchProfiles
{
    /// <summary>
    /// Null never matches. Both sides are trimmed and case is ignored, so " Main " matches "main".
    /// </summary>
    internal static bool Same(string? a, string b)
        => a is not null && a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static void Repoint(ISettingsService settings, ThirdPartyHook platform, string old,
        string replacement, Action<LauncherSettings> repointChosen)
    {
        // The chosen profile and the saved launches change in one SaveChange, so they're saved
        // together.
        settings.SaveChange(s =>
        {
            repointChosen(s);
            // Saved launches are repointed only while this platform is the one selected. Otherwise
            // their profile names are left as they are.
            if (s.ThirdPartyHookPlatform == platform)
            {
                foreach (var entry in s.MultiAccounts.Where(e =>
                    Same(e.ThirdPartyHookProfile, old)))
                {
                    entry.ThirdPartyHookProfile = replacement;
                }
            }
        });
    }
}
