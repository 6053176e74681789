/*
 * Stores a game process's restart details in a file keyed by its pol process id, so a later run
 * can pick them up once and decide whether to log the account back in, and it handles the screen
 * saver setting around the game. Restart.Write stores a RestartRecord, and RestartStart.Resolve
 * takes it back along with the hook's drop note, checks the account is still wanted, and builds a
 * RestartTarget. Judge maps an exit code and refusal to a RestartEnd. Stop, Stopped and Clear keep
 * a per-account marker file that StillWanted treats as a reason not to restart. ScreenSaver notes
 * the setting at start and writes it back only when no pol process is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.IO;
using Provenance.Common.Settings;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// PolPid and PolStartTicks together identify one game process through Game. QuickDrops counts
/// drops in a row that came soon after the game started.
/// </summary>
public sealed record RestartRecord(string ProfileId,
                                   ThirdPartyHook Platform,
                                   string HookProfile,
                                   int PolPid,
                                   long PolStartTicks,
                                   int QuickDrops)
{
    public ProcessStamp Game => new ProcessStamp(PolPid, PolStartTicks);
}

public static class Restart
{
    /// <summary>
    /// For example, 0 or fewer goes before gives 0 minutes, 1 gives 1, 2 gives 2, and 3 or more
    /// gives 5.
    /// </summary>
    public static TimeSpan Delay(int goesBefore) => TimeSpan.FromMinutes(goesBefore switch { <= 0 => 0, 1 or 2 => goesBefore,
     _ => 5});

    /// <summary>
    /// A drop within Settled of the game's start adds one, and a later drop resets the count. With
    /// QuickDrops 2, a game started 4 minutes before nowUtc gives 3, and one started 12 minutes
    /// before gives 0.
    /// </summary>
    public static int QuickDropsAfter(RestartRecord was, DateTime nowUtc) => nowUtc - was.Game.StartUtc < Settled
                                                                                 ? was.QuickDrops + 1
                                                                                 : 0;

    public static void Write(RestartRecord record) =>
        HookFiles.Transient(HookFiles.PathFor(record.PolPid, "restart"), JsonSerializer.Serialize(record));

    /// <summary>
    /// Reads the record once. After a successful parse the file is deleted, so a second call for
    /// the same pid returns null. A missing, unreadable or malformed file also gives null, but a
    /// file that fails to parse is not deleted.
    /// </summary>
    public static RestartRecord? Take(int polPid)
    {
        var path = HookFiles.PathFor(polPid, "restart");
        try
        {
            if (!File.Exists(path)) return null;
            var got = JsonSerializer.Deserialize<RestartRecord>(File.ReadAllText(path));
            HookFiles.Delete(polPid, "restart");
            // The delete comes before these checks, so a rejected record is gone too. It is
            // accepted only with a non-empty ProfileId, a matching pid, and a game that is no
            // longer running.
            return got is {ProfileId.Length: > 0} && got.PolPid == polPid && !got.Game.IsRunning()
                       ? got
                       : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Forget(string profileId)
    {
        // Scans every restart file and deletes the ones naming this profile. Unreadable or
        // malformed files are skipped and left in place.
        foreach (var record in Directory.EnumerateFiles(HookFiles.RequiredDir,
                                           "pol_hook.*.restart"))
        {
            try
            {
                if (JsonSerializer.Deserialize<RestartRecord>(File.ReadAllText(record))?.ProfileId == profileId)
                    FileDelete.Try(record);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
    }

    /// <summary>
    /// Allowing only ASCII letters and digits keeps the id usable as part of the marker file name
    /// built in StopFile.
    /// </summary>
    public static bool IsId(string profileId) => profileId is { Length: > 0 } && profileId.All(char.IsAsciiLetterOrDigit);

    static string StopFile(string profileId)
    {
        // Stop lets this exception reach its caller. Stopped and Clear check IsId first, so for a
        // bad id they return false or do nothing.
        if (!IsId(profileId)) throw new ArgumentException("not an account id", nameof(profileId));
        return Path.Combine(HookFiles.RequiredDir,
                            $"provenance.{profileId}.norestart");
    }

    public static bool Stopped(string profileId) => IsId(profileId) && File.Exists(StopFile(profileId));

    public static void Stop(string profileId) => HookFiles.Transient(StopFile(profileId), "");

    public static void Clear(string profileId)
    {
        if (IsId(profileId)) FileDelete.Try(StopFile(profileId));
    }

    public static readonly TimeSpan Settled = TimeSpan.FromMinutes(10);

    /// <summary>
    /// For -12, only the server-problem text or a load-failure text retries; any other text falls
    /// to the default Give. For -2, -5426 is listed before the -5499..-5300 range it sits in, so it
    /// gives up without stopping. -2076 lies below the &gt; -2048 arm, so it needs its own case.
    /// </summary>
    public static RestartEnd Judge(int code, int? refusal, string? text) => code switch
    {
        -11 or -10 => RestartEnd.GiveAndStop,
        -12 when text is "The server may be experiencing problems."
                 || text is not null && HookExitText.IsLoadFailed(text) => RestartEnd.TryAgain,
        -13 or -6 => RestartEnd.TryAgain,
        -2 => refusal switch
              {
                  null or -205 or (>= -203 and <= -201) => RestartEnd.GiveAndStop,
                  -5426                                  => RestartEnd.Give,
                  >= -5499 and <= -5300                  => RestartEnd.GiveAndStop,
                  -2076                                  => RestartEnd.TryAgain,
                  > -2048 and < 0 => ViewerNeverRetries(-refusal.Value) ? RestartEnd.Give : RestartEnd.TryAgain,
                  _ => RestartEnd.Give
              },
        _ => RestartEnd.Give
    };

    /// <summary>
    /// Some ranges hold a single value, such as 35..35, and match only that number.
    /// </summary>
    static bool ViewerNeverRetries(int n) => n is >= 35 and <= 35 or >= 201 and <= 205 or >= 221 and <= 262 or >= 512 and <= 515 or >= 1536 and <= 1536 or >= 1538 and <= 1540 or >= 1542 and <= 1542 or >= 1544 and <= 1557 or >= 1559 and <= 1565 or >= 1660 and <= 1660;
}

public sealed record RestartTarget(CommandLineTarget Target, int PolPid, string? Error, int QuickDrops);

public static class RestartStart
{
    /// <summary>
    /// The record and the drop note are both taken before any check, so neither is found again for
    /// this pid even when the restart is refused. why holds the first failing reason and is null
    /// only when a target is returned.
    /// </summary>
    public static RestartTarget? Resolve(LauncherSettings settings,
                                         int polPid,
                                         Func<string, bool> inGame,
                                         DateTime nowUtc,
                                         out string? why)
    {
        var record = Restart.Take(polPid);
        var drop = DropNote.Take(polPid);
        var account = record is null
                          ? null
                          : settings.Profiles.FirstOrDefault(a => a.Id == record.ProfileId);
        why = record is null
                  ? "there's no record of that game"
                  : drop is null
                      ? "the hook left no note for it"
                      : !Restart.IsId(record.ProfileId)
                          ? "its account's id isn't one Provenance made"
                          : record.Platform is not (ThirdPartyHook.Ashita or ThirdPartyHook.Windower)
                              ? "it wasn't started through Windower or Ashita"
                              : StillWanted(settings, record.ProfileId, inGame);
        // When why is null, StillWanted found the account by the same id, so account is not null
        // here.
        return why is null
                   ? new RestartTarget(new CommandLineTarget(account,
                                                             record.Platform,
                                                             record.HookProfile,
                                                             drop.Character,
                                                             drop.World),
                                       polPid,
                                       drop.Error,
                                       Restart.QuickDropsAfter(record, nowUtc))
                   : null;
    }

    /// <summary>
    /// Checks run in order and the first to fail gives the reason: account missing, restart
    /// switched off, stop marker present, then the inGame callback.
    /// </summary>
    public static string? StillWanted(LauncherSettings settings, string profileId, Func<string, bool> inGame)
    {
        var account = settings.Profiles.FirstOrDefault(a => a.Id == profileId);
        return account is null
                   ? "its account isn't saved any more"
                   : !account.RestartOnDrop
                       ? "logging back in is switched off for its account"
                       : Restart.Stopped(account.Id)
                           ? "a login was refused for its account, so it waits for a login by hand"
                           : inGame(account.Id)
                               ? "its account is already back in the game"
                               : null;
    }

    /// <summary>
    /// Sets the named event only if another process already created it. If none exists, or opening
    /// or setting it throws one of the listed errors, nothing happens.
    /// </summary>
    public static void Done(int polPid)
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(FormattableString.Invariant($"ProvenanceRestartDone.{polPid}"),
                                                out var done))
                using (done)
                    done.Set();
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or ObjectDisposedException)
        {
        }
    }
}

public static class ScreenSaver
{
    /// <summary>
    /// These are the Win32 SPI_GETSCREENSAVEACTIVE and SPI_SETSCREENSAVEACTIVE actions.
    /// </summary>
    const uint SpiGetScreenSaveActive = 0x0010;
    const uint SpiSetScreenSaveActive = 0x0011;

    /// <summary>
    /// Holds "1" or "0" for the setting found at start, or null when it could not be read.
    /// </summary>
    internal static string? AtStart { get; set; }

    public static void Note(ISettingsService settings) => Note(settings,
                                                               polRunning: AnyPolRunning,
                                                               readWindows: Read,
                                                               endedUnseen: SessionRecords.PolEndedUnseen,
                                                               set: Set);

    /// <summary>
    /// Each Process is disposed at once, since only the count is used.
    /// </summary>
    internal static bool AnyPolRunning()
    {
        var guesses = Process.GetProcessesByName("pol");
        foreach (var guess in guesses) guess.Dispose();
        return guesses.Length != 0;
    }

    internal static void Note(ISettingsService settings,
                              Func<bool> polRunning,
                              Func<bool?> readWindows,
                              Func<bool>? endedUnseen = null,
                              Action<bool>? set = null)
    {
        var fresh = settings.Current.ScreenSaverWasOn;
        bool? found;
        // While a pol is running, an earlier saved value wins over what Windows reports, and
        // nothing new is saved.
        if (polRunning())
            found = settings.Current.ScreenSaverWasOn ?? readWindows();
        else
        {
            found = readWindows();
            // Windows reads off while the saved value says on, and a pol ended with no copy
            // watching, so the setting is turned back on before it is recorded.
            if (found is false && settings.Current.ScreenSaverWasOn == true && set != null
                && endedUnseen != null && endedUnseen())
            {
                Log.Information("A pol.exe ended while no copy of Provenance was watching, so the screen "
                              + "saver's been put back on");
                set(true);
                found = true;
            }
            if (found is { } asFound)
            {
                settings.OnOwnerThread(() =>
                                       {
                                           // When settings had a load problem, the value is only
                                           // set in memory and not saved.
                                           if (settings.LoadProblem != null)
                                               settings.Current.ScreenSaverWasOn = asFound;
                                           else
                                               settings.SaveChange(s => s.ScreenSaverWasOn = asFound);
                                       });
                fresh = asFound;
            }
        }
        AtStart = found is { } value ? value ? "1" : "0" : null;
        // Saved is the stored value, replaced by the newly found one when this call recorded it.
        // While a pol is running it may stay null.
        Saved = fresh;
        if (found is null) Log.Warning("Could not read the screen saver setting, the hook reads it itself");
    }

    internal static bool? Saved { get; set; }

    internal static void PutBack() => PutBack(Saved, polRunning: AnyPolRunning, set: Set);

    internal static bool PutBack(bool? wasOn, Func<bool> polRunning, Action<bool> set)
    {
        // Changes nothing and returns false when no value is known or a pol is still running.
        if (wasOn is not { } keep || polRunning()) return false;
        set(keep);
        return true;
    }

    internal static bool? Read()
    {
        int enabled;
        // Returns null when the call fails, and otherwise whether the screen saver is on.
        return User32.SystemParametersInfoW(SpiGetScreenSaveActive, 0, out enabled, 0) ? enabled != 0 : null;
    }

    static void Set(bool on) => User32.SystemParametersInfoW(SpiSetScreenSaveActive, on ? 1u : 0, IntPtr.Zero, 0);
}
