namespace Provenance.Common.Game;

using System;
using System.IO;
using System.Threading;
using Install;
using Patcher;
using PolFormat;
using Serilog;
using Settings;

/// <summary>
/// Reads and changes the Large Address Aware flag on the PlayOnline Viewer's
/// pol.exe, keeping it in line with the player's setting. pol.exe is never
/// written while a pol.exe is running or another copy of Provenance holds
/// the game files lock; the setting is then applied at the next start.
/// </summary>
public static class LargeAddressAwareSwitch
{
    internal const string UnsupportedText =
        "Provenance can't apply this to your version of the PlayOnline Viewer.";
    public const string LoggedInText =
        "You can change this once you're logged out of PlayOnline.";
    public const string MultiRunText =
        "You can change this once Provenance has finished starting your accounts.";
    internal const string OnNextStartText =
        "Provenance will turn this on the next time the game starts.";
    internal const string OffNextStartText =
        "Provenance will turn this off the next time the game starts.";
    public const string DeniedText =
        "Windows won't let Provenance change the PlayOnline Viewer's files, " +
        "so this setting can't be applied.";
    public const string WaitText =
        "Hang on a moment while Provenance changes this setting.";

    // Whether Windows refused the last write, so the note can say why the
    // setting is still pending.
    private static volatile bool _lastWriteDenied;

    // How long Apply waits for the game files lock.
    private static readonly TimeSpan LockWait = TimeSpan.FromMilliseconds(500);

    internal static string LockedText(GameFilesLock.Job? holder) =>
        "Another copy of Provenance is " + GameFilesLock.Doing(holder) +
        ". You can change this once it's finished.";

    /// <summary>
    /// Everything needed to work with this game's viewer files.
    /// </summary>
    public static Target For(
        PolRegion? region,
        Func<string?>? blocked = null) =>
        new(
            region.HasValue
                ? PolPaths.TryGetInstallFolder(region.Value, GameProduct.Viewer)
                : null,
            PolUpdates.ViewerRunning,
            blocked ?? (() => null),
            Busy);

    /// <summary>
    /// Why the switch can't be changed because another copy of Provenance
    /// holds the game files lock, or null. A check that fails counts as free.
    /// </summary>
    private static string? Busy()
    {
        try
        {
            return GameFilesLock.LockFree()
                ? null
                : LockedText(GameFilesLock.Holder());
        }
        catch (Exception e)
        {
            Log.Debug(e, "Could not check whether Large Address Aware " +
                "could be changed");
            // A failed check reports the lock as free. Change still has to take the lock before it
            // writes.
            return null;
        }
    }

    /// <summary>
    /// The result of reading the switch once: whether it can be changed
    /// right now, and one line of player-facing text, or null.
    /// </summary>
    public sealed record Reading(bool Available, string? Note);

    /// <summary>
    /// Everything needed to work with this game's viewer files:
    /// <br/>Blocked is why the switch can't be turned right now, or null.
    /// <br/>Busy is why the switch can't be turned because another copy of
    /// Provenance holds the game's lock, or null.
    /// </summary>
    public sealed record Target(
        string? ViewerDir,
        Func<bool> PolRunning,
        Func<string?> Blocked,
        Func<string?> Busy);

    /// <summary>
    /// How a change turned out.
    /// Done means pol.exe needs no change or was changed. NextStart means
    /// the change is left for the next start. Denied means Windows refused
    /// the write.
    /// </summary>
    public enum Outcome { Done, NextStart, Denied }

    /// <summary>Whether the switch can be changed right now, and the note
    /// to show with it.</summary>
    public static Reading Read(Target t, bool on, bool clearAtStart)
    {
        // A block from the game wins over the lock note, and Busy is only asked when nothing else
        // blocks.
        var blocked = t.Blocked() ?? t.Busy();
        return blocked is null
            ? new(true, Note(t.ViewerDir, on, clearAtStart))
            : new(false, blocked);
    }

