namespace Provenance.Wpf.ViewModels.Main;

using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Game;
using Provenance.Common.Install;
using Provenance.Common.Login;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Install;
using Serilog;

/// <summary>
/// The main window's REPAIR button and what decides when it can be pressed: there has to be an install
/// to repair, nobody logged in or starting, no game running, and no other copy holding the game files.
/// Whether the game is running or another copy holds the files is probed every five seconds while the
/// window is shown.
/// </summary>
public partial class RepairButtonViewModel : ObservableObject
{
    internal const string GameRunningText = "FINAL FANTASY XI is running. Close it to repair the game files.";

    private readonly IDialogs _dialogs;
    private readonly IWindowManager _windows;
    private readonly ISettingsService _settings;
    private readonly PolSession _pol;
    private readonly SessionState _session;
    private readonly Func<bool> _windowShown;
    private readonly Action _installChanged;
    private readonly DispatcherTimer _repairProbe;
    private bool _probing;

    /// <summary>
    /// The repair wizard is open.
    /// </summary>
    [ObservableProperty]
    private bool _repairing;

    /// <summary>
    /// There's an install to repair.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlockedReason))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _available;

    /// <summary>
    /// Why a repair can't start, as the last probe found it: another copy holding the game files,
    /// or the game running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlockedReason))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string? _busyReason;

    /// <param name="session">The login state the button is gated on.</param>
    /// <param name="windowShown">
    /// Whether the window is on screen; probing is skipped while it isn't.
    /// </param>
    public RepairButtonViewModel(
        IDialogs dialogs,
        IWindowManager windows,
        ISettingsService settings,
        PolSession pol,
        SessionState session,
        Func<bool> windowShown,
        Action installChanged)
    {
        this._dialogs = dialogs;
        this._windows = windows;
        this._settings = settings;
        this._pol = pol;
        this._session = session;
        this._windowShown = windowShown;
        this._installChanged = installChanged;
        // The probe starts at construction and ticks on the UI thread. ProbeAsync itself skips
        // ticks while the window is hidden or a login is under way.
        this._repairProbe = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        this._repairProbe.Tick += async (_, _) => await this.ProbeAsync();
        this._repairProbe.Start();
        // BlockedReason and CanStart read session state that raises no change here. Each phase
        // change has to re-evaluate them.
        session.PhaseChanged += this.Refresh;
    }

    /// <summary>
    /// Why the repair can't start, when there is an install to repair; null when nothing stands in its way.
    /// </summary>
    public string? BlockedReason
    {
        get
        {
            if (!this.Available)
            {
                return null;
            }

            // The checks run in order, multi-run, then login or logout, then the last probe. The
            // first reason that applies is the one shown.
            if (this._session.InMultiRun)
            {
                return "Repair can start once Provenance has finished starting your accounts.";
            }

            if (this._pol.Pid is not null || this._session.Phase == SessionPhase.LoggingOut)
            {
                return "Repair can start once you're logged out of PlayOnline.";
            }

            // This may be up to five seconds old, and it is not refreshed while logged in, so it
            // can still be the result from before the login.
            return this.BusyReason;
        }
    }

    /// <summary>
    /// Whether there is an install to repair: both the viewer and the game are installed for the region.
    /// </summary>
    internal static bool State(PolRegion? region, Func<PolRegion, GameProduct, string?> folder)
    {
        // With no detected region, Europe is assumed.
        PolRegion reg = region ?? PolRegion.Europe;
        // The game folder is only looked up once the viewer folder has been found.
        return folder(reg, GameProduct.Viewer) != null && folder(reg, GameProduct.Game) != null;
    }

    /// <summary>
    /// Recompute availability for a new region.
    /// </summary>
    internal void SetRegion(PolRegion? region) => this.Available = State(region, PolPaths.TryGetInstallFolder);

    /// <summary>
    /// Something the CanExecute reads changed.
    /// </summary>
    internal void Refresh()
    {
        this.OnPropertyChanged(nameof(this.BlockedReason));
        this.StartCommand.NotifyCanExecuteChanged();
    }

    private bool CanStart() =>
        this.Available && !this.Repairing && !this._session.Launching && !this._session.LoggedIn && this.BlockedReason is null;

    /// <summary>
    /// Show the repair wizard, holding prestarts while it runs and applying the large-address switch
    /// after the repair.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        RepairViewModel repair = new(
            this._dialogs,
            this._settings.DetectedRegion,
            this._pol.Prestarter.HoldPrestarts,
            this.ApplyLaaAfterPatch);
        // Repairing is set and the command refreshed before the wizard shows, so the button is off
        // while it is open.
        this.Repairing = true;
        this.StartCommand.NotifyCanExecuteChanged();
        try
        {
            this._windows.ShowRepair(repair);
        }
        finally
        {
            // In finally, so the button state and the install-changed callback still happen if
            // showing the wizard throws.
            this.Repairing = false;
            this.Refresh();

            // The repair may have changed the installed files.
            this._installChanged();
        }
    }

    /// <summary>
    /// Stop the periodic probe.
    /// </summary>
    internal void StopProbing() => this._repairProbe.Stop();

    /// <summary>
    /// Whether a probe is in flight.
    /// </summary>
    internal bool Probing => this._probing;

    public async Task ProbeAsync()
    {
        // Never behind a wizard of its own or a login, never while hidden, never a second poll.
        if (this._probing
            || this.Repairing
            || !this._windowShown()
            || !this.Available
            || this._session.LoggedIn
            || this._session.Launching
            || this._session.InMultiRun)
        {
            return;
        }

        // The await below lets the next tick in before this one finishes. The flag keeps ticks
        // from overlapping.
        this._probing = true;
        try
        {
            // The checks can be slow, so they run off the UI thread.
            this.BusyReason = await Task.Run(Busy);
        }
        finally
        {
            this._probing = false;
        }
    }

    private static string? Busy()
    {
        try
        {
            // The lock is checked first, so when both apply, its message wins over the
            // game-running one.
            if (!GameFilesLock.LockFree())
            {
                return LockedText(GameFilesLock.Holder());
            }

            if (PolUpdates.GameRunning())
            {
                return GameRunningText;
            }
        }
        catch (Exception e)
        {
            // A failed check is logged only at debug level and treated as not blocked.
            Log.Debug(e, "Could not check whether a repair could start");
        }

        // Not blocked, or couldn't tell: the button's usable.
        return null;
    }

    internal static string LockedText(GameFilesLock.Job? holder) =>
        "Another copy of Provenance is " + GameFilesLock.Doing(holder) + ". Repair can start once it's finished.";

    /// <summary>
    /// Apply the saved large-address setting once the repair has run.
    /// </summary>
    private void ApplyLaaAfterPatch() => LargeAddressAwareSwitch.Apply(this._settings, "after the repair", null, null);
}
