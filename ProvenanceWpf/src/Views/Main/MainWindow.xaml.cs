using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Provenance.Common.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.Converters;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Social;
using Provenance.Wpf.Views.Social;

namespace Provenance.Wpf.Views.Main;

public partial class MainWindow : AppWindow
{
    /// <summary>
    /// _exiting lets a close get past the tray, _closed stops late hide and show requests, _asking
    /// marks a question as on screen, and _cancellingLogIn keeps to one log-in cancel at a time.
    /// </summary>
    bool _exiting, _closed, _asking, _cancellingLogIn;
    string? _closingWhy;

    public MainWindow()
    {
        InitializeComponent();
        TaskbarItemInfo = new TaskbarItemInfo();
        // The tray reads _asking so it can tell whether a question is still waiting for an answer.
        Tray = new TrayMode(this, ExitFromTray, () => _asking);
        Tray.BackFromTray += async () => { if (Vm is { } vm && await SelfUpdate.UpdateWaitingAsync()) SelfUpdate.ShowWaiting(vm.UpdateNotice); };
        SelfUpdate.TagChanged += OnTagChanged;
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) => ReportShown();
        StateChanged += (_, _) => ReportShown();
        Activated += async (_, _) =>
        {
            if (Vm is not { } vm) return;
            vm.Social.MainWindowActive = true;
            await vm.Repair.ProbeAsync();
        };
        Deactivated += (_, _) => { if (Vm is { } vm) vm.Social.MainWindowActive = false; };
        // PreviewMouseDown tunnels, so the friends list selection is cleared before any child
        // handles the press.
        PreviewMouseDown += (_, e) => Friends.DeselectUnlessIn(e.OriginalSource as DependencyObject);
        FitWorkArea();
    }

    MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>Minimise goes to the tray rather than the taskbar when the tray keeps the app.</summary>
    internal TrayMode Tray { get; }

    internal bool Exiting => _exiting;

    /// <summary>The close may go through while the exit question waits, only when
    /// that question is about quitting the whole app rather than one account.</summary>
    internal bool ExitWaitsForAnswer => _asking && Vm?.Multi is not { Running: true };

    // A second launch hands itself over: it sends the activation here, so this
    // window is brought forward rather than refused.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnWindowMessage);
    }

    nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Every other message goes on to normal handling. The reply tells the second launch
        // whether this window took it over (1) or not (0).
        if (msg != TrayCopy.Message) return nint.Zero;
        handled = true;
        return Tray.TryReuse(Vm) ? 1 : 0;
    }

    /// <summary>Scales the fixed size down on a screen too small to show it,
    /// rather than cutting the window off, which made the controls unreachable.</summary>
    void FitWorkArea() => FitTo(SystemParameters.WorkArea.Size);

    internal void FitTo(Size area)
    {
        // The 16 leaves a margin inside the work area. For example, a 1200x800 window on a
        // 1024x768 area gives min(1008/1200, 752/800) = 0.84, so the window becomes 1008x672.
        var scale = Math.Min(1, Math.Min((area.Width - 16) / Width, (area.Height - 16) / Height));
        if (scale is not >= 1)
        {
            if (Content is not FrameworkElement root) return;
            root.LayoutTransform = new ScaleTransform(scale, scale);
            root.UseLayoutRounding = false;
            // The window shrinks by the same factor as its content, so the two keep matching.
            Width *= scale;
            Height *= scale;
        }
    }

    /// <summary>
    /// TagChanged can be raised off the UI thread, so the title refresh is sent to the dispatcher.
    /// </summary>
    void OnTagChanged() => Dispatcher.InvokeAsync(() => Vm?.TitleChanged());

    void OnWorldsChip(object sender, RoutedEventArgs e) => Menus.Toggle(WorldsChip, () => WorldsPopup);

    void OnNoticeHover(object sender, MouseEventArgs e) => Vm?.Notice.Hold(true);
    void OnNoticeLeave(object sender, MouseEventArgs e) => Vm?.Notice.Hold(false);

    void ReportShown() => Vm?.News.SetWindowShown(IsVisible && WindowState is not WindowState.Minimized);

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // This unhooks a replaced view model so it can no longer hide, close or flash this window.
        if (e.OldValue is MainViewModel before)
        {
            before.RequestHide -= OnRequestHide;
            before.RequestShow -= OnRequestShow;
            before.RequestRestart -= OnRequestRestart;
            before.RequestUpdateRestart -= OnRequestUpdateRestart;
            before.RequestExit -= OnRequestExit;
            before.RequestAttention -= OnRequestAttention;
            before.AttentionCleared -= OnAttentionCleared;
            before.Social.PropertyChanged -= OnSocialChanged;
        }
        if (e.NewValue is MainViewModel vm)
        {
            vm.RequestHide += OnRequestHide;
            vm.RequestShow += OnRequestShow;
            vm.RequestRestart += OnRequestRestart;
            vm.RequestUpdateRestart += OnRequestUpdateRestart;
            vm.RequestExit += OnRequestExit;
            vm.RequestAttention += OnRequestAttention;
            vm.AttentionCleared += OnAttentionCleared;
            vm.Social.PropertyChanged += OnSocialChanged;
        }
        // This also runs when the new context is not a MainViewModel, and then the count of 0
        // clears the badge.
        ShowBadge();
    }

    void OnSocialChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Social.NotificationCount)) ShowBadge();
    }

    /// <summary>Taskbar button overlay counting what needs an answer.</summary>
    internal void ShowBadge()
    {
        // NotificationCount changes can arrive on any thread, but TaskbarItemInfo must be set on
        // the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(ShowBadge);
            return;
        }
        var count = Vm?.Social.NotificationCount ?? 0;
        TaskbarItemInfo.Overlay = count > 0 ? BadgePictures.Overlay(NotificationBadge.Label(count)) : null;
        TaskbarItemInfo.Description = NotificationBadge.Description(count);
    }

    void OnRequestAttention(bool tip, bool flash)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Once the tray shows the tip, the taskbar flash is skipped. The flash only starts for
            // a visible window that is not active.
            if (tip && Vm?.Notice.Current is { } notice && Tray.ShowNotice(notice.Text)) return;
            if (flash && !IsActive && IsVisible && Vm?.WantsAttention is true) TaskbarFlash.Start(this);
        });
    }

    void OnAttentionCleared()
        => Dispatcher.InvokeAsync(() => TaskbarFlash.StopIfFlashing(this));

    void OnOpenNotice(object sender, RoutedEventArgs e) => Vm?.OpenNotice();

    internal void OnRequestHide()
    {
        if (!_exiting && !_closed && Vm is { } vm) Tray.HideWindow(vm);
    }

    void OnRequestShow()
    {
        if (!_closed) Tray.ShowWindow();
    }

    // A reason given earlier is kept; only a plain exit from the tray says why the app went away.
    void ExitFromTray()
    {
        _closingWhy ??= "Exit was chosen from the tray icon";
        ExitApp();
    }

    // The relaunch flag goes up before the close.
    void OnRequestRestart()
    {
        // If this close is cancelled, StayOpen clears the flag again.
        _closingWhy ??= "restarting to change Windower or Ashita, as asked in Settings";
        App.RestartOnExit = true;
        ExitApp();
    }

    void OnRequestUpdateRestart()
    {
        _closingWhy ??= "restarting to install an update";
        App.RestartForUpdate = true;
        // The update restart stops any running accounts without the confirmation question.
        Dispatcher.InvokeAsync(ExitWithoutAsking);
    }

    void OnRequestExit(string why) => Dispatcher.InvokeAsync(() => ExitBecause(why));

    internal void ExitBecause(string why)
    {
        _closingWhy ??= why;
        ExitWithoutAsking();
    }

    internal void OnMinimize(object sender, RoutedEventArgs e)
    {
        if (Vm is { MinimizeGoesToTray: true } vm) Tray.HideWindow(vm);
        else WindowState = WindowState.Minimized;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The order matters. The tray takes the close first unless exiting. While a question
        // waits, a second close is swallowed rather than asked again. Each check that returns true
        // has cancelled the close.
        if (GoToTray(e) || WaitForLogInCancel(e) || WaitForAnswer(e) || StopMultiRun(e) || ConfirmDropProfile(e)) return;

        // Only a close that goes through gets here. Without a recorded reason it counts as a plain
        // window close.
        AppClosing.Because(_closingWhy ?? "the window was closed");
        Vm?.Social.Messages.SettleSends(SessionEnd.LogOut);
        Tray.Dispose();
        base.OnClosing(e);
    }

    bool GoToTray(CancelEventArgs e)
    {
        if (!_exiting && Vm is { KeepInTrayOnClose: true } vm)
        {
            e.Cancel = true;
            Tray.HideWindow(vm);
            // The first-close tip is only shown when no game is running.
            if (vm.Session.Phase != SessionPhase.InGame) Tray.ShowFirstCloseTip(vm);
            return true;
        }
        return false;
    }

    // Closing mid-log-in backs out of the login inside the close, not beside it.
    bool WaitForLogInCancel(CancelEventArgs e)
    {
        if (Vm is not { LoggingIn: true } vm) return false;
        e.Cancel = true;
        // A close repeated during the cancel is just refused.
        if (_cancellingLogIn) return true;
        _cancellingLogIn = true;
        // Close cannot be called while the window is closing, so it runs later on the dispatcher.
        // It enters OnClosing again once the log-in is no longer running.
        Dispatcher.InvokeAsync(async () =>
        {
            await vm.CancelLogInAsync();
            _cancellingLogIn = false;
            Close();
        });
        return true;
    }

    bool StopMultiRun(CancelEventArgs e)
    {
        if (Vm?.Multi is not { Running: true } multi) return false;

        e.Cancel = true;
        _exiting = false; // this close is no longer the final one
        // Mid-stop, closing again asks the accounts to stop once more.
        if (multi.Stopping) { multi.StopAllAccountsAndExit(); return true; }
        // Ask raises _asking, so closes made while this question is up are held by WaitForAnswer.
        if (!Ask(multi.ConfirmStopAccounts)) { StayOpen(); return true; }
        // The run may have ended while the question was up; then the window just closes.
        if (multi.Running) multi.StopAllAccountsAndExit();
        else Dispatcher.InvokeAsync(Close);
        return true;
    }

    bool WaitForAnswer(CancelEventArgs e)
    {
        if (!_asking) return false;
        e.Cancel = true;
        return true;
    }

    bool ConfirmDropProfile(CancelEventArgs e)
    {
        // With no view model there is nothing to confirm, so the close goes through.
        if (Ask(() => Vm?.ConfirmExit() ?? true)) return false;
        e.Cancel = true;
        StayOpen();
        return true;
    }

    /// <summary>Marks a question as showing while it waits for its answer.</summary>
    bool Ask(Func<bool> question)
    {
        _asking = true;
        // The finally clears the flag even if the question throws.
        try { return question(); }
        finally { _asking = false; }
    }

    void StayOpen()
    {
        _exiting = false;
        // A cancelled close drops the reason and the restart flags that asked for it.
        _closingWhy = null;
        App.RestartOnExit = false;
        // The view model only hears of a cancelled restart when it was an update restart.
        if (!App.RestartForUpdate) return;
        App.RestartForUpdate = false;
        Vm?.RestartCancelled();
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true; // a hide still scheduled cannot hide this window
        SelfUpdate.TagChanged -= OnTagChanged;
        Tray.Dispose();
        base.OnClosed(e);
    }

    internal void ExitWithoutAsking()
    {
        // The profile editor closes before anything else, in both branches.
        Vm?.CloseProfileEditor();
        // Each account has its own game process, so they can be stopped together;
        // the window closes once they are all out (see MultiRunViewModel).
        if (Vm?.Multi is { Running: true } multi)
            multi.StopAllAccountsAndExit();
        else
            ExitApp();
    }

    internal void ExitApp()
    {
        // With _exiting set, GoToTray lets this close through instead of hiding to the tray.
        _exiting = true;
        // While a question is showing, the close waits for its answer.
        if (!_asking) Close();
    }
}
