/*
 * Installs the viewer and the game for one region, either from the mirror or from downloaded
 * parts, and reports each stage through bindable properties. The constructor fixes the region (the
 * caller's, or an automatic pick from the Windows locale that RegionIndex can override) and checks
 * free space whenever a folder changes. Start checks for running clients and a clashing install,
 * locks the region, claims a work folder, tries InstallFromMirrorAsync, and otherwise downloads,
 * checks and unpacks parts before running the installers. Both paths run the installers under a
 * cross-process game-files lock and end in Finished, which raises Installed. Each Start makes a
 * CancellationTokenSource that Cancel reads, and CurrentStep drives StepText, StoppedText and
 * ConfirmStop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game;
using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;
using Provenance.Common.Security;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Install;

/// <summary>
/// Installs PlayOnline Viewer and FINAL FANTASY XI, from the mirror or from
/// Square Enix's parts. It picks the region from the PC, downloads, checks
/// every part, unpacks and runs the installers.
/// </summary>
public partial class InstallViewModel : ObservableObject
{
    /// <summary>
    /// Shared by the mirror path and the parts path, which both end in its RunInstallAsync.
    /// </summary>
    private readonly GameInstaller _installer = new();
    /// <summary>
    /// Can change only through OnRegionIndexChanged, which ignores changes once RegionLocked is
    /// set.
    /// </summary>
    private PolRegion _region;
    /// <summary>
    /// Fixed at construction and used when RegionIndex is 0.
    /// </summary>
    private readonly PolRegion _autoRegion;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Called on a worker thread at the start of Start, and its result is disposed in Start's
    /// finally block.
    /// </summary>
    private readonly Func<IDisposable>? _holdPrestarts;
    /// <summary>
    /// Turns byte counts into DownloadText, TimeLeftText and DownloadFraction through the callbacks
    /// given in the constructor.
    /// </summary>
    private readonly DownloadMeter _meter;
    /// <summary>
    /// Replaced on each Start; Cancel reads it to stop the current run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set whenever InstallFromMirrorAsync runs and kept after a fallback, so FirstUpdateSizeAsync
    /// on the parts path can still use its GameIndex.
    /// </summary>
    private InstallFromMirror? _mirror;

    /// <summary>
    /// Staging subfolder inside the work folder; it is also listed among ownNames so the
    /// work-folder check counts it as the install's own.
    /// </summary>
    private const string MirrorFolder = "mirror";

    /// <summary>
    /// Order matters: RegionIndex n maps to RegionValues[n - 1], and RegionValues[0] is the
    /// automatic fallback, so the filter is expected to leave at least one region.
    /// </summary>
    private static readonly PolRegion[] RegionValues = new[]
        { PolRegion.Europe, PolRegion.UnitedStates, PolRegion.Japan }
        .Where(r => GameInstaller.CanInstall(r)
                    && PolPaths.Supported(r)).ToArray();

    /// <summary>The locale this PC's Windows language picks, checked in a test.</summary>
    internal static Func<PolRegion> LocaleRegionForTest { get; set; } = PolLocale.FromWindows;

    /// <summary>
    /// The region being installed. Hidden and taken from the page's region when
    /// the install opens from the activation page; shown with a switch on the
    /// install-only page.
    /// </summary>
    internal PolRegion Region => _region;

    /// <summary>
    /// Set by Start once its checks pass, so the region can't change while files are being written.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChooseRegion))]
    private bool _regionLocked;

    /// <summary>Index 0 is "Auto"; 1..n are Eur, Usa, Jp on the install page.</summary>
    [ObservableProperty]
    private int _regionIndex;

    /// <summary>
    /// True when no region was given or the given one isn't in RegionValues.
    /// </summary>
    public bool ShowRegionChoice { get; }

    /// <summary>
    /// "Auto (name)" first, then the names in RegionValues order, so a list index equals
    /// RegionIndex.
    /// </summary>
    public IReadOnlyList<string> RegionChoices { get; }

    public bool CanChooseRegion => !RegionLocked;

    /// <summary>
    /// The parent folder; GameFolderText shows the SquareEnix subfolder the game goes into, and
    /// each change re-runs UpdateSpace.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameFolderText))]
    private string _installFolder = "";

    [ObservableProperty]
    private string _downloadFolder = "";

    [ObservableProperty]
    private string _totalGb = "";

    [ObservableProperty]
    private string _freeSpaceText = "";

    /// <summary>
    /// Gates StartCommand through CanStartInstall.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _enoughSpace = true;

    /// <summary>
    /// Also blanks StepText when false and re-enables StartCommand when a run ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(StepText))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _running;

    /// <summary>
    /// Set only by Finished; once true, CanStartInstall stays false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    private bool _done;

    public bool CanStart => !Running && !Done;

    /// <summary>
    /// Becomes CONTINUE after a cancel and TRY AGAIN after a failure.
    /// </summary>
    [ObservableProperty]
    private string _startLabel = "DOWNLOAD AND INSTALL";

    [ObservableProperty]
    private string _stage = "Ready to install";

    [ObservableProperty]
    private string _detail = "";

    [ObservableProperty]
    private double _downloadFraction;

    [ObservableProperty]
    private string _downloadText = "";

    [ObservableProperty]
    private string _timeLeftText = "";

    /// <summary>
    /// True while work has no measured fraction, for example while waiting for the game-files lock.
    /// </summary>
    [ObservableProperty]
    private bool _stageIndeterminate;

    /// <summary>0 downloading, 1 unpacking, 2 installing, 3 done.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepText))]
    private int _currentStep;

    /// <summary>
    /// The mirror path has two steps and the parts path three, so StepText counts differently.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepText))]
    private bool _fromMirror;

    /// <summary>
    /// For example, InstallFolder D:\Games gives "The game will be installed in
    /// D:\Games\SquareEnix."
    /// </summary>
    public string GameFolderText => string.IsNullOrWhiteSpace(InstallFolder)
        ? "" : "The game will be installed in " + Path.Combine(InstallFolder, "SquareEnix") + ".";

    /// <summary>
    /// For example, FromMirror true with CurrentStep 0 reads "Step 1 of 2: Download", and with step
    /// 2 reads "Step 2 of 2: Install"; step 1 is set only on the parts path.
    /// </summary>
    public string StepText => !Running ? "" : CurrentStep switch
    {
        0 => "Step 1 of " + (FromMirror ? 2 : 3) + ": Download",
        1 => "Step 2 of 3: Unpack",
        2 => FromMirror ? "Step 2 of 2: Install" : "Step 3 of 3: Install",
        _ => "Finishing",
    };

    /// <summary>Where the install stopped, seen from the pill.</summary>
    internal static string StoppedText(int step) => step switch
    {
        0 => "The download was stopped. It'll carry on from where it left off.",
        1 => "Unpacking was stopped. The download is kept, so press Continue to carry on with the install.",
        _ => "The install was stopped before it finished. Press Continue to finish it.",
    };

    /// <summary>
    /// Raised only from Finished, after Done is already true.
    /// </summary>
    public event Action? Installed;

    public InstallViewModel(IDialogs dialogs, PolRegion? region,
        Func<IDisposable>? holdPrestarts = null)
    {
        _dialogs = dialogs;
        // A null region, or one not in RegionValues, shows the choice and falls back to the
        // automatic region.
        ShowRegionChoice = region is not { } given || !RegionValues.Contains(given);
        var locale = LocaleRegionForTest();
        // A locale whose region can't be installed falls back to the first entry in RegionValues.
        _autoRegion = RegionValues.Contains(locale) ? locale : RegionValues[0];
        var names = new List<string> { "Auto (" + PolPaths.RegionName(_autoRegion) + ")" };
        names.AddRange(RegionValues.Select(PolPaths.RegionName));
        RegionChoices = new ReadOnlyCollection<string>(names);
        // The null-forgiving read holds because ShowRegionChoice is false only when region has a
        // value.
        _region = ShowRegionChoice ? _autoRegion : region!.Value;
        _holdPrestarts = holdPrestarts;
        // Each callback writes one bound property, so the meter never touches the view directly.
        _meter = new DownloadMeter(text => DownloadText = text,
            text => TimeLeftText = text, f => DownloadFraction = f);
        InstallFolder = Path.Combine(AppPaths.ProgramFilesX86, "PlayOnline");
        DownloadFolder = AppPaths.ProgramData;
        // One decimal place, recomputed in OnRegionIndexChanged when the region changes.
        TotalGb = ByteText.Gb(GameInstaller.TotalBytes(_region), 1);
        // Setting InstallFolder already ran UpdateSpace while DownloadFolder was still empty,
        // which left EnoughSpace false; this call recomputes with both folders set.
        UpdateSpace();
    }

    partial void OnRegionIndexChanged(int value)
    {
        // Valid values run from 0 to RegionValues.Length inclusive, because 0 is Auto; with three
        // regions, 3 picks RegionValues[2].
        if (RegionLocked || value < 0 || value > RegionValues.Length) return;
        _region = value == 0 ? _autoRegion : RegionValues[value - 1];
        TotalGb = ByteText.Gb(GameInstaller.TotalBytes(_region), 1);
    }

    partial void OnInstallFolderChanged(string value) => UpdateSpace();

    partial void OnDownloadFolderChanged(string value) => UpdateSpace();

    /// <summary>Says whether both drives have room for the download and the install together.</summary>
    private void UpdateSpace()
    {
        var game = InstallFolder;
        var download = DownloadFolder;
        // Empty or relative paths, such as "Games", disable Start before any drive is queried.
        if (!Path.IsPathFullyQualified(game) || !Path.IsPathFullyQualified(download))
        {
            EnoughSpace = false;
            FreeSpaceText = "Choose full folder paths, such as C:\\Program Files (x86)\\PlayOnline.";
            return;
        }

        try
        {
            var gameRoot = Path.GetPathRoot(Path.GetFullPath(game))!;
            // A UNC root such as \\server\share can't be measured, so Start stays enabled and the
            // download drive isn't checked here; LockWorkFolder later refuses a download folder
            // that isn't on a fixed local drive.
            if (gameRoot.StartsWith(@"\\", StringComparison.Ordinal))
            {
                EnoughSpace = true;
                FreeSpaceText = "Provenance can't check the free space on a network folder.";
                return;
            }
            var freeGame = new DriveInfo(gameRoot).AvailableFreeSpace;
            var downloadRoot = Path.GetPathRoot(Path.GetFullPath(download))!;
            // Separate local drives are each checked against their own need; a UNC download root
            // falls to the single-drive branch, which checks only the game drive.
            if (!downloadRoot.StartsWith(@"\\", StringComparison.Ordinal)
                && !string.Equals(downloadRoot, gameRoot, StringComparison.OrdinalIgnoreCase))
            {
                var freeDownload = new DriveInfo(downloadRoot).AvailableFreeSpace;
                // For example, 40 GB free for the game and 10 GB free for the download passes 16.5
                // GB but fails 15.5 GB, so EnoughSpace is false.
                EnoughSpace = freeGame >= GameDriveBytes && freeDownload >= DownloadDriveBytes;
                FreeSpaceText = $"There's {ByteText.Gb(freeGame, 1)} free on {gameRoot} for the game, " +
                                $"which needs about {ByteText.Gb(GameDriveBytes, 1)}. " +
                                $"There's {ByteText.Gb(freeDownload, 1)} free on {downloadRoot} for the download, " +
                                $"which needs about {ByteText.Gb(DownloadDriveBytes, 1)}.";
            }
            else
            {
                // A single drive that holds both needs room for the game and the download together.
                EnoughSpace = freeGame >= GameDriveBytes + DownloadDriveBytes;
                // Both needs add to 32,000,000,000 bytes, shown with no decimal place.
                FreeSpaceText = $"There's {ByteText.Gb(freeGame, 1)} free on {gameRoot}, and the install needs " +
                                $"about {ByteText.Gb(GameDriveBytes + DownloadDriveBytes, 0)}.";
            }
        }
        catch
        {
            // Any failure while reading the drive, such as a drive that isn't present, disables
            // Start.
            EnoughSpace = false;
            FreeSpaceText = "Provenance can't read how much space is free on that drive.";
        }
    }

    /// <summary>The game needs about 16.5 GB on the one it installs into.</summary>
    private const long GameDriveBytes = 16_500_000_000L;

    /// <summary>The download folder needs the download open and the unpacked copy of the files.</summary>
    private const long DownloadDriveBytes = 15_500_000_000L;

    /// <summary>The folder the game is installed into.</summary>
    [RelayCommand]
    private void BrowseInstall()
    {
        // A null path means the dialog was dismissed, so the folder stays as it was.
        var path = _dialogs.PickFolder("Choose where to install FINAL FANTASY XI");
        if (path != null) InstallFolder = path;
    }

    /// <summary>The folder the download and the unpacked files go into.</summary>
    [RelayCommand]
    private void BrowseDownload()
    {
        var path = _dialogs.PickFolder("Choose where to keep the downloaded installer");
        if (path != null) DownloadFolder = path;
    }

    /// <summary>
    /// Enabled only when CanStartInstall holds: not running, not done, and enough space.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartInstall))]
    private async Task Start()
    {
        // Stops a second run from overlapping one already in progress.
        if (Running) return;
        Running = true;
        Done = false;
        // Clears the previous run's speed and estimate so they don't carry into this one.
        _meter.Restart();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // The installer window asks Windows not to let the PC sleep while it's
        // open, so a download that's slow to find its next piece still finishes.
        KeepAwake.Hold();
        // Declared outside the try block so the finally block can release whatever was taken
        // before a failure.
        IDisposable? hold = null;
        InstallWorkFolder.WorkFolder? workFolder = null;

        try
        {
            Stage = "Preparing";
            StageIndeterminate = true;
            Detail = "Checking this PC...";
            Log.Information("Install: region {Region}", _region);

            if (_holdPrestarts != null)
            {
                // Runs with CancellationToken.None, so the hold is always taken and then released
                // in finally; the wait is at most 10 × 300 ms, or 3 seconds.
                await Task.Run(() =>
                {
                    hold = _holdPrestarts();
                    // Give a game that's closing a moment to let go of its files.
                    for (var i = 0; i < 10 && PolUpdates.ViewerRunning(); i++)
                        Thread.Sleep(300);
                }, CancellationToken.None);
            }
            // Handles are only needed for the count, so they are disposed right away.
            var running = Process.GetProcesses()
                .Where(p => p.ProcessName.Equals("pol", StringComparison.OrdinalIgnoreCase)
                            || p.ProcessName.Equals("polboot", StringComparison.OrdinalIgnoreCase))
                .ToList();
            running.ForEach(p => p.Dispose());
            if (running.Count > 0)
                throw Shown.Mark(new InvalidOperationException(
                    "PlayOnline or FINAL FANTASY XI is running, or another copy of Provenance " +
                    "has it open in the background. Close it or exit that copy of Provenance, " +
                    "then press Try again."));

            // A non-null result is a message, thrown here and shown through ErrorText in the
            // general catch.
            var other = InstallFolderCheck.OtherVersionIn(
                InstallFolder, _region,
                PolPaths.TryGetInstallFolder);
            if (other != null) throw Shown.Mark(new InvalidOperationException(other));

            // The region is fixed now, so the switch locks before any files move.
            RegionLocked = true;

            // The names the install itself puts in the work folder.
            var parts = GameInstaller.PartsFor(_region).ToList();
            // Each part adds its file name and its ".part" partial name, for example "x.exe" and
            // "x.exe.part", plus the unpacked, logs and mirror folders.
            var ownNames = parts.SelectMany(p => new[] { p.FileName, p.FileName + ".part" })
                .Concat(new[] { "unpacked", "logs", MirrorFolder });
            Detail = "Checking the download folder...";
            // Runs on a worker thread; the returned WorkFolder is disposed in finally to release
            // it.
            workFolder = await Task.Run(() => LockWorkFolder(ownNames), ct);
            var work = workFolder.Path;

            // True means the mirror path finished the install; the return still runs the finally
            // block.
            if (await InstallFromMirrorAsync(work, ct)) return;

            var unpacked = Path.Combine(work, "unpacked");
            var root = await _installer.DownloadAndExtractAsync(_region, work, unpacked, new DownloadSteps
            {
                Downloading = () =>
                {
                    CurrentStep = 0;
                    Stage = "Downloading FINAL FANTASY XI";
                    StageIndeterminate = false;
                },
                Part = step =>
                {
                    // Index is zero-based, so index 2 of 5 shows "Part 3 of 5".
                    Detail = $"Part {step.Index + 1} of {step.Count}";
                    return new Progress<long>(bytes =>
                    {
                        // Bytes from earlier parts plus this part's bytes over the total;
                        // DoneBefore 2 GB plus 0.5 GB over 10 GB gives 0.25.
                        var done = step.DoneBefore + bytes;
                        _meter.Update(done, step.Total, (double)done / step.Total, true, true, "parts");
                    });
                },
                Unpacking = () =>
                {
                    CurrentStep = 1;
                    Stage = "Unpacking";
                    Detail = "Checking the downloaded files...";
                    // Resets the download bar before the check and unpack work reports its own
                    // progress.
                    DownloadFraction = 0;
                },
                UnpackProgress = () => LocalProgress("Unpacking the installer..."),
                CheckProgress = () => LocalProgress(),
                Damaged = e => Log.Warning("{Part} failed its MD5 check before unpacking; downloading it again", e.Part),
            }, ct);

            CurrentStep = 2;
            Stage = "Installing";
            // Clears the download reading before install progress starts.
            _meter.Clear();
            IReadOnlyList<string> warnings;
            // The viewer and game installers rewrite files a running client
            // also holds, so the install waits its turn.
            using (await UpdateLockAsync(ct))
            {
                // payloadInPlace is false here and true on the mirror path, the only difference
                // between the two calls.
                warnings = await _installer.RunInstallAsync(root, InstallFolder,
                    Path.Combine(work, "logs"), _region, InstallStepProgress(),
                    ct, payloadInPlace: false);
                // Written inside the lock, before it is released.
                FfxiSettings.WriteFirstStartSettings(_region);
            }

            StageIndeterminate = true;
            Detail = "Removing the installer files...";
            // Runs with CancellationToken.None, so the clean-up starts even if Cancel was pressed
            // by then.
            await Task.Run(() => InstallParts.RemoveParts(work, _region), CancellationToken.None);

            // Null leaves the size out of the finishing text.
            var firstUpdate = await FirstUpdateSizeAsync(ct);
            Log.Information("Install finished in {Folder}; warnings: {Warnings}", InstallFolder, warnings);
            Finished(PartsNextText(firstUpdate), warnings);
        }
        catch (OperationCanceledException)
        {
            // The cancel token can stop the run at any await that takes it, and CurrentStep picks
            // what StoppedText says was kept.
            Stage = "Cancelled";
            StartLabel = "CONTINUE";
            Detail = StoppedText(CurrentStep);
        }
        catch (Exception ex)
        {
            // Any other failure, including the marked messages thrown above, lands here and
            // re-enables Start as TRY AGAIN.
            Log.Error(ex, "Install failed");
            Stage = "The install didn't finish";
            StartLabel = "TRY AGAIN";
            Detail = ErrorText.Of(ex,
                "Provenance ran into a problem during the install. Press Try again.");
        }
        finally
        {
            // Releasing here reopens the prestart gate as soon as the run ends, whether it
            // succeeded, failed or was cancelled.
            if (hold != null)
            {
                // Don't leave the page's prestart gate closed until the page is
                // closed: that would stand the pre-starting game back until then.
                try { hold.Dispose(); }
                catch (Exception ex) { Log.Warning(ex, "Could not let pre-starts go again after the install"); }
            }
            // Releases the work folder claimed by LockWorkFolder, if it was reached.
            workFolder?.Dispose();
            // Paired with KeepAwake.Hold at the top of Start.
            KeepAwake.Release();
            _meter.End();
            StageIndeterminate = false;
            // Set last, so StartCommand is re-enabled only after all clean-up has run.
            Running = false;
        }
    }

    /// <summary>The work folder the install unpacks into, checked before it's used.</summary>
    private InstallWorkFolder.WorkFolder LockWorkFolder(IEnumerable<string> ownNames)
    {
        // A full path with no trailing separator, so C:\Data\ and C:\Data are checked as the same
        // folder.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DownloadFolder));
        // Refuses network and removable drives before anything is created there.
        if (!PathSafety.OnLocalFixedDrive(folder))
        {
            Log.Warning("Download folder {Folder} refused: it isn't on a fixed drive in this PC", folder);
            throw Shown.Mark(new InvalidOperationException(
                "The download folder has to be on a drive in this PC, not a network or removable one. " +
                "Choose another folder, such as C:\\ProgramData\\Provenance."));
        }
        try
        {
            // A null result becomes a shown error; PathSafety.AdminOnlyProblem is the check
            // HoldWorkFolder applies to the folder.
            return InstallWorkFolder.HoldWorkFolder(folder, ownNames.ToList(),
                PathSafety.AdminOnlyProblem)
                ?? throw Shown.Mark(new InvalidOperationException(
                    "Provenance couldn't make its own folder in " + folder +
                    ". Choose another download folder."));
        }
        catch (InstallWorkFolder.FolderRefusedException ex)
        {
            // A refused folder becomes a message asking for a folder only administrators can
            // change.
            Log.Warning("Download folder {Folder} refused: {Why}", folder, ex.Message);
            throw Shown.Mark(new InvalidOperationException(
                "The installer runs as admin, so its download folder has to be one only " +
                "administrators can change. Choose another folder, such as C:\\ProgramData\\Provenance."));
        }
    }

    /// <summary>
    /// Shared by both install paths; Progress reports on the synchronization context it was created
    /// on.
    /// </summary>
    private Progress<InstallProgress> InstallStepProgress() =>
        new(p =>
        {
            Detail = p.Detail;
            // A negative fraction marks progress with no measured amount.
            StageIndeterminate = p.Fraction < 0;
            // The step key keeps each product's readings apart in the meter, falling back to the
            // detail text.
            object step = p.Product?.Slug ?? p.Detail;
            // With a byte total the full meter runs; without one, only the bar moves and the text
            // is cleared.
            if (p.TotalBytes > 0)
            {
                _meter.Update(p.DoneBytes, p.TotalBytes, p.Fraction, false, false, step);
                return;
            }
            _meter.Bar(p.Fraction, step);
            _meter.Clear();
        });

    /// <summary>Progress for work done on this PC, such as checking and unpacking the parts.</summary>
    private Progress<ByteProgress> LocalProgress(string? detail = null)
    {
        // A fresh object per call gives each LocalProgress its own step in the meter.
        var step = new object();
        return new Progress<ByteProgress>(p =>
        {
            if (detail != null) Detail = detail;
            // A zero total gives fraction 0 rather than a division by zero.
            _meter.Update(p.Done, p.Total, p.Total > 0 ? (double)p.Done / p.Total : 0, false, true, step);
        });
    }

    /// <summary>
    /// With next null and no warnings, Detail reads "installed and updated"; any warnings are
    /// appended, joined by spaces.
    /// </summary>
    private void Finished(string? next, IReadOnlyList<string> warnings)
    {
        // Step 3 makes StepText read "Finishing" if it is shown at all.
        CurrentStep = 3;
        StageIndeterminate = false;
        Stage = "Installed";
        Detail = (next == null
                     ? "PlayOnline Viewer and FINAL FANTASY XI have been successfully installed and updated."
                     : "PlayOnline Viewer and FINAL FANTASY XI have been successfully installed. " + next)
                 + (warnings.Count == 0 ? "" : " " + string.Join(" ", warnings));
        // Set before Installed fires, so handlers already see the finished state.
        Done = true;
        Installed?.Invoke();
    }

    /// <summary>The download size the mirror promises for the first game update.</summary>
    private async Task<long?> FirstUpdateSizeAsync(CancellationToken ct)
    {
        // Returns null when the mirror gave no game index or either install folder can't be found.
        if (_mirror?.GameIndex is not { } index
            || PolPaths.TryGetInstallFolder(_region, GameProduct.Game) is not { } ffxiDir
            || PolPaths.TryGetInstallFolder(_region, GameProduct.Viewer) is not { } viewerDir)
            return null;

        Detail = "Checking how big the game's first update is...";
        var step = new object();
        // A zero total shows a full bar, fraction 1.
        var scanned = new Progress<ByteProgress>(p =>
        {
            StageIndeterminate = false;
            _meter.Update(p.Done, p.Total, p.Total > 0 ? (double)p.Done / p.Total : 1, false, true, step);
        });
        try
        {
            // The installed versions the update size is measured from.
            var local = PatchVer.Read(PatchProduct.Ffxi(ffxiDir, viewerDir, _region));
            var size = await Task.Run(() => MirrorUpdater.DownloadSizeAsync(
                MirrorClient.Shared, MirrorLayout.RegionFolder(_region), GameProduct.Game.Slug,
                ffxiDir, local, index, scanned, ct), ct);
            // A null size means the mirror has no usable copy.
            Log.Information("First game update size: {Size}", size is { } bytes ? $"{bytes:N0} bytes from the Provenance mirror" : "the mirror has no usable copy");
            return size;
        }
        catch (Exception ex)
        {
            // Any failure just leaves the size out of the finishing text.
            Log.Information("First game update size not worked out: {Reason}", ex.Message);
            return null;
        }
        finally
        {
            // Clears the meter whether or not the size was found.
            _meter.Clear();
        }
    }

    /// <summary>Holds the cross-process game-files lock for the whole update; waits, showing the
    /// other job it's queued behind.</summary>
    private async Task<IDisposable> UpdateLockAsync(CancellationToken ct)
    {
        // While queued, shows the text about the job it is waiting behind.
        var waiting = new Progress<PatchProgress>(p =>
        {
            StageIndeterminate = true;
            Detail = p.Text;
        });
        // Taken on a worker thread because waiting may block; disposing the result releases the
        // lock.
        return await Task.Run(() =>
            GameFilesLock.Lock(GameFilesLock.Job.Install, ct, waiting), ct);
    }

    /// <summary>
    /// If the mirror has copies of both programs, installs from those instead
    /// of the parts. Returns false to fall through to the parts path.
    /// </summary>
    internal async Task<bool> InstallFromMirrorAsync(string work, CancellationToken ct)
    {
        // Staged files go under the work folder, never under InstallFolder.
        var staging = Path.Combine(work, MirrorFolder);
        // Kept in _mirror so FirstUpdateSizeAsync can read its GameIndex later, even after a
        // fallback.
        var mirror = _mirror = new InstallFromMirror(MirrorClient.Shared, MirrorLayout.RegionFolder(_region));
        var progress = new Progress<InstallProgress>(p =>
        {
            Stage = p.Stage;
            Detail = p.Detail;
            StageIndeterminate = p.Fraction < 0;
            // The viewer's file names and the game's are different kinds of
            // count, so each download stream keeps its own step and its own
            // running speed and its own estimate.
            if (p.Fraction < 0) _meter.Clear();
            else _meter.Update(p.DoneBytes, p.TotalBytes, p.Fraction, p.Download, true, (p.Stage, p.TotalBytes));
        });

        // Returns false, so Start goes on to the parts path; FromMirror goes back to false and the
        // meter restarts.
        async Task<bool> Fallback(string reason)
        {
            Log.Information("Install source: Square Enix's parts ({Reason})", reason);
            FromMirror = false;
            StageIndeterminate = true;
            _meter.Restart();
            // An interrupted staging left files in a folder Provenance owns,
            // never in the game's.
            await Task.Run(() =>
            {
                // Runs with CancellationToken.None, so the staging folder is removed even after a
                // cancel.
                if (Directory.Exists(staging)) InstallParts.RemoveDir(staging);
            }, CancellationToken.None);
            return false;
        }

        string? staged;
        try
        {
            // Returns the staged folder, or null with SkipReason set.
            staged = await Task.Run(() => mirror.StageAsync(staging, InstallFolder, progress, ct), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return await Fallback(ex.Message);
        }
        // A skip falls back as a throw does, with the reason it gave.
        if (staged is null) return await Fallback(mirror.SkipReason!);

        // From here StepText counts two steps.
        FromMirror = true;
        CurrentStep = 2;
        Stage = "Installing";
        StageIndeterminate = true;
        _meter.Clear();
        IReadOnlyList<string> warnings;
        try
        {
            // As in the installer path, the viewer installer rewrites files
            // the game client also holds, so the install waits its turn.
            using (await UpdateLockAsync(ct))
            {
                // payloadInPlace is true for the mirror's staged payload; WriteVersions runs after
                // it, still inside the lock.
                warnings = await _installer.RunInstallAsync(staged, InstallFolder,
                    Path.Combine(work, "logs"), _region, InstallStepProgress(), ct,
                    payloadInPlace: true);
                FfxiSettings.WriteFirstStartSettings(_region);
                mirror.WriteVersions();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failed install also falls back, so the parts path then runs the installers into
            // the same folder.
            return await Fallback(ex.Message);
        }

        StageIndeterminate = true;
        Detail = "Removing the installer files...";
        await Task.Run(() =>
        {
            // Removes the staged copy and any parts left from an earlier parts run.
            InstallParts.RemoveDir(staged);
            InstallParts.RemoveParts(work, _region);
        }, CancellationToken.None);
        Log.Information("Install finished from the mirror in {Folder}; warnings: {Warnings}", InstallFolder, warnings);
        // The mirror path passes no update size, so PartsNextText ends with a plain full stop.
        Finished(PartsNextText(null), warnings);
        return true;
    }

    /// <summary>
    /// Asks before the install is stopped, saying what stopping at this step keeps.
    /// </summary>
    internal bool ConfirmStop()
    {
        // Step 0 keeps the download, step 1 keeps the download for unpacking, and later steps
        // leave the install to be finished.
        var text = CurrentStep switch
        {
            0 => "Closing this window stops the download. It'll carry on from where it " +
                 "left off next time.",
            1 => "Closing this window stops unpacking. The download is kept, so you can " +
                 "carry on with the install next time.",
            _ => "Closing this window stops the install before it finishes. You can finish " +
                 "it next time.",
        };
        // True means the caller may go on and stop the install.
        return _dialogs.Confirm("Stop the install?", text,
            "STOP", ConfirmStyle.Destructive);
    }

    /// <summary>What the viewer and the game still download after the install.</summary>
    internal static string PartsNextText(long? gameUpdateBytes)
    {
        // Null, zero or a negative size gives "."; a positive one adds the size with one decimal
        // place, for example " (1.2 GB to download).".
        var game = gameUpdateBytes is > 0 and var update
            ? " (" + ByteText.Size(update, 1) + " to download)."
            : ".";
        return "PlayOnline updates itself the first time you log in, and " +
               "the game updates the first time you press Play" + game;
    }

    private bool CanStartInstall() => !Running && !Done && EnoughSpace;

    [RelayCommand]
    private void Cancel()
    {
        var cts = _cts;
        // Does nothing when no run has started or this run is already cancelled.
        if (cts is null || cts.IsCancellationRequested) return;
        cts.Cancel();
        Stage = "Stopping...";
        // During step 2 the installers stop only at the end of their current step, so the detail
        // says so.
        if (CurrentStep == 2)
            Detail = "The install will stop after its current step.";
    }
}
