using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Social;
using System.Linq;
using Provenance.Wpf.Controls;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Provenance.Wpf.Views.Social {
// The friends list and the conversation pane sit in grid columns. While the pane is shown the friends
// column keeps its width and the messages take what is left; the window grows to make room for the
// pane, within the screen's work area, and shrinks back when it closes.
public partial class SocialWindow : AppWindow
{
	// The work area of the screen the window is on
	internal static Func<Window, Rect> WorkArea { get; set; } = WindowFrame.WorkAreaOf;

	// Width of the splitter column, and the narrowest the messages pane may be
	const double Handle = 5, PaneMin = 360;
	/// <summary>
	/// _paneShown is the layout actually applied, which may lag the view model's HasPane. _holding
	/// is true while this window's own resizes settle.
	/// </summary>
	bool _paneShown, _holding;

	// The width of the messages pane, kept while the window is resized or the splitter dragged
	public double PaneWidth { get; set; } = 480;
	/// <summary>
	/// The width last restored or reported. Closing reports PaneWidth only when it differs from
	/// this.
	/// </summary>
	double _paneAsked = 480;

	// Restores a saved pane width; a change from it is reported when the window closes
	public double SavedPaneWidth { set => PaneWidth = _paneAsked = value; }

	// The comment as it stood when the box took focus, put back on Escape or when focus moves elsewhere.
	// Updated after every successful save.
	string _savedComment = "";
	/// <summary>
	/// Raised when a splitter drag ends, and at closing if a window resize changed the width since.
	/// </summary>
	public event System.Action<double> PaneWidthChanged;

	// The conversation pane
	internal ConversationView ConversationPane => Conversation;

	// Whether the conversation pane is showing
	internal bool PaneShown => _paneShown;

	public SocialWindow()
	{
		InitializeComponent();

		Bar.Title = Title;

		FriendList.FriendActivated += OnActivated;

		// The view model arrives after construction
		DataContextChanged += (_, e) =>
		{
			// Detach the old model before attaching the new, so no handler is left on both. The
			// pane is then re-applied, since HasPane may differ.
			if (e.OldValue is SocialViewModel was) Detach(was);
			if (e.NewValue is SocialViewModel m) Attach(m);
			ApplyPane();
			ReportVisible();
		};

		// Tell the view model whether the window is on screen; hiding the window closes the pane
		IsVisibleChanged += (_, e) =>
		{
			ReportVisible();
			if (e.NewValue is false) Vm?.HidePane();
		};
		StateChanged += (_, _) => ReportVisible();

		Activated += (_, _) => Vm?.RefreshTimes();

		// Resizing the window by hand changes the pane width that is kept
		SizeChanged += OnSized;

		// Stop any taskbar flash once the app is activated
		TaskbarFlash.StopWhenAppActivated(this);

		// A width already reported by a drag is not reported again here.
		Closing += (_, _) => { if (_paneAsked != PaneWidth) PaneWidthChanged?.Invoke(PaneWidth); };
		Closed += (_, _) =>
		{
			if (Vm is { } c) { c.HidePane(); Detach(c); }
		};
	}

	SocialViewModel Vm => DataContext as SocialViewModel;

	// Listen to the view model's changes and arrivals
	void Attach(SocialViewModel vm)
	{
		vm.PropertyChanged += OnVmChanged;
		vm.MessageReceived += OnMessageLanded;
		vm.NoticeReceived += OnAnswerLanded;
		vm.FriendRequestReceived += OnFriendRequestLanded;
		vm.GroupInviteReceived += OnGroupInviteLanded;
	}

	// Nothing is on screen for the outgoing view model any more, and it is no longer listened to
	void Detach(SocialViewModel vm)
	{
		vm.Messages.ConversationVisible = false;
		vm.FriendsListVisible = false;
		vm.PropertyChanged -= OnVmChanged;
		vm.MessageReceived -= OnMessageLanded;
		vm.NoticeReceived -= OnAnswerLanded;
		vm.FriendRequestReceived -= OnFriendRequestLanded;
		vm.GroupInviteReceived -= OnGroupInviteLanded;
	}

	// Messages and notices flash only when they come from the friend whose conversation is open
	void OnMessageLanded(string who, string _) => OnLineLanded(NoticeKind.Message, who);
	void OnAnswerLanded(string who, string _) => OnLineLanded(NoticeKind.Answer, who);

	void OnLineLanded(NoticeKind kind, string who)
	{
		// Names match ignoring case; with no conversation open nothing flashes.
		if (Vm?.PaneFriend is {} f && string.Equals(f.Name, who, StringComparison.OrdinalIgnoreCase))
			FlashIfBehind(kind);
	}

	/// <summary>
	/// Requests and invites flash whatever conversation is open.
	/// </summary>
	void OnFriendRequestLanded(string who, int mid) => FlashIfBehind(NoticeKind.FriendRequest);
	void OnGroupInviteLanded(string who, int mid) => FlashIfBehind(NoticeKind.GroupInvite);

	void FlashIfBehind(NoticeKind kind)
	{
		// Only for the kinds the settings ask to flash for
		if (Vm?.Flashes(kind) is true)
			TaskbarFlash.StartIfBehind(this);
	}

	// Whether the window is up for looking at – shown and not minimised
	void ReportVisible()
	{
		if (Vm is not { } vm) return;
		// A minimised window counts as not shown.
		var shown = IsVisible && WindowState != WindowState.Minimized;
		vm.Messages.ConversationVisible = shown;
		vm.FriendsListVisible = shown;
	}

	void OnActivated(FriendItem f)
	{
		if (Vm is not { } vm) return;

		vm.OpenConversation(f);

		// Into the compose box once the conversation has been laid out
		if (vm.HasPane) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (System.Action)(() => Conversation.FocusCompose()));
	}

	void OnToggleMessages(object sender, RoutedEventArgs e) => Vm?.ToggleMessages();
	void OnFriendsTab(object sender, RoutedEventArgs e) { if (Vm is { } v) v.RequestsTab = false; }
	void OnRequestsTab(object sender, RoutedEventArgs e) { if (Vm is { } v) v.RequestsTab = true; }

	void ApplyPane()
	{
		bool want = Vm?.HasPane ?? false;

		// Nothing to change, so the window is not resized.
		if (want == _paneShown) return;

		// What the window adds around its body – title bar and borders – once the body has been laid out
		double chrome = Body.ActualWidth > 0 ? ActualWidth - Body.ActualWidth : 0;
		bool resize = WindowState == WindowState.Normal; // maximised already fills whatever the screen allows

		// The resizes made here are not the user's, so OnSized ignores them until layout has settled
		_holding = true;
		// ContextIdle runs after layout and rendering have gone through, so the resizes below are
		// past by then.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (System.Func<bool>)(() => _holding = false));
		ApplyPaneCore(want, chrome, resize, WorkArea(this));
	}

	void ApplyPaneCore(bool want, double chrome, bool resize, Rect room)
	{
		if (want)
		{
			// Before the first layout the column has no width, so the window's width without its
			// chrome stands in.
			double friends = FriendsColumn.ActualWidth > 0 ? FriendsColumn.ActualWidth : (Width - chrome);
			_paneShown = true;

			// The friends list keeps its current width and the messages take what is left
			FriendsColumn.Width = new(friends);
			SplitterColumn.Width = new(Handle);
			MessagesColumn.MinWidth = PaneMin;
			MessagesColumn.Width = new(1, GridUnitType.Star);
			Conversation.Visibility = PartSplitter.Visibility = Visibility.Visible;

			// Both together are the floor, as far as the screen allows
			MinWidth = Math.Min(FriendsColumn.MinWidth + Handle + PaneMin + chrome, room.Width);

			// How wide it opens at – the width asked, clamped to what the screen can take
			if (resize)
			{
				// With friends 300, chrome 16 and PaneWidth 480: 300 + 5 + 480 + 16 = 801, capped
				// at the work area's width. A PaneWidth under 360 opens at 360.
				double target = Math.Min(friends + Handle + Math.Max(PaneMin, PaneWidth) + chrome, room.Width);

				// Not placed yet: centre it on the screen
				if (double.IsNaN(Left))
				{
					WindowStartupLocation = WindowStartupLocation.Manual;
					// Left is NaN until the window has been placed.
					Left = room.Left + (room.Width - target) / 2;
					Top = room.Top + Math.Max(0, (room.Height - (ActualHeight > 0 ? ActualHeight : double.IsNaN(Height) ? 0 : Height)) / 2);
				}

				// Moved left where it would run past the screen's right edge
				var at = Left;
				// On a work area from 0 to 1920, Left 1500 with target 801 ends at 2301, so Left
				// becomes 1119. Since target never exceeds the work area's width, Left never goes
				// past room.Left.
				if (at + target > room.Right) at = Math.Max(room.Left, room.Right - target);
				(Left, Width) = (at, target);
			}
		}
		else
		{
			// Back to the width of the friends list alone
			double friends = FriendsColumn.ActualWidth > 0 ? FriendsColumn.ActualWidth : MinWidth;
			_paneShown = false;
			Conversation.Visibility = PartSplitter.Visibility = Visibility.Collapsed;
			MessagesColumn.MinWidth = 0;
			MessagesColumn.Width = new(0);
			SplitterColumn.Width = new(0);
			FriendsColumn.Width = new(1, GridUnitType.Star);
			// Even without the pane the window keeps a floor of PaneMin.
			MinWidth = PaneMin;
			if (resize) Width = Math.Max(friends + chrome, MinWidth);
		}
	}

	// The friends list's share of a window of this width – what its filter still has room for with the
	// conversation in the other column
	internal Rect ListBounds(Rect b)
	{
		if (!_paneShown) return b;
		// For a 900-wide window and PaneWidth 480: 900 − 5 − 480 = 415, never below the friends
		// column's minimum.
		return new(b.Left, b.Top, Math.Max(FriendsColumn.MinWidth, b.Width - Handle - Math.Max(PaneMin, PaneWidth)), b.Height);
	}

	void OnSized(object sender, SizeChangedEventArgs e)
	{
		// Only a user's resize of a normal window with the pane open counts
		if (_holding || !_paneShown || WindowState != WindowState.Normal || !e.WidthChanged) return;

		// A pane squeezed below its floor is not a width to keep
		if (MessagesColumn.ActualWidth < PaneMin) return;
		// Rounded so small layout fractions do not count as a change at closing.
		PaneWidth = Math.Round(MessagesColumn.ActualWidth);
	}

	void OnPaneDragged(object sender, DragCompletedEventArgs e)
	{
		PaneWidth = Math.Round(MessagesColumn.ActualWidth);
		// Marked as reported, so closing does not raise it twice.
		_paneAsked = PaneWidth;
		PaneWidthChanged?.Invoke(PaneWidth);
	}

	void OnCommentFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (Vm is { } vm) _savedComment = vm.MyComment;
	}

	void OnCommentKey(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			// ClearFocus leaves no new focus, so OnCommentLostFocus keeps the text rather than
			// reverting it.
			case Key.Enter: e.Handled = true; SaveComment(); Keyboard.ClearFocus(); break;
			case Key.Escape: e.Handled = true; UndoComment(); Keyboard.ClearFocus(); break;
		}
	}

	// Focus going nowhere or into a menu keeps the edit; anywhere else puts the comment back
	void OnCommentLostFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		switch (e.NewFocus)
		{
			case null:
			case System.Windows.Controls.ContextMenu:
			case MenuItem: break;
			default: UndoComment(); break;
		}
	}

	// The pencil puts the cursor at the end of the comment box
	void OnCommentPencil(object sender, MouseButtonEventArgs e)
	{
		CommentBox.Focus();
		CommentBox.CaretIndex = CommentBox.Text.Length;
	}

	void OnVmChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(SocialViewModel.HasPane): ApplyPane(); break;
			case nameof(SocialViewModel.EditBusy) when sender is SocialViewModel vm && !vm.EditBusy:
				// A save finishing while the user is typing again leaves the box alone.
				if (CommentBox.IsKeyboardFocusWithin) break;
				// Show the saved comment and take it as the one to go back to
				CommentBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
				_savedComment = vm.MyComment;
				break;
		}
	}

	// Put back what the comment was when focus arrived – for Escape and for every empty-handed leave
	void UndoComment() => CommentBox.SetCurrentValue(TextBox.TextProperty, _savedComment);

	// Saves the trimmed comment if it changed and may be edited; otherwise puts the old one back
	void SaveComment()
	{
		if (Vm is not { } vm) return;

		string text = CommentBox.Text.Trim();
		// Differences only in surrounding spaces are not saved, and the box keeps the text as
		// typed.
		if (text == vm.MyComment.Trim()) return; // left as it was – a comparison, not an edit
		if (!vm.CanEdit) { UndoComment(); return; }

		// Set before the save, so a later Escape goes back to the new comment.
		_savedComment = text;
		vm.SetComment(text);
	}

	void OnAddFriend(object sender, RoutedEventArgs e)
	{
		if (Vm is { } vm) SvgIcon.OpenWhile(sender, () => vm.AddFriend());
	}

	void OnUnignore(object sender, RoutedEventArgs e)
	{
		if (Vm is not { } vm) return;
		// Each ignored row's button carries that row's entry as its DataContext.
		if ((sender as FrameworkElement)?.DataContext is not PolBlocked b) return;
		vm.AskUnignore(b);
	}
}

