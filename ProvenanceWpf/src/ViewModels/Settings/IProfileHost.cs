/*
 * Declares what a settings view model reads and calls on its host for Windower and Ashita. That
 * covers which hook is in use, its folders, profile items, status line and Windower problem text.
 * It also covers reading a Windower folder, refreshing the hook lists while keeping a chosen
 * entry, saving, and events raised on reloads and profile changes.
 */
using Provenance.Common.Game.Windower;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

public interface IProfileHost
{
    bool IsWindower { get; }

    bool IsAshita { get; }

    string WindowerDir { get; }

    bool WindowerLinked { get; }

    string AshitaDir { get; }

    HookProfileItem? WindowerProfile { get; }

    HookProfileItem? AshitaBootConfig { get; }

    StatusLine ProfileStatus { get; }

    string? WindowerProblem { get; set; }

    WindowerSettingsFile? ReadWindower(string dir);

    void RefreshThirdPartyHookLists(string? windowerKeep = null, string? ashitaKeep = null);

    void SaveThirdPartyHook();

    void NotifyProfilesChanged();

    event Action? WindowerReload;

    event Action? AshitaReload;

    event Action? ProfilesChanged;
}
