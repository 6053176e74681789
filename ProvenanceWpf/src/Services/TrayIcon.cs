using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Provenance.Common.Social;
using Provenance.Wpf.Win32;
using Serilog;

namespace Provenance.Wpf.Services;

// Provenance's icon in the Windows notification area, and the right-click menu on it.
public sealed class TrayIcon : IDisposable
{
	private readonly NotifyIcon _icon;

	// The large icon shown in balloons, built once.
	private readonly Icon _noticePicture;
	// The small icon the tray shows and the badge is drawn onto.
	private readonly Icon _trayPicture;
	// The badged copy currently shown, or null while there isn't one.
	private Icon? _badged;
	// The badge label last drawn; empty when there is none.
	private string _badge = "";

	private readonly ToolStripItem _friends;
	private readonly ToolStripItem _signOut;
	private readonly ToolStripItem _exit;

	// Refreshed when the menu opens.
	private readonly Func<string> _friendsTitle;

	// Set once the warm-up thread has been started, claimed with Interlocked so it only ever runs once.
	internal static int Warmed;

	private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
	/// <summary>
	/// These are private fields of NotifyIcon, read by reflection. When either is missing it is
	/// null, and balloons go through ShowBalloonTip instead.
	/// </summary>
	private static readonly FieldInfo? IconWindow = typeof(NotifyIcon).GetField("_window", Hidden);
	private static readonly FieldInfo? IconId = typeof(NotifyIcon).GetField("_id", Hidden);

	public event Action? OpenRequested;
	public event Action? FriendsRequested;
	public event Action? SignOutRequested;
	public event Action? ExitRequested;

	public static void Warm()
	{
		// Exchange returns the previous value, so only the first caller sees 0 and starts the
		// thread.
		if (Interlocked.Exchange(ref Warmed, 1) != 0) return;

		// As a background thread it doesn't keep the process alive, and any failure is swallowed.
		new Thread(() =>
		{
			try
			{
				// A menu is built and disposed, not shown.
				using var warm = new ContextMenuStrip();
				warm.Items.Add("Open", null, (_, _) => { });
				warm.Items.Add(new ToolStripSeparator());
			}
			catch
			{
				// Best effort.
			}
		}) { IsBackground = true, Name = "Tray warm-up" }.Start();
	}

	// The app's own icon, from its resources.
	internal static Stream? AppIcon() => System.Windows.Application.GetResourceStream(
		new Uri("pack://application:,,,/Assets/provenance.ico"))?.Stream;

	// Falls back to the program's own icon, then to Windows' default one; never returns null.
	internal static Icon LoadIcon(Func<Stream?> open, bool large = false)
	{
		Exception? bundled = null;
		try
		{
			// open may return null or throw; either way the next fallback is tried.
			using var stream = open();
			var size = large ? SystemInformation.IconSize : SystemInformation.SmallIconSize;
			if (stream != null) return new Icon(stream, size);
		}
		catch (Exception e)
		{
			bundled = e;
		}

		try
		{
			var image = Environment.ProcessPath;
			if (image != null && Icon.ExtractAssociatedIcon(image) is { } own)
			{
				Log.Warning(bundled, "Couldn't load the tray icon, using the program's own");
				return own;
			}
		}
		catch (Exception e)
		{
			// Only the first failure is kept for the log.
			bundled ??= e;
		}

		Log.Warning(bundled, "Couldn't load the tray icon or the program's own, using Windows' default one");
		return (Icon)SystemIcons.Application.Clone(); // a copy, so the caller can dispose it
	}

	public TrayIcon(Func<string> friendsTitle)
	{
		_friendsTitle = friendsTitle;
		_trayPicture = LoadIcon(AppIcon);

		_icon = new NotifyIcon
		{
			Text = "Provenance (logged in to PlayOnline)",
			Visible = false,
			Icon = _trayPicture,
		};

		_noticePicture = LoadIcon(AppIcon, large: true);

		var menu = new ContextMenuStrip();
		menu.Items.Add("Open Provenance", null, (_, _) => OpenRequested?.Invoke());
		_friends = menu.Items.Add("", null, (_, _) => FriendsRequested?.Invoke());
		menu.Items.Add(new ToolStripSeparator());
		_signOut = menu.Items.Add("Log out of PlayOnline", null, (_, _) => SignOutRequested?.Invoke());
		_exit = menu.Items.Add("Exit and log out", null, (_, _) => ExitRequested?.Invoke());

		// The Friends item's title is computed each time the menu opens.
		menu.Opening += (_, _) => _friends.Text = _friendsTitle();

		_icon.ContextMenuStrip = menu;
		_icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
		_icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
	}

