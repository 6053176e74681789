using System.ComponentModel;
using System.Diagnostics;
using Provenance.Common.Game;
using Provenance.Common.Install;
using Provenance.Common.PolFormat;
using Serilog;

namespace Provenance.Common.Patcher;

/// <summary>
/// Runs the PlayOnline Viewer and FINAL FANTASY XI updates, refusing while a pol.exe from this install would hold the files.
/// </summary>
public static class PolUpdates
{
    public static PatchResult UpdateViewer(string viewerDir, PolRegion region, IProgress<PatchProgress>? progress,
        Action? freeFiles, CancellationToken ct, Action<bool>? afterQueued = null)
        => UpdateViewer(viewerDir, progress, freeFiles, ct, afterQueued,
            beforeChange => GameUpdate.Run(PatchProduct.Viewer(viewerDir, region), region, progress, beforeChange, ct,
                null, null, MirrorCheck.Shared, null));

    internal static PatchResult UpdateViewer(string viewerDir, IProgress<PatchProgress>? progress, Action? freeFiles,
        CancellationToken ct, Action<bool>? afterQueued, Func<Action, PatchResult> check)
        => GameFilesLock.Locked(GameFilesLock.Job.ViewerUpdate, ct, progress, () =>
        {
            // Captured before anything is applied, so afterQueued learns whether files were
            // already waiting when this run began.
            var idle = !ViewerQueue.QueuedWorkPending(viewerDir);
            // Safe runs before any file is touched. It calls freeFiles first, then refuses if a
            // pol.exe from this viewer folder is still running.
            void Safe()
            {
                freeFiles!();
                if (ViewerRunning()) throw Shown.Mark(new InvalidOperationException(
                    "PlayOnline needs an update, but another PlayOnline window from this install is open. Log that account out and close it, then log in again."));
            }
            void ApplyPending()
            {
                // When nothing is queued, nothing is freed and nothing is refused.
                if (!ViewerQueue.QueuedWorkPending(viewerDir)) return;
                Safe();
                ViewerQueue.ApplyQueued(viewerDir);
            }
            ApplyPending();
            afterQueued?.Invoke(idle);
            // The update run gets Safe as its before-change hook, so it frees files and refuses on
            // the same terms before it writes.
            var result = check(Safe);
            // Runs again after the check, so any renames or staged copies waiting now are put in
            // place.
            ApplyPending();
            Log.Information("{Product} update check: {Result}", GameProduct.Viewer.Name, result);
            return result;
        });

    public static PatchResult UpdateFfxi(string ffxiDir, string viewerDir, PolRegion region,
        VersionCheck? known, IProgress<PatchProgress>? progress, CancellationToken ct)
        => GameFilesLock.Locked(GameFilesLock.Job.GameUpdate, ct, progress, () =>
        {
            var result = GameUpdate.Run(PatchProduct.Ffxi(ffxiDir, viewerDir, region), region, progress,
                () =>
                {
                    // Only this game check guards the write, so a running viewer alone does not
                    // block a game update.
                    if (GameRunning()) throw Shown.Mark(new InvalidOperationException(
                        "FINAL FANTASY XI needs an update, but the game is running. Close every FINAL FANTASY XI window, then press Play again."));
                }, ct, known, null, MirrorCheck.Shared, null);
            Log.Information("{Product} update check: {Result}", GameProduct.Game.Name, result);
            return result;
        });

    public static VersionCheck CheckFfxi(string ffxiDir, string viewerDir, PolRegion region,
        IProgress<PatchProgress>? progress, CancellationToken ct)
        => GameFilesLock.Locked(GameFilesLock.Job.GameUpdate, ct, progress, () =>
        {
            var product = PatchProduct.Ffxi(ffxiDir, viewerDir, region);
            progress?.Report(new PatchProgress(PatchPhase.Check, $"Checking for {product.Name} updates...", -1));
            // Takes the same GameUpdate lock as UpdateFfxi, so a check never overlaps a game
            // update. There is no before-change hook because nothing is written.
            return MirrorCheck.Shared.Check(new PolUpdater(product, null, 4), ct);
        });

    private static bool AnyPol(Func<Process, bool> match)
    {
        var all = Process.GetProcessesByName("pol");
        // Any stops at the first match, and match may throw, so every Process is disposed in
        // finally.
        try { return all.Any(match); }
        finally { foreach (var p in all) p.Dispose(); }
    }

    /// <summary>Is a pol.exe running out of this install's viewer folder?</summary>
    public static bool ViewerRunning() => AnyPol(p => ProcessStamp.Of(p.Id) is { } stamp && IsViewerPol(stamp));

    /// <summary>
    /// Is a pol.exe running out of this install's viewer folder, and FINAL FANTASY XI loaded into it?
    /// A game client running straight out of Viewer\ is pol.exe from the same folder, so this is the only sure test once something has launched.
    /// </summary>
    public static bool GameRunning() => AnyPol(p =>
    {
        // A process whose stamp cannot be read, or that runs from another folder, never counts.
        if (ProcessStamp.Of(p.Id) is not { } stamp || !IsViewerPol(stamp)) return false;
        try { return p.Modules.Cast<ProcessModule>().Any(m => m.ModuleName.Equals(GameProduct.Game.KeyFile, StringComparison.OrdinalIgnoreCase)); }
        // The process exited, or its modules cannot be read from here.
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { return true; }
    });

    /// <summary>Does this pol.exe run from this install's viewer folder? Internal so a test can stand in a fake.</summary>
    internal static Func<ProcessStamp, bool> IsViewerPol { get; set; } = stamp => stamp.IsViewerPol();
}
