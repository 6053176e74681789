using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Install;

/// <summary>Drives the repair window.</summary>
public partial class RepairViewModel : ObservableObject
{
    /// <summary>Shown once the repair starts, until the first check has the plan it needs.</summary>
    internal const string CheckingText = "This may take a while.";

    /// <summary>Shown when the repair finds nothing wrong.</summary>
    internal const string NoIssuesText = "No issues were found with your FINAL FANTASY XI or PlayOnline Viewer installation data.";

    /// <summary>Shown once the repair finishes fixing things.</summary>
    internal const string DoneText = "The repair completed successfully.";

    /// <summary>Added to the repair confirmation when game files would be replaced.</summary>
    internal const string ModsWarning = "This will also remove any DAT modifications you have applied directly to the game files.";

    /// <summary>What the repair results put in its details box.</summary>
    internal static string DetailsText(RepairResult result)
    {
        // Each product is followed by its files, indented two spaces, with a blank line between
        // products. Fixes follow after one blank line, but only if something came before. Example:
        // one product with two files and one fix gives five lines.
        var lines = new List<string>();
        foreach (var group in result.Replaced)
        {
            if (lines.Count > 0)
            {
                lines.Add("");
            }
            lines.Add(group.Product);
            lines.AddRange(group.Files.Select(f => "  " + f));
        }
        if (result.Fixes.Count > 0 && lines.Count > 0)
        {
            lines.Add("");
        }
        lines.AddRange(result.Fixes);
        return string.Join(Environment.NewLine, lines);
    }

