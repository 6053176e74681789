using System.Diagnostics;
using System.Globalization;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Install;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game;

/// <summary>
/// What a player is told about the automatic backup of their game settings: that it's
/// happening, that it was skipped because another copy was busy, that there was nothing to back
/// up, and why a backup or a restore didn't work.
///
/// The work itself is done by <see cref="GameSettingsBackup.TryLock" />,
/// <see cref="GameSettingsBackup.BackUp" /> and <see cref="GameSettingsBackup.Restore" />; this
/// class only words the outcome.
/// </summary>
public static class GameBackupPolicy
{
    public const string WorkingText = "Backing up your game settings...";

    public const string NotOursText
        = "That file isn't one of Provenance's game settings backups, or it's damaged, so nothing "
        + "was restored.";

    /// <summary>
    /// Said when another copy of Provenance holds the backups folder while it backs up or
    /// restores.
    /// </summary>
    internal const string BusyText
        = "Another copy of Provenance is backing up your game settings. Try again in a moment.";

    internal const string PartlyNoBackupText
        = "Not all of the settings could be put back, and there were no settings to back up first.";

    internal const string PartlyText
        = "Not all of the settings could be put back. Your newest backup has them as they were "
        + "before, so you can restore that one to undo this.";

    public const string BackedUpText = "Your game settings are backed up.";

    public const string UnchangedText
        = "Your game settings haven't changed since your newest backup, so there's nothing new to "
        + "back up.";

    public const string NothingThereText = "There were no game settings to back up.";

    // Win32 errors as HResults (0x8007xxxx): ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL
    const int DiskFull = unchecked((int)0x80070070);

    const int HandleDiskFull = unchecked((int)0x80070027);

    // ERROR_NOT_READY, ERROR_BAD_NETPATH and ERROR_BAD_NET_NAME: the folder can't be reached
    const int NotReady = unchecked((int)0x80070015);

    const int BadNetPath = unchecked((int)0x80070035);

    const int BadNetName = unchecked((int)0x80070043);

    /// <summary>
    /// The game's user settings and the folders that go with them, for settings as they are right
    /// now
    /// </summary>
    /// <returns>null when there's no install for the region to read them from</returns>
    public static BackupSources? SourcesFor(
        LauncherSettings s,
        PolRegion region,
        string? accountBoot = null,
        ThirdPartyHook? platform = null)
    {
        var install = PolPaths.TryGetInstallFolder(region, GameProduct.Game);
        if (install is null)
            return null;

        return GameSettingsBackup.Sources(
            install,
            SettingsFolder(s, new RegistryGameStore(region), accountBoot, platform),
            null,
            null);
    }

    /// <summary>
    /// The screenshot folder the game is set to use.
    ///
    /// Normally that's the one in Windows' game settings; while an Ashita preset is the one
    /// playing it's the one in that preset's settings, falling back to Windows' one when those
    /// can't be read.
    /// </summary>
    internal static string? SettingsFolder(
        LauncherSettings s,
        RegistryGameStore registry,
        string? accountBoot,
        ThirdPartyHook? platform = null)
    {
        var fromWindows = registry.LoadWindows().ScreenshotFolder;
        // A platform passed in wins over the one saved in the settings.
        if ((platform ?? s.ThirdPartyHookPlatform) != ThirdPartyHook.Ashita)
            return fromWindows;

        var target = PlayTarget.For(s, accountBoot, ThirdPartyHook.Ashita);
        var (dir, profile) = (target.Dir, target.Profile);
        // Only a preset whose profile is a boot file name has its own settings to read; anything
        // else uses Windows' folder.
        if (dir is null || profile.Length == 0 || !AshitaBootFiles.IsBootFileName(profile))
            return fromWindows;

        // Any failure reading the preset falls back to Windows' folder, so a preset that can't be
        // read never stops the backup.
        try
        {
            var settings = new AshitaGameStore(dir, profile, registry);
            return settings.Load().ScreenshotFolder;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Game settings backup: couldn't read the settings folder from {Boot}, using Windows' one", profile);
            return fromWindows;
        }
    }

