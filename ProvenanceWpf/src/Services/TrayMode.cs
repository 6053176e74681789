using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Provenance.Wpf.Win32;
using Provenance.Wpf.ViewModels.Main;
using Serilog;

namespace Provenance.Wpf.Services;

// Closing Provenance while logged in means hide to the tray and stay logged in, so friends and messages keep arriving; the tray menu has an exit that means it.
//
// The tray icon is made when it is first needed and disposed with this object.
internal sealed class TrayMode : IDisposable
{
	// Sent to top-level windows when Explorer rebuilds the taskbar; the icon is put back then.
	public static readonly uint TaskbarCreated = User32.RegisterWindowMessageW("TaskbarCreated");

	/// <summary>
	/// MSGFLT_ALLOW for ChangeWindowMessageFilterEx.
	/// </summary>
	private const uint Allow = 1;

	private readonly Window window;
	private readonly Action exit;
	// Whether a confirmation is already on screen.
	private readonly Func<bool> questionUp;

	private Action? _unfollow;
	private bool _listening;

	public TrayMode(Window window, Action exit, Func<bool> questionUp)
	{
		this.window = window;
		this.exit = exit;
		this.questionUp = questionUp;
	}

	internal TrayIcon? Icon { get; private set; }

	public bool InTray => Icon is { Visible: true };

	public event Action? BackFromTray;

	private static TrayState StateOf(MainViewModel vm)
	{
		if (vm.Session.Phase != SessionPhase.InGame)
			return vm.LoggedIn ? TrayState.LoggedIn : TrayState.LoggedOut;

		return vm.Social.GameFeedLive ? TrayState.GameOpenWithFriends : TrayState.GameOpen;
	}

	public void HideWindow(MainViewModel vm)
	{
		// The icon and its subscriptions are made only on the first hide; later hides reuse them.
		if (Icon == null)
		{
			Icon = new TrayIcon(() => vm.FriendsWindowTitle);
			Icon.OpenRequested += () =>
			{
				// Open and double-click do nothing while a confirmation is on screen.
				if (!questionUp()) ShowWindow();
			};
			Icon.FriendsRequested += () =>
			{
				ShowWindow();
				vm.OpenSocial();
			};
			Icon.SignOutRequested += () =>
			{
				vm.SignOutCommand.Execute(null);
				ShowWindow();
			};
			Icon.ExitRequested += exit;

			Action phaseChanged = () =>
			{
				// Updates only while in the tray; each hide sets the state again anyway.
				if (InTray) Icon!.SetState(StateOf(vm));
			};
			PropertyChangedEventHandler socialChanged = (_, e) =>
			{
				if (!InTray) return;
				if (e.PropertyName == "NotificationCount")
				{
					Icon?.SetBadge(vm.Social.NotificationCount);
					return;
				}
				if (e.PropertyName == "GameFeedLive") Icon?.SetState(StateOf(vm));
			};
			vm.Session.PhaseChanged += phaseChanged;
			vm.Social.PropertyChanged += socialChanged;
			// Kept so that Dispose can unsubscribe from the view model.
			_unfollow = () =>
			{
				vm.Session.PhaseChanged -= phaseChanged;
				vm.Social.PropertyChanged -= socialChanged;
			};
		}

		ListenForTaskbar();
		var state = StateOf(vm);
		// State and badge are set before the icon is made visible, so it appears already up to
		// date.
		Icon.SetState(state);
		Icon.SetBadge(vm.Social.NotificationCount);
		Icon.Visible = true;
		window.Hide();
		Log.Information("Hidden to the tray ({State})", state.ToString());
	}

	// Lets the taskbar's rebuild message through to this window, once.
	private void ListenForTaskbar()
	{
		// There is no HwndSource before the window has a handle; the next hide tries again.
		if (_listening || PresentationSource.FromVisual(window) is not HwndSource source) return;

		_listening = true;
		// Lets the message past Windows' message filter for this window; a failure is only logged,
		// and the hook is still added.
		if (!User32.ChangeWindowMessageFilterEx(source.Handle, TaskbarCreated, Allow, nint.Zero))
			Log.Warning("Couldn't ask Windows for the taskbar's rebuild message");
		source.AddHook(OnWindowMessage);
	}

	private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		if (msg == (int)TaskbarCreated && InTray)
		{
			Icon!.PutBack();
			Log.Information("Windows asked for the tray icons again, put ours back");
		}
		// Never sets handled, so WPF keeps processing every message.
		return nint.Zero;
	}

	public void ShowWindow()
	{
		// Read before the icon is hidden, because InTray follows the icon's visibility.
		var wasInTray = InTray;
		if (wasInTray) Log.Information("Back from the tray");
		if (Icon != null) Icon.Visible = false;
		window.Show();
		window.WindowState = WindowState.Normal;
		window.Activate();
		if (wasInTray) BackFromTray?.Invoke();
	}

	// Explains once that Provenance is still running in the tray.
	public void ShowFirstCloseTip(MainViewModel vm)
	{
		if (vm.TrayTipShown || Icon is not { } icon) return;

		icon.ShowTip("Provenance is still running", "You're still logged in to PlayOnline, so your friends and messages stay up to date. Right-click this icon to exit.");
		vm.MarkTrayTipShown();
	}

	public bool ShowNotice(string text)
	{
		if (!InTray) return false;
		Icon!.ShowTip("PlayOnline", text);
		return true;
	}

	// Brings this copy back from the tray for a second launch, when it is hidden, idle and not asking anything.
	public bool TryReuse(MainViewModel? vm)
	{
		if (questionUp() || vm == null || !TrayCopy.Reusable(InTray, !window.IsVisible, vm.Session.IdleForReuse)) return false;

		// Queued on the window's dispatcher; this returns true without waiting for the window to
		// show.
		window.Dispatcher.InvokeAsync(ShowWindow);
		return true;
	}

	public void Dispose()
	{
		// Unsubscribed before the icon is disposed, so no handler reaches a disposed icon.
		_unfollow?.Invoke();
		_unfollow = null;
		Icon?.Dispose();
		Icon = null;
	}
}
