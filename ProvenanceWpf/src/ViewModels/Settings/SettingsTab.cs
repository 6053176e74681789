/*
 * Names the nine settings tabs that ShowSettings can open.
 */
namespace Provenance.Wpf.ViewModels.Settings;

public enum SettingsTab
{
    General,
    Notifications,
    Game,
    WindowerAshita,
    AddonsPlugins,
    Backups,
    MultiAccount,
    AutoLogin,
    Handles,
}