    /// <summary>
    /// Copies the game's settings before this launch, while they're still the ones the player
    /// left them as.
    /// </summary>
    /// <returns>
    /// What went wrong, worded for the player.
    /// null when it backed up, there was nothing to back up, the newest backup was unchanged,
    /// or it was skipped because another copy of Provenance was busy with the folder.
    /// </returns>
    public static string? BeforePlay(LauncherSettings s, Func<BackupSources?> sources)
    {
        try
        {
            // Working out the sources is inside the try, so a failure there reaches the player
            // worded like a failed backup rather than stopping the launch.
            var s0 = sources();
            if (s0 is null)
            {
                Log.Information("Game settings backup: no FINAL FANTASY XI install to back up");
                return null;
            }

            // The lock is held until this method returns. If nothing frees it within PlayWait,
            // TryLock gives null, and play goes ahead without a backup rather than waiting longer.
            using var turn = GameSettingsBackup.TryLock(PlayWait);
            if (turn is null)
            {
                Log.Information("Game settings backup skipped: another copy of Provenance was still making one");
                return null;
            }

            // Started once the lock is taken, so the logged time leaves out the wait for it.
            var sw = Stopwatch.StartNew();
            var r = GameSettingsBackup.BackUp(s0, GameSettingsBackup.FolderOrDefault(s.BackupFolder));
            Log.Information(
                "Game settings backup: {Outcome} {Zip} in {Ms}ms",
                r.Outcome, r.Zip, sw.ElapsedMilliseconds);
            // Files left out are only logged; the player isn't told of them here.
            foreach (var line in r.LeftOut)
                Log.Information("Game settings backup: {Line}", line);
            // A backup before play that worked says nothing to the player, whatever its outcome.
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Game settings backup failed");
            return FailedText(ex);
        }
    }

    /// <summary>
    /// When this backup was made, in the player's local time and in British phrasing regardless
    /// of the machine's own culture
    /// </summary>
    public static string When(BackupInfo b) => b.CreatedUtc.ToLocalTime()
        .ToString("d MMMM yyyy 'at' HH:mm", British);