	// Signing out is offered only while logged in; Friends while logged in or while the game's friend feed is live.
	internal void SetState(TrayState state)
	{
		_signOut.Visible = state == TrayState.LoggedIn;
		_friends.Visible = state is TrayState.LoggedIn or TrayState.GameOpenWithFriends;
		_exit.Text = state == TrayState.LoggedIn ? "Exit and log out" : "Exit";
		_icon.Text = state switch
		{
			TrayState.LoggedIn => "Provenance (logged in to PlayOnline)",
			TrayState.GameOpen or TrayState.GameOpenWithFriends => "Provenance (FINAL FANTASY XI is open)",
			_ => "Provenance",
		};
	}

	public bool Visible { get => _icon.Visible; set => _icon.Visible = value; }

	// The label the badge currently shows; empty when there is none.
	internal string BadgeLabel { get => _badge; }

	// Draws the count onto a copy of the tray icon, or goes back to the plain icon at none.
	//
	// The copy being replaced is disposed.
	internal void SetBadge(int count)
	{
		var now = NotificationBadge.Label(count);
		// Only a change of label redraws; counts that produce the same label keep the current
		// picture.
		if (now == _badge) return;

		_badge = now;
		var old = _badged;
		_badged = now.Length > 0 ? BadgePictures.Tray(_trayPicture, now) : null;
		// The new icon is set before the old badged copy is disposed, so the tray never shows a
		// disposed icon.
		_icon.Icon = _badged ?? _trayPicture;
		old?.Dispose();
	}

	internal Icon NoticePicture => _noticePicture;

	// Hiding and showing the icon adds it to the notification area again.
	internal int PutBacks;

	internal void PutBack()
	{
		_icon.Visible = false;
		_icon.Visible = true;
		PutBacks++;
	}

	internal string TipText => _icon.Text ?? "";

	internal string FriendsItemText => _friends.Text ?? "";

	/// <summary>
	/// This uses Available rather than Visible, because Visible reads false whenever the menu
	/// itself isn't open.
	/// </summary>
	internal bool FriendsItemShown => _friends.Available;

	internal bool SignOutItemShown => _signOut.Available;

	// "Exit and log out" only while logged in; otherwise a plain exit.
	internal string ExitItemText => _exit.Text ?? "";

	internal void ClickOpen() => OpenRequested?.Invoke();
	internal void ClickFriends() => FriendsRequested?.Invoke();
	internal void ClickExit() => ExitRequested?.Invoke();

	internal int WithPicture, Tips;

	public void ShowTip(string title, string text)
	{
		// WithPicture counts balloons sent with the large icon; Tips counts every balloon.
		if (ShowWithPicture(title, text)) WithPicture++;
		else _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);
		Tips++;
	}

	// A balloon with the app's own large icon instead of a system one, sent straight to the shell under NotifyIcon's own window and id.
	//
	// False when those can't be read, so the caller falls back to the managed balloon.
	private bool ShowWithPicture(string title, string text)
	{
		// A handle of 0 means NotifyIcon's window doesn't exist yet, so the shell couldn't be
		// addressed.
		if (IconWindow?.GetValue(_icon) is not NativeWindow window || window.Handle == 0) return false;
		if (IconId?.GetValue(_icon) is not uint id) return false;

		var data = new NOTIFYICONDATAW
		{
			cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
			hWnd = window.Handle,
			uID = id,
			uFlags = NIF.INFO,
			szInfoTitle = title,
			szInfo = text,
			uTimeout = 5000,
			szTip = "",
			dwInfoFlags = NIIF.USER | NIIF.LARGE_ICON,
			hBalloonIcon = _noticePicture.Handle,
		};

		// NIM_MODIFY on the existing icon shows the balloon. False when the shell refuses, and the
		// caller then uses ShowBalloonTip.
		return Shell32.Shell_NotifyIconW(NIM.MODIFY, ref data);
	}

	public void Dispose()
	{
		// Hidden first so it leaves the notification area. The pictures are disposed only after
		// the NotifyIcon that shows them.
		_icon.Visible = false;
		_icon.Dispose();
		_trayPicture.Dispose();
		_badged?.Dispose();
		_noticePicture.Dispose();
	}
}
