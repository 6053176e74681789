using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Provenance.Wpf.Services;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// The main window's update notice: shown once a new version is ready, offering a restart now or leaving the
/// update for the next start.
/// </summary>
public sealed partial class UpdateBanner : ObservableObject
{
    private readonly UpdateRestart _restart;
    private bool _showing;

    public UpdateBanner(UpdateRestart restart)
    {
        _restart = restart;
        // Keeps the tip and the restart button's state current whenever the restart's busy state
        // changes.
        restart.BusyChanged += Refresh;
    }

    public bool Showing => _showing;

    public string Text => "Provenance needs to update, you can either restart the app to do it now, or it will happen the next time it's started.";

    /// <summary>Why a restart can't happen right now, or <c>null</c> when it can.</summary>
    public string? RestartTip => _restart.BlockedReason;

    /// <summary>
    /// The banner is only ever shown from here, never hidden. SetProperty raises the change only
    /// the first time.
    /// </summary>
    internal void Show() => SetProperty(ref _showing, true, nameof(Showing));

    internal void Refresh()
    {
        OnPropertyChanged(nameof(RestartTip));
        RestartNowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A restart needs both: nothing in progress and no blocking reason.
    /// </summary>
    private bool CanRestart() => !_restart.Busy && _restart.BlockedReason is null;

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private Task RestartNowAsync() => _restart.AskAsync();
}