    /// <summary>
    /// Puts a backup's settings back, telling the player what was done.
    ///
    /// Backs up what's there first (see <see cref="GameSettingsBackup.Restore" />).
    /// </summary>
    /// <param name="info">the backup the player chose, for the date in the message</param>
    /// <param name="blocked">
    /// A phrase for what's keeping the settings from being touched, or null once nothing is.
    /// </param>
    public static (bool Ok, string Message) Restore(
        string zip, BackupInfo info, BackupSources sources, string? folder,
        Func<string?>? blocked)
    {
        try
        {
            // A restore waits up to RestoreWait (10 seconds) rather than PlayWait (5), and when
            // that runs out the player is told it's busy instead of the step being skipped.
            using var turn = GameSettingsBackup.TryLock(RestoreWait);
            if (turn is null)
                return (false, BusyText);

            var sw = Stopwatch.StartNew();
            var r = GameSettingsBackup.Restore(zip, sources, folder, blocked);
            Log.Information(
                "Restored {Count} files from {Zip} in {Ms}ms, " +
                "backed up first: {Outcome} {Before}",
                r.Restored, zip, sw.ElapsedMilliseconds, r.Before.Outcome, r.Before.Zip);
            foreach (var line in r.LeftOut)
                Log.Information("Restore: {Line}", line);

            // The date comes from the chosen backup's info, not from the zip.
            return (true, "Your game settings from the backup made on " + When(info) + " are back.");
        }
        catch (NotABackupException)
        {
            return (false, NotOursText);
        }
        catch (BackupBeforeRestoreException ex)
        {
            Log.Warning(ex.InnerException, "Restore: the current settings couldn't be backed up first, nothing was restored");
            // Reason is given the cause rather than the wrapper, since it matches on the IO and
            // access exception types.
            var text = Reason(ex.InnerException!);
            return (false, text is null
                ? "Your current game settings couldn't be backed up first, so nothing was restored. "
                + "Try again in a moment."
                : "Your current game settings couldn't be backed up first, because "
                + text.Value.Because + ", so nothing was restored. " + text.Value.What);
        }
        catch (RestoredPartlyException ex)
        {
            Log.Error(ex.InnerException, "Restore from {Zip} failed part way", zip);
            // With nothing backed up first there's no newest backup holding the old settings, so
            // the text can't offer one to undo with.
            return (false, ex.Before == BackupOutcome.NothingThere ? PartlyNoBackupText : PartlyText);
        }
        catch (Exception ex) when (ErrorText.Ours(ex))
        {
            return (false, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Restore from {Zip} failed", zip);
            return (false, "Your game settings couldn't be put back because "
                + "of a problem Provenance didn't expect.");
        }
    }

    /// <summary>
    /// Backs up the game's settings now, when the player asks for it.
    /// </summary>
    public static (bool Ok, string Message) BackUpNow(BackupSources sources, string? folder)
    {
        try
        {
            using var turn = GameSettingsBackup.TryLock(RestoreWait);
            if (turn is null)
                return (false, BusyText);

            var r = GameSettingsBackup.BackUp(sources, folder);
            Log.Information("Game settings backup (asked for): {Outcome} {Zip}", r.Outcome, r.Zip);
            foreach (var line in r.LeftOut)
                Log.Information("Game settings backup: {Line}", line);
            // Unchanged and nothing to back up still count as success; only an exception makes Ok
            // false.
            return r.Outcome switch
            {
                BackupOutcome.Unchanged => (true, UnchangedText),

                BackupOutcome.NothingThere => (true, NothingThereText),

                _ => (true, BackedUpText),
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Game settings backup (asked for) failed");
            return (false, FailedText(ex));
        }
    }

    /// <summary>
    /// What a player is told when their settings couldn't be backed up, with the reason when
    /// it's one they can do something about
    /// </summary>
    internal static string FailedText(Exception ex)
    {
        var text = Reason(ex);
        // With no known reason the player gets this general text, never the exception's own
        // message.
        return text is null
            ? "Your game settings couldn't be backed up because of a problem Provenance didn't "
            + "expect. It'll try again the next time you play."
            : "Your game settings couldn't be backed up, because " + text.Value.Because + ". "
            + text.Value.What;
    }

    /// <summary>
    /// What's wrong with the backups folder, worded for the player, or null when the failure
    /// isn't one of the known ones.
    /// </summary>
    internal static (string Because, string What)? Reason(Exception ex)
    {
        if (ex is BackupFolderLinkedException)
            return (
                "your backups folder is a link to somewhere else",
                "Choose the folder it points to in Settings, under Backups.");

        // Cases are tried in order and the first match wins. DirectoryNotFoundException and
        // DriveNotFoundException are IOExceptions, but they match the second case whatever their
        // HResult. An IOException with any other HResult gives null.
        return ex switch
        {
            IOException { HResult: HandleDiskFull or DiskFull } =>
                ("the drive your backups folder is on is full",
                 "Free up some space on it, or choose another folder in Settings, under Backups."),

            // A missing folder or drive, or a drive or network path that doesn't answer
            IOException { HResult: NotReady or BadNetPath or BadNetName } or
                DirectoryNotFoundException or DriveNotFoundException =>
                ("your backups folder can't be reached",
                 "Check its drive is connected, or choose another folder in Settings, under "
                 + "Backups."),

            UnauthorizedAccessException =>
                ("Windows didn't let Provenance save them in your backups folder",
                 "Choose another folder in Settings, under Backups."),

            _ => null,
        };
    }

    /// <summary>
    /// How long playing waits for the backups folder before skipping the backup.
    /// </summary>
    internal static TimeSpan PlayWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a restore or a backup the player asked for waits its turn.
    /// </summary>
    internal static TimeSpan RestoreWait = TimeSpan.FromSeconds(10);

    /// <summary>English (British), used rather than the installed OS's culture</summary>
    static readonly CultureInfo British = CultureInfo.GetCultureInfo("en-GB");
}
