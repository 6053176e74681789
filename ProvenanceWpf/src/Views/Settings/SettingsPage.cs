/*
 * Lists the settings pages in display order. Each entry gives a tab, a group name, a title, an
 * icon and a factory. Given the shared SettingsViewModel, the factory builds a new view bound to
 * the part of that model the page needs.
 */
namespace Provenance.Wpf.Views.Settings
{
    using Provenance.Wpf.ViewModels.Settings;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>
    /// In All, Icon is a GlyphIcon or a MaterialIcon. Create builds a fresh page on each call.
    /// </summary>
    public record SettingsPage(SettingsTab Tab, string Group, string Title, object Icon, System.Func<SettingsViewModel, FrameworkElement> Create);

    public static class SettingsPages
    {
        public const string GameTitle = "FINAL FANTASY XI";

        /// <summary>
        /// Entries that share a group sit next to each other. General and Windower/Ashita get the
        /// whole view model, and every other page gets one of its sub-models.
        /// </summary>
        public static IReadOnlyList<SettingsPage> All { get; } =
        [
            // Provenance
            new(SettingsTab.General, "Provenance", "General", new GlyphIcon("settings"), vm => new GeneralPage { DataContext = vm }),
            new(SettingsTab.Notifications, "Provenance", "Notifications", new MaterialIcon("BellOutline"), vm => new NotificationsPage { DataContext = vm.Notifications }),

            // FFXI Game
            new(SettingsTab.Game, "Game", GameTitle, new GlyphIcon("crystal"), vm => new GamePage { DataContext = vm.Game }),
            new(SettingsTab.WindowerAshita, "Game", "Windower/Ashita", new GlyphIcon("plugin"), vm => new WindowerAshitaPage { DataContext = vm }),
            new(SettingsTab.AddonsPlugins, "Game", "Addons and plugins", new MaterialIcon("PowerPlugOutline"), vm => new AddonsPluginsView { DataContext = vm.Addons }),
            new(SettingsTab.Backups, "Game", "Backups", new MaterialIcon("BackupRestore"), vm => new BackupsPage { DataContext = vm.Backups }),

            // Accounts
            new(SettingsTab.MultiAccount, "Accounts", "Multi-account", new GlyphIcon("accounts"), vm => new MultiAccountPage { DataContext = vm.Multi }),
            new(SettingsTab.AutoLogin, "Accounts", "Auto-login", new MaterialIcon("Login"), vm => new AutoLoginPage { DataContext = vm.CharacterLogin }),

            new(SettingsTab.Handles, "Accounts", "Handles", new GlyphIcon("person"), vm => new HandlesPage { DataContext = vm.Handles })
        ];
    }
}
