using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Game;
using Provenance.Common.Patcher;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.ViewModels.Settings;

public partial class SettingsViewModel
{
    partial void OnExitAfterGameExitsChanged(bool value) => _settings.SaveChange(s => s.ExitAfterGameExits = value);
    partial void OnKeepSignedInInTrayChanged(bool value) => _settings.SaveChange(s => s.KeepSignedInInTray = value);
    partial void OnMinimizeToTrayChanged(bool value) => _settings.SaveChange(s => s.MinimizeToTray = value);
    partial void OnShowTimestampsChanged(bool value)
    {
        _settings.SaveChange(s => s.ShowTimestamps = value);
        // One setting read by every log line and log view: bound views (the Logs page, and
        // anything opened fresh) change at once instead of on the next line.
        Timestamps.RaiseChanged();
    }

    partial void OnFeedRegionIndexChanged(int value)
    {
        // Ignores out-of-range indexes, such as -1 from a cleared selection.
        if (value < 0 || value >= FeedRegionCodes.Length)
        {
            return;
        }

        _settings.SaveChange(s => s.FeedRegion = FeedRegionCodes[value]);
        // The feeds follow the new region.
        _feeds?.NotifyRegionSettingChanged();
    }

    partial void OnChatLanguageFilterChanged(bool value) => _settings.SaveChange(s =>
    {
        s.ChatLanguageFilter = value;
        // Saved with what's there right now if this is its first write, so a
        // setting the player never touched can't land on a lower version's default
        // just by this saving.
        s.AutoDisconnectMinutes ??= PolOptions.AutoDisconnect(s);
    });

    partial void OnAutoDisconnectIndexChanged(int value)
    {
        if (value < 0 || value >= PolOptions.AutoDisconnectChoices.Length)
        {
            return;
        }

        _settings.SaveChange(s =>
        {
            s.AutoDisconnectMinutes = PolOptions.AutoDisconnectChoices[value];
            // The same first-write pinning as OnChatLanguageFilterChanged, the other way round.
            s.ChatLanguageFilter ??= PolOptions.ChatFilter(s);
        });
    }

    partial void OnThemeIndexChanged(int value)
    {
        if (value < 0 || value >= AppTheme.Names.Length)
        {
            return;
        }

        _settings.SaveChange(s => s.Theme = AppTheme.Names[value]);
        AppTheme.Apply(AppTheme.Names[value]);
        foreach (var tile in ThemeTiles)
        {
            // Keeps the tiles in step however ThemeIndex was changed.
            tile.Picked = tile.Index == value;
        }
    }

    partial void OnLargeAddressAwareOnChanged(bool value)
    {
        // The test mode sets this without touching the game's files.
        if (_largeAddressAwareForTest)
        {
            // Returning here also means no change task is started.
            return;
        }
        _settings.SaveChange(s =>
        {
            s.LargeAddressAware = value;
            // More up to date than the one-time repair at the start of the next launch.
            s.LargeAddressAwareClearAtStart = false;
        });
        // Stored so tests can wait on the change.
        LargeAddressAwareChange = ChangeLargeAddressAwareAsync(value);
    }
}