// A banner shown while Active. Of the banners that become active, only the first one on screen raises
// an announcement; another is raised only after every banner has gone inactive again.
public partial class ZoneTroubleBanner : UserControl
{
	public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(
		nameof(Active), typeof(bool), typeof(ZoneTroubleBanner),
		new PropertyMetadata(false, OnActiveChanged));

	public ZoneTroubleBanner()
	{
		InitializeComponent();
		// Weak references, so the shared list does not keep closed banners alive. The lock guards
		// the static list.
		lock (All) All.Add(new System.WeakReference<ZoneTroubleBanner>(this));
	}

	public bool Active
	{
		get => (bool) GetValue(ActiveProperty);
		set => SetValue(ActiveProperty, value);
	}

	static void OnActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var me = (ZoneTroubleBanner) d;
		var on = e.NewValue is true;
		me.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

		lock (All)
		{
			// Drop banners that have been collected
			All.RemoveAll(r => !r.TryGetTarget(out _));

			// Once no banner is active, the next one to turn up may announce again
			if (!on)
			{
				// While any other banner stays active, no new announcement is allowed.
				if (!All.Any(r => r.TryGetTarget(out var t) && t.Active))
					_announced = false;
				return;
			}

			// Only one announcement, and only from a banner that is on screen
			if (_announced || !me.IsVisible) return;
			_announced = true;
		}

		// Raised outside the lock.
		Wpf.Controls.Behaviours.Announce.Raise(me);
	}

	// Whether an announcement has been raised since the banners were last all inactive
	static bool _announced;

	// Every live banner
	static readonly System.Collections.Generic.List<System.WeakReference<ZoneTroubleBanner>> All = [];
}
}
