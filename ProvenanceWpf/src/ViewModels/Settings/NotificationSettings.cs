/*
 * Backs the Notifications settings section, which has three game toggles plus six per-notice rows.
 * The constructor loads the toggles' backing fields from the current settings and builds the rows,
 * giving each row the same settings service. After that, every toggle change runs its generated
 * change hook. The hook saves the value through the settings service first and then mirrors it
 * into the hook's file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Hook;
using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>The Notifications section. Three toggles write the files the hook reads; the
/// matrix saves through each row.</summary>
public sealed partial class NotificationSettings : ObservableObject
{
    public const string IntroText =
        "Choose which notices Provenance shows, and which ones flash its taskbar button.";

    /// <summary>
    /// Used only by the three change hooks; the rows get the service passed to them directly.
    /// </summary>
    private readonly ISettingsService _settings;

    internal NotificationSettings(ISettingsService settings)
    {
        _settings = settings;

        // Seed before the setters below run, or each one would write its own file back.
        _gameSound = settings.Current.GameMessageSound;
        _gameFriendLines = settings.Current.GameFriendLines;
        _gamePlayingLines = settings.Current.GamePlayingLines;

        // A fixed list of six rows, one per NoticeKind used here; the list order is the order they
        // are exposed in.
        Rows =
        [
            new NoticeRow(settings, NoticeKind.FriendOnline, "A friend comes online",
                "A quiet notice. Not shown while you're in the game."),
            new NoticeRow(settings, NoticeKind.Message, "A new message",
                "When a friend sends you a message."),
            new NoticeRow(settings, NoticeKind.FriendRequest, "A friend request",
                "When someone sends you a friend request."),
            new NoticeRow(settings, NoticeKind.GroupInvite, "A group invitation",
                "When someone invites you to a friend group."),
            new NoticeRow(settings, NoticeKind.Answer, "Answers and group changes",
                "Replies to your requests and invitations, and group changes."),
            new NoticeRow(settings, NoticeKind.GroupChat, "New group chat lines",
                "Only while the group chat window isn't in front.")
        ];
    }

    public IReadOnlyList<NoticeRow> Rows { get; }

    // Writes through LauncherSettings and mirrors into the hook's file in one step.
    [ObservableProperty] private bool _gameSound;
    [ObservableProperty] private bool _gameFriendLines;
    [ObservableProperty] private bool _gamePlayingLines;

    /// <summary>
    /// The toolkit's generated setter calls this only when the value actually changes, so setting
    /// the same value again writes nothing.
    /// </summary>
    partial void OnGameSoundChanged(bool value)
    {
        _settings.SaveChange(s => s.GameMessageSound = value);
        HookFiles.SetGameSound(value);
    }

    partial void OnGameFriendLinesChanged(bool value)
    {
        _settings.SaveChange(s => s.GameFriendLines = value);
        HookFiles.SetGameFriendLines(value);
    }

    partial void OnGamePlayingLinesChanged(bool value)
    {
        _settings.SaveChange(s => s.GamePlayingLines = value);
        HookFiles.SetGamePlayingLines(value);
    }
}
