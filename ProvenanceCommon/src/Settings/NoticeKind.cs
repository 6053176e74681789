namespace Provenance.Common.Settings;

/// <summary>The notices the settings can show or flash for each.</summary>
public enum NoticeKind
{
    FriendOnline,
    Message,
    FriendRequest,
    GroupInvite,
    Answer,
    GroupChat,
}

/// <summary>Whether each kind of notice is shown and flashes the taskbar; both are on until switched off.</summary>
public static class NoticeRules
{
    public static bool Shows(LauncherSettings s, NoticeKind kind) => s.NoticeShows.GetValueOrDefault(kind, true);

    /// <summary>A friend coming online is a quiet notice: it never flashes.</summary>
    public static bool Flashes(LauncherSettings s, NoticeKind kind)
        => kind != NoticeKind.FriendOnline && s.NoticeFlashes.GetValueOrDefault(kind, true);

    public static void SetShows(LauncherSettings s, NoticeKind kind, bool on) => s.NoticeShows[kind] = on;

    public static void SetFlashes(LauncherSettings s, NoticeKind kind, bool on) => s.NoticeFlashes[kind] = on;
}
