/*
 * Builds the single settings log line from LauncherSettings: a phrase for the hook platform, the
 * account count, each switch rendered as on or off, and two counts with their plural chosen to
 * match.
 */
using System.Linq;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;

namespace Provenance.Common.Logging;

/// <summary>
/// The one line that tells, at a glance, what the launcher has been asked to do. The words it uses
/// are the wording the settings dialog itself uses.
/// </summary>
public static class SettingsSummary
{
    public static string Line(LauncherSettings s)
    {
        // A blank or whitespace-only profile or boot configuration name falls back to the wording
        // without a name. Any other platform value reads as "neither Windower nor Ashita".
        string loader = s.ThirdPartyHookPlatform switch
        {
            ThirdPartyHook.Ashita => string.IsNullOrWhiteSpace(s.AshitaBootConfig)
                ? "Ashita with the boot configuration it last used"
                : "Ashita with boot configuration " + s.AshitaBootConfig.Trim(),
            ThirdPartyHook.Windower => string.IsNullOrWhiteSpace(s.WindowerProfile)
                ? "Windower with its unnamed profile"
                : "Windower with profile " + s.WindowerProfile.Trim(),
            _ => "neither Windower nor Ashita",
        };

        // The count of whatever RunEntries returns for the multi-account list, checked against the
        // profile ids.
        int entries = MultiAccountRules.RunEntries(s.MultiAccounts, s.Profiles.Select(p => p.Id)).Count;
        int resumed = s.Profiles.Count(p => p.RestartOnDrop);

        // Only the entries and resumed counts get an exact plural, so 1 gives "1 account" and 3
        // gives "3 accounts". The profile count always reads "account(s)".
        return $"Settings: {s.Profiles.Count} account(s), {loader}, " +
               $"Log In Automatically {OnOff(s.AutoLogin)}, " +
               $"Start Game Automatically {OnOff(s.StartGameImmediately)}, " +
               $"Start all accounts when Provenance opens {OnOff(s.MultiStartAtOpen)} " +
               $"({entries} account{(entries == 1 ? "" : "s")} turned on, " +
               $"Close Provenance when finished {OnOff(s.MultiCloseWhenFinished)}), " +
               $"Close Provenance when the game exits {OnOff(s.ExitAfterGameExits)}, " +
               $"logging back in after a lost connection on for " +
               $"{resumed} account{(resumed == 1 ? "" : "s")}";
    }

    internal static string OnOff(bool on) => on ? "on" : "off";
}
