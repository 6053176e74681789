using System.Linq;

using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.Windower;
using Provenance.Common.Settings;

namespace Provenance.Common.Game.ThirdParty;

// Which install launches, and the profile it launches with. An account may pick its own
// profile, so the profile can differ per account rather than being one global setting
public sealed record PlayTarget(ThirdPartyHook Platform, string? Dir, string Profile, bool FromAccount)
{
    /// <summary>
    /// Starts with whichever loader the settings have saved.
    /// </summary>
    public static PlayTarget For(LauncherSettings s, string? accountProfile) =>
        For(s, accountProfile, s.ThirdPartyHookPlatform);

    // `accountProfile` is the signed-in account's own choice, or null when it has none
    public static PlayTarget For(LauncherSettings s, string? accountProfile, ThirdPartyHook platform)
    {
        switch (platform)
        {
            case ThirdPartyHook.Ashita:
                {
                    string? dir = AshitaInstall.Detect(s.AshitaPath);
                    // An empty account profile counts as no choice here, so the global boot config
                    // or the last-used one is taken instead.
                    bool owned = accountProfile is { Length: > 0 };
                    // Order of preference: the account's own profile, then the configured boot
                    // config, then the last one used by the detected install.
                    string profile = owned
                        ? accountProfile!
                        : string.IsNullOrWhiteSpace(s.AshitaBootConfig)
                            ? AshitaInstall.LastUsedBootConfig(dir)
                            : s.AshitaBootConfig;
                    // The last-used lookup may give null, so Profile is never null, only empty.
                    return new PlayTarget(platform, dir, profile ?? "", owned);
                }

            case ThirdPartyHook.Windower:
                // Unlike Ashita, an empty account profile still counts as the account's own and
                // yields an empty profile, not the global one.
                return new PlayTarget(
                    platform,
                    WindowerInstall.Detect(s.WindowerPath),
                    (accountProfile ?? s.WindowerProfile ?? "").Trim(),
                    accountProfile is not null);

            // Any other value launches nothing: no folder and no profile.
            default:
                return new PlayTarget(ThirdPartyHook.None, null, "", false);
        }
    }

    /// <summary>
    /// The first name matching Profile, ignoring case; null when none match or the list is empty.
    /// </summary>
    public string? Picked(System.Collections.Generic.IEnumerable<string> names) => names.FirstOrDefault(Is);

    // Whether a name is the saved profile, ignoring case as Windows does
    public bool Is(string name) => name.Equals(Profile, System.StringComparison.OrdinalIgnoreCase);
}