    private readonly IDialogs _dialogs;
    private readonly UiThread _ui = new();
    private readonly PolRegion? _region;
    private readonly Func<IDisposable>? _stopWaitingPol;
    private readonly Action? _beforeRelease;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// These three flags are set by GameRepair callbacks on the worker thread and read on the UI
    /// thread by Cancel and Unchanged, hence volatile.
    /// </summary>
    private volatile bool _changing;
    private volatile bool _fixed;
    private volatile bool _fixing;
    private bool _started;
    private DownloadMeter? _meter;
    private GameProduct _product;
    private bool _repairing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyPropertyChangedFor(nameof(Finished), nameof(ShowDetailsButton))]
    private bool _running;

    [ObservableProperty]
    private string _stage;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _failed;

    [ObservableProperty]
    private bool _succeeded;

    [ObservableProperty]
    private double _fraction;

    [ObservableProperty]
    private bool _indeterminate;

    [ObservableProperty]
    private string _amount;

    [ObservableProperty]
    private string _timeLeft;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDetailsButton))]
    private string _details;

    /// <summary>True while the extra details are shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsButtonText))]
    private bool _showDetails;

    public RepairViewModel(
        IDialogs dialogs,
        PolRegion? region,
        Func<IDisposable>? stopWaitingPol = null,
        Action? beforeRelease = null)
    {
        _dialogs = dialogs;
        _region = region;
        _stopWaitingPol = stopWaitingPol;
        _beforeRelease = beforeRelease;
        // Before any Working callback, the window shows the viewer being checked.
        _product = GameProduct.Viewer;
        _stage = StageText(GameProduct.Viewer, false);
        _status = CheckingText;
        _indeterminate = true;
        _amount = "";
        _timeLeft = "";
        _details = "";
    }

    /// <summary>The repair confirmation. Keeps the default button away from the (possibly very large) amount to download.</summary>
    internal bool ConfirmRepair(int files, long bytes, bool outOfDate, int ffxiFiles)
        => _dialogs.Confirm("Repair game files?", Question(files, bytes, outOfDate, ffxiFiles), "CONTINUE",
            style: ConfirmStyle.SafeKeys);

    /// <summary>The stop confirmation.</summary>
    internal bool ConfirmStop()
        => _dialogs.Confirm("Stop the repair?",
            "The repair will stop after its current step. Run it again later to finish it.", "STOP",
            style: ConfirmStyle.Destructive);

    /// <summary>A run has started and is no longer running.</summary>
    public bool Finished => !Running && _started;

    /// <summary>Asked to stop, while it's still stopping.</summary>
    public bool StopRequested => _cts?.IsCancellationRequested ?? false;

    /// <summary>
    /// Created on first use, so End can run before any progress has been reported.
    /// </summary>
    private DownloadMeter Meter => _meter ??= new DownloadMeter(
        text => Amount = text,
        text => TimeLeft = text,
        fraction => Fraction = fraction);

    /// <summary>There's something to show behind the button. False before anything has finished, so it isn't there to be clicked.</summary>
    public bool ShowDetailsButton => Finished && Details.Length > 0;

    /// <summary>The button's words right now.</summary>
    public string DetailsButtonText => ShowDetails ? "HIDE DETAILS" : "SHOW DETAILS";

    [RelayCommand]
    private void ToggleDetails() => ShowDetails = !ShowDetails;

    /// <summary>What the window says when the repair starts running.</summary>
    internal static string StageText(GameProduct product, bool repairing)
        => (repairing ? "Repairing" : "Checking") + " your " + product.Name + " files...";

    /// <summary>Which product the window is on now. Ignored once the run has ended or been asked to stop.</summary>
    internal void ShowProduct(GameProduct product)
    {
        // Ignoring late product callbacks keeps "Stopping..." and the final texts from being
        // overwritten by the worker thread.
        if (!Running || StopRequested)
        {
            return;
        }
        _product = product;
        Stage = StageText(product, _repairing);
    }

    internal void StartRepairing()
    {
        _repairing = true;
        Stage = StageText(_product, true);
    }

    /// <summary>The repair window's top line for a finished run.</summary>
    internal static string ResultText(RepairResult result)
        => result.FilesReplaced > 0 || result.OtherFixes > 0 ? DoneText : NoIssuesText;

    /// <summary>The repair confirmation's words. Names what the repair will change, so the player knows why the download is as large as it is.</summary>
    internal static string Question(int files, long bytes, bool outOfDate, int ffxiFiles)
    {
        var size = Provenance.Common.Progress.ByteText.Size(bytes, 1, 1, true);
        var mods = ffxiFiles > 0
            ? " This will also remove any DAT modifications you have applied directly to the game files."
            : "";
        // Order matters: 0 wins whatever outOfDate is, and each "when !outOfDate" case must come
        // before its plain case.
        return files switch
        {
            0 => "Repair found an unfinished PlayOnline Viewer update and can finish it, downloading fresh copies of any files that need it.",
            1 when !outOfDate => $"Repair found an issue with 1 file ({size}) and can download a fresh copy to replace it." + mods,
            1 => $"Repair found 1 file that's damaged or out of date ({size}) and can download a fresh copy to replace it." + mods,
            _ when !outOfDate => $"Repair found an issue with {files} files ({size}) and can download fresh copies to replace them." + mods,
            _ => $"Repair found {files} files that are damaged or out of date ({size}) and can download fresh copies to replace them." + mods,
        };
    }

    private const string GameRunningText = "FINAL FANTASY XI is running. Close every FINAL FANTASY XI window, then run the repair again.";

    private const string ViewerRunningText = "PlayOnline is running, either for a logged-in account or in another copy of Provenance. Log out and close it, then run the repair again.";

    internal void MarkStarted() => _started = true;

    /// <summary>
    /// Checks the installed files, asks before replacing any that need it, then replaces them. Removes any copies it downloaded once done, whatever happened.
    /// </summary>
    public async Task RunAsync()
    {
        // Setting _started before the first await makes a second call return at once. MarkStarted
        // has the same effect, leaving RunAsync with nothing to do.
        if (_started)
        {
            return;
        }
        _started = true;
        Running = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var stoppedPol = false;
        IDisposable? hold = null;
        try
        {
            try
            {
                // With no region given, the US install and mirror folder are used.
                var region = _region ?? PolRegion.UnitedStates;
                var mirrorRegion = MirrorLayout.RegionFolder(region);
                var viewerDir = PolPaths.TryGetInstallFolder(region, GameProduct.Viewer);
                var ffxiDir = PolPaths.TryGetInstallFolder(region, GameProduct.Game);
                if (viewerDir is null || ffxiDir is null)
                {
                    End("Nothing to repair",
                        "Provenance couldn't find both the PlayOnline Viewer and FINAL FANTASY XI on this PC. Install the game first.",
                        true);
                    return;
                }
                // The folder two levels above the viewer's folder, or else the drive's root.
                string? installRoot = Directory.GetParent(viewerDir.TrimEnd('\\'))?.Parent?.FullName
                                      ?? Path.GetPathRoot(Path.GetFullPath(viewerDir));
                // Refused here before waiting for the lock; checked again once the lock is held.
                if (await Task.Run(() => PolUpdates.GameRunning(), ct))
                {
                    End("Repair can't start", GameRunningText, failed: true);
                    return;
                }
                // Both stay false through the check. They are set through _ui.Run once the plan is
                // accepted.
                var showSteps = false;
                var downloading = false;
                long checkTotal = 0;
                // Progress<T> posts reports to the synchronization context current when it is
                // created here, so these callbacks don't run on the worker thread.
                IProgress<PatchProgress>? waiting = new Progress<PatchProgress>(p => Status = p.Text);
                IProgress<string> status = new Progress<string>(s =>
                {
                    // Step texts are ignored until steps are shown. A repeated text is skipped so
                    // the meter isn't cleared again for nothing.
                    if (!showSteps || s == Status)
                    {
                        return;
                    }
                    Status = s;
                    Indeterminate = true;
                    Meter.Clear();
                });
                // While downloading without steps to show, the check's total is added, so the bar carries on from the check.
                IProgress<ByteProgress> bytes = new Progress<ByteProgress>(p =>
                {
                    var done = p.Done;
                    var total = p.Total;
                    // Example without steps: the check ends at 500 MB of 500 MB. A download report
                    // of 100 of 200 MB is then shown as 600 of 700 MB, so the bar never jumps back
                    // to zero.
                    if (!downloading)
                    {
                        checkTotal = total;
                    }
                    else if (!showSteps)
                    {
                        done += checkTotal;
                        total += checkTotal;
                    }
                    Indeterminate = false;
                    // A total of 0 counts as complete instead of dividing by zero.
                    Meter.Update(done, total, total > 0 ? (double)done / total : 1, downloading, true);
                });
                // Runs under the game files lock, so nothing else touches the files meanwhile.
                var outcome = await Task.Run(() => GameFilesLock.Locked(GameFilesLock.Job.Repair, ct, waiting, () =>
                {
                    // The lock body runs on a pool thread, so window changes go through _ui.Run.
                    _ui.Run(() => Status = CheckingText);

                    // Refused after the lock is taken, not before: a player could start FINAL FANTASY XI during the wait for the folder, and checking first would let it straight in.
                    if (PolUpdates.GameRunning())
                    {
                        throw new RefusedException(GameRunningText);
                    }

                    // Stops the waiting pol.exe where there is a way to, and gives the viewer a few tries to close.
                    if (_stopWaitingPol is not null)
                    {
                        // Set before the call, so the finally still runs _beforeRelease even if
                        // stopping pol.exe throws and hold stays null.
                        stoppedPol = true;
                        hold = _stopWaitingPol();
                        const int waitTries = 10;
                        // At most 10 waits of 300 ms, about 3 seconds. Waiting on the cancellation
                        // handle returns at once after a stop, so the remaining tries run through
                        // without delay.
                        for (int i = 0; i < waitTries && PolUpdates.ViewerRunning(); i++)
                        {
                            ct.WaitHandle.WaitOne(300);
                        }
                    }
                    if (PolUpdates.ViewerRunning())
                    {
                        // Also checked after the waiting above, so a viewer that didn't close in
                        // time refuses the run.
                        throw new RefusedException(ViewerRunningText);
                    }

                    // Copies left behind by an earlier run are removed first.
                    RemoveStaging(Directory.GetDirectories(Provenance.Common.Security.ProtectedFolders.SubDir("repair")));

                    var staging = Path.Combine(Provenance.Common.Security.ProtectedFolders.SubDir("repair"), Guid.NewGuid().ToString("N"));
                    try
                    {
                        var repair = new GameRepair(MirrorClient.Shared, mirrorRegion)
                        {
                            StagingDir = staging,
                            Status = status.Report,
                            Changing = () => _changing = true,
                            Fixed = () => _fixed = true,
                            Fixing = () => _fixing = true,
                            Working = p => _ui.Run(() => ShowProduct(p)),
                        };
                        // The files to replace are read from the mirror before the player is asked, so nothing is downloaded until there is a question to answer.
                        var plan = repair.PlanAsync(viewerDir, ffxiDir, bytes, ct).GetAwaiter().GetResult();
                        if (plan is null)
                        {
                            // Nothing has been downloaded yet, so nothing was changed.
                            return new Outcome(Ending.NotOnMirror);
                        }

                        Log.Information("Repair plan: {Count} files, {Bytes:N0} bytes, out-of-date patch.ver: {Stale}, PlayOnline Viewer queue: {Queue}, DirectX missing: {DirectX} (PlayOnline Viewer {Viewer}: {ViewerCount}, FINAL FANTASY XI {Ffxi}: {FfxiCount})",
                            plan.Count, plan.Bytes, plan.StaleVersions, plan.QueuePending, plan.DirectXMissing,
                            plan.Indexes[GameProduct.Viewer.Slug].Version, plan.Work[GameProduct.Viewer.Slug].Count,
                            plan.Indexes[GameProduct.Game.Slug].Version, plan.Work[GameProduct.Game.Slug].Count);

                        // Only asked once there is something to replace.
                        var toFix = plan.Count > 0 || plan.QueuePending;
                        if (toFix)
                        {
                            var yes = false;
                            _ui.Run(() => yes = ConfirmRepair(plan.Count, plan.Bytes, plan.StaleVersions.Count > 0,
                                plan.Work[GameProduct.Game.Slug].Count));
                            if (!yes)
                            {
                                return new Outcome(Ending.Declined);
                            }
                        }

                        // Checked again, since either could have started while the player was being asked.
                        if (PolUpdates.GameRunning())
                        {
                            throw new RefusedException(GameRunningText);
                        }
                        if (PolUpdates.ViewerRunning())
                        {
                            throw new RefusedException(ViewerRunningText);
                        }

                        // Out-of-date versions and missing DirectX still get step-by-step status
                        // even when nothing needed the player's consent. With nothing known, the
                        // bar just carries on from the check's total.
                        var known = toFix || plan.StaleVersions.Count > 0 || plan.DirectXMissing;
                        _ui.Run(() =>
                        {
                            downloading = true;
                            if (known)
                            {
                                showSteps = true;
                                StartRepairing();
                                Status = "";
                                Indeterminate = true;
                                Meter.Restart();
                            }
                        });
                        return new Outcome(Ending.Repaired, repair.ApplyAsync(
                            plan, viewerDir, ffxiDir, installRoot, bytes, ct, false).GetAwaiter().GetResult());
                    }
                    finally
                    {
                        // The staging folder goes whether the run repaired, was declined, refused,
                        // cancelled or failed.
                        RemoveStaging([staging]);
                    }
                }), ct);
                // Only Repaired falls through, and it always carries a result.
                switch (outcome.Ending)
                {
                    case Ending.NotOnMirror:
                        End("Repair isn't ready yet",
                            "Repair can't check the latest game update yet. Try again later.", failed: false);
                        return;
                    case Ending.Declined:
                        End("Nothing was changed",
                            "Repair was cancelled before any files were changed.", failed: false);
                        return;
                }
                var result = outcome.Result;
                Log.Information("Repair finished: {Files} files replaced, {Other} other things fixed",
                    result.FilesReplaced, result.OtherFixes);
                Done(ResultText(result), DetailsText(result));
            }
            catch (RefusedException r)
            {
                End("Repair can't start", r.Message, failed: true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                End("Repair Cancelled", Unchanged(), failed: false);
            }
            catch (MirrorUnusableException m)
            {
                // The mirror answered but couldn't be used, which is different from the mirror being unreachable.
                Log.Error("Repair: the mirror could not be used: {Reason}", m.Message);
                End("Repair didn't finish", "Repair couldn't download what it needs. Try again later. " + Unchanged(), failed: true);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                Log.Error("Repair: the mirror is unreachable: {Reason}", ex.Message);
                End("Repair didn't finish", "Repair couldn't connect to download what it needs. Check your internet connection, then try again. " + Unchanged(), failed: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Repair failed");
                End("Repair didn't finish",
                    Common.ErrorText.Of(ex, "Repair ran into a problem and stopped. " + Unchanged()), failed: true);
            }
        }
        finally
        {
            if (stoppedPol)
            {
                // Lets the waiting pol.exe go again.
                try
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            // _beforeRelease runs first. hold is disposed even if _beforeRelease
                            // throws.
                            _beforeRelease?.Invoke();
                        }
                        finally
                        {
                            hold?.Dispose();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Logged rather than rethrown, so Running still becomes false below.
                    Log.Warning(ex, "Could not start the waiting pol.exe again after the repair");
                }
            }
            // Cleared last, so Finished, the details button and the stop command only change after
            // the final texts are set.
            Running = false;
        }
    }

    private bool CanCancel() => Running;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        var cts = _cts;
        // A second stop while already stopping does nothing.
        if (cts is null || cts.IsCancellationRequested)
        {
            return;
        }
        cts.Cancel();
        Stage = "Stopping...";
        // Says nothing was changed only while no change callback has fired yet.
        Status = _changing || _fixed || _fixing
            ? "The repair will stop after its current step."
            : "Nothing was changed.";
    }

    /// <summary>Removes the given staging folders, logging any that can't be removed.</summary>
    private static void RemoveStaging(IEnumerable<string> dirs)
    {
        foreach (var dir in dirs)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // Missing folders are skipped. Only IO and access errors are logged and passed
                    // over; others propagate.
                    Directory.Delete(dir, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Could not remove {Dir}", dir);
            }
        }
    }

    private string Unchanged()
    {
        if (!_changing)
        {
            // Replaced files outrank other fixes in the message. _fixing alone doesn't change it.
            return _fixed ? "Some fixes might already have been made. Run the repair again to finish." : "Nothing was changed.";
        }
        return "Some files might already have been replaced. Run the repair again to finish.";
    }

    internal void Done(string text, string details = "")
    {
        // An empty stage leaves just the result text on show.
        End("", text, false);
        // Details is set here, but the button shows only once Running turns false in RunAsync's
        // finally.
        Details = details;
        Succeeded = true;
    }

    internal void End(string stage, string text, bool failed)
    {
        Stage = stage;
        Status = text;
        Failed = failed;
        Indeterminate = false;
        Meter.End();
    }

    /// <summary>A repair that cannot run.</summary>
    private sealed class RefusedException : Exception
    {
        public RefusedException(string message) : base(message)
        {
        }
    }

    /// <summary>What a repair ended up doing, along with what it did when it did replace something.</summary>
    private sealed record Outcome(Ending Ending, RepairResult? Result = null);

    /// <summary>What came out of a repair's last check.</summary>
    private enum Ending
    {
        /// <summary>The mirror does not have a matching revision.</summary>
        NotOnMirror,

        /// <summary>The player was asked and said no.</summary>
        Declined,

        /// <summary>The repair ran.</summary>
        Repaired,
    }
}