    /// <summary>The note to show under the switch, or null when there is
    /// nothing to say.</summary>
    private static string? Note(string? viewerDir, bool on, bool clearAtStart)
    {
        if (viewerDir is null ||
            !File.Exists(Path.Combine(viewerDir, GameProduct.Viewer.KeyFile)))
            return null;
        var keyExe = Path.Combine(viewerDir, GameProduct.Viewer.KeyFile);
        try
        {
            // For an unknown build with the switch on, an outdated viewer is expected to be
            // updated to a build that can take the flag. Any other unknown build is unsupported.
            if (!LargeAddressAware.IsKnownBuild(keyExe))
                return on
                    ? SignedBuilds.Check(viewerDir) ==
                        ViewerBuild.State.Outdated
                        ? OnNextStartText
                        : UnsupportedText
                    : null;
            var state = LargeAddressAware.Read(keyExe);
            // Turning on is pending while the flag is off. Turning off counts only when a clear at
            // start is still saved and the flag is on.
            bool pending = on ? state == false : clearAtStart && state == true;
            // While the last write was denied, the denied note replaces the next-start note.
            return !pending ? null :
                _lastWriteDenied ? DeniedText :
                on ? OnNextStartText : OffNextStartText;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex,
                "Large Address Aware: could not read the PlayOnline Viewer files");
            return null;
        }
    }

    /// <summary>
    /// Changes pol.exe to match the player's choice now, under the game
    /// files lock, and says how it went. pol.exe is re-read under the lock
    /// before it is written.
    /// </summary>
    public static Outcome Change(
        Target t,
        bool on,
        Func<IDisposable>? holdPrestarts)
    {
        var viewerDir = t.ViewerDir;
        if (viewerDir is null ||
            !File.Exists(Path.Combine(viewerDir, GameProduct.Viewer.KeyFile)))
            return Outcome.Done;
        var keyExe = Path.Combine(viewerDir, GameProduct.Viewer.KeyFile);
        try
        {
            // This comes before the build check, so a pol.exe that already matches is Done even
            // when its build is unknown.
            if (LargeAddressAware.Read(keyExe) == on) return Outcome.Done;
            if (!LargeAddressAware.IsKnownBuild(keyExe))
                return SignedBuilds.Check(viewerDir) ==
                    ViewerBuild.State.Outdated
                    ? Outcome.NextStart : Outcome.Done;
            // Checked before taking the lock, so a blocked change doesn't wait on it.
            if (t.Blocked() is not null) return Outcome.NextStart;
            using var gate = GameFilesLock.TryLock(
                GameFilesLock.Job.LargeAddressAware, TimeSpan.FromSeconds(2));
            // Blocked is checked again because things may have changed during the two-second lock
            // wait.
            if (gate is null || t.Blocked() is not null)
                return Outcome.NextStart;
            // Read again under the lock, since another copy may have written pol.exe while this
            // one waited.
            if (LargeAddressAware.Read(keyExe) == on) return Outcome.Done;
            // No InUse retries here, so the player isn't kept waiting. InUse becomes NextStart.
            var result = TryWrite(t, on, holdPrestarts, retryInUse: false);
            Log.Information(
                "Large Address Aware {Done} {State} in pol.exe: {Result}",
                result == LargeAddressAware.Result.Done
                    ? "turned" : "not turned",
                on ? "on" : "off",
                result?.ToString() ?? "a pol.exe was running");
            // UnknownBuild and Unsupported count as Done because there is nothing left to apply. A
            // running pol.exe (null), InUse and every other result leave the change for the next
            // start.
            return result switch
            {
                LargeAddressAware.Result.Done
                    or LargeAddressAware.Result.UnknownBuild
                    or LargeAddressAware.Result.Unsupported => Outcome.Done,
                LargeAddressAware.Result.Denied => Outcome.Denied,
                _ => Outcome.NextStart
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // pol.exe stays as it is.
            Log.Warning(e,
                "Large Address Aware: could not change pol.exe");
            // pol.exe is unchanged, so the change is left for the next start.
            return Outcome.NextStart;
        }
    }

    /// <summary>
    /// Makes pol.exe match the saved setting: on when the switch is on, and
    /// off again when the player turned it off and it is still to be
    /// cleared at start.
    ///
    /// Nothing is written while the game files lock is held, something
    /// blocks the change or a pol.exe is running; the setting is then left
    /// for a later call.
    /// </summary>
    public static void Apply(
        ISettingsService settings,
        string when,
        Func<IDisposable>? holdPrestarts = null,
        Func<string?>? blocked = null)
    {
        if (!PolPaths.Supported(settings.DetectedRegion)) return;
        Apply(settings, For(settings.DetectedRegion, blocked), when,
            holdPrestarts);
    }

    /// <remarks>Takes a ready-made Target, for callers that built their
    /// own.</remarks>
    internal static void Apply(
        ISettingsService settings,
        Target t,
        string when,
        Func<IDisposable>? holdPrestarts = null)
    {
        try
        {
            // The saved settings come first, so edits that haven't been saved yet are not written
            // into pol.exe. Current is used only when nothing is saved.
            var saved = settings.ReadSaved() ?? settings.Current;
            bool on = saved.LargeAddressAware;
            // With the switch off and no turn-off pending, pol.exe is left as it is, whatever its
            // flag.
            if (!on && !saved.LargeAddressAwareClearAtStart) return;
            if (t.ViewerDir is not { } viewerDir) return;
            var keyExe = Path.Combine(viewerDir, GameProduct.Viewer.KeyFile);
            // This read comes before the lock, so the common case where nothing needs changing
            // takes no lock.
            if (LargeAddressAware.Read(keyExe) == on)
            {
                // pol.exe already matches, so a pending turn-off is done.
                if (!on) ClearDone(settings);
                return;
            }
            // The wait is shorter than Change's two seconds. If the lock is busy, the write is
            // tried again on a later call.
            var gate = GameFilesLock.TryLock(
                GameFilesLock.Job.LargeAddressAware, LockWait);
            try
            {
                if (gate is null)
                {
                    Log.Information(
                        "Large Address Aware not applied {When}: an update or repair is running",
                        when);
                    return;
                }
                if (LargeAddressAware.Read(keyExe) == on)
                {
                    if (!on) ClearDone(settings);
                    return;
                }
                var bld = t.Blocked();
                if (bld is not null)
                {
                    Log.Information(
                        "Large Address Aware not applied {When}: {Reason}", when, bld);
                    return;
                }
                var result = TryWrite(t, on, holdPrestarts, retryInUse: true);
                if (result is not (LargeAddressAware.Result.UnknownBuild
                    or LargeAddressAware.Result.Unsupported))
                {
                    Log.Information(
                        "Large Address Aware {Done} {State} in pol.exe {When}: {Result}",
                        result == LargeAddressAware.Result.Done
                            ? "turned" : "not turned",
                        on ? "on" : "off",
                        when,
                        result?.ToString() ?? "a pol.exe from the PlayOnline Viewer is running");
                }
                else
                {
                    Log.Information(
                        "Large Address Aware not applied {When}: pol.exe is a build Provenance doesn't know, so it was left alone",
                        when);
                }
                // The switch was turned off and pol.exe now matches, so the
                // pending turn-off is done.
                if (result == LargeAddressAware.Result.Done && !on)
                    ClearDone(settings);
            }
            finally { gate?.Dispose(); }
        }
        catch (Exception e)
        {
            // Every failure is only logged, so applying the setting never stops the caller.
            Log.Warning(e, "Large Address Aware not applied {When}", when);
        }
    }

    /// <summary>
    /// Writes pol.exe once, holding back anything that would start PlayOnline
    /// while it does. Returns null when a pol.exe is running.
    /// </summary>
    private static LargeAddressAware.Result? TryWrite(
        Target t, bool on, Func<IDisposable>? hold, bool retryInUse)
    {
        IDisposable? hold0 = null;
        try
        {
            if (hold is not null)
            {
                // The hold is taken before the pol.exe check, so nothing can start PlayOnline
                // between finding it closed and writing the file.
                hold0 = hold();
                // Gives a running pol.exe up to three seconds to close.
                for (int i = 0; i < 10 && t.PolRunning(); i++)
                    Thread.Sleep(300);
            }
            if (t.PolRunning()) return null;
            var keyExe = Path.Combine(t.ViewerDir!, GameProduct.Viewer.KeyFile);
            var result = LargeAddressAware.Set(keyExe, on);
            // With retries on, InUse gets up to four more tries 100 ms apart, so at most five
            // writes and about 400 ms.
            for (int i = 0; retryInUse && i < 4 &&
                result == LargeAddressAware.Result.InUse; i++)
            {
                Thread.Sleep(100);
                result = LargeAddressAware.Set(keyExe, on);
            }
            // InUse and other results leave the denied mark as it was.
            if (result == LargeAddressAware.Result.Denied)
                _lastWriteDenied = true;
            else if (result == LargeAddressAware.Result.Done)
                _lastWriteDenied = false;
            return result;
        }
        finally
        {
            if (hold0 is not null)
            {
                // A failed release is logged, not thrown, so it can't replace the write result or
                // an exception from the write.
                try { hold0.Dispose(); }
                catch (Exception e)
                {
                    Log.Warning(e,
                        "Could not let pre-starts go again after Large Address Aware");
                }
            }
        }
    }

    /// <summary>
    /// Clears the pending turn-off in the settings, on the owner thread,
    /// unless the player has turned the switch back on meanwhile.
    /// </summary>
    private static void ClearDone(ISettingsService settings) =>
        settings.OnOwnerThread(() => settings.SaveChange(s =>
        {
            // Checked again inside the save, so a switch turned back on meanwhile keeps its
            // pending state.
            if (!s.LargeAddressAware && s.LargeAddressAwareClearAtStart)
                s.LargeAddressAwareClearAtStart = false;
        }));
}
