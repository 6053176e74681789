using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Provenance.Common.Social;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.ViewModels.Social;

namespace Provenance.Wpf.Views.Social;

/// <summary>
/// One friend's conversation: the lines said so far, the typing, and the way it pops out of
/// the window or back. Binds to <see cref="SocialMessages"/>; the newest lines are kept in view.
/// </summary>
public partial class ConversationView
{
	public static readonly DependencyProperty PoppedProperty =
		DependencyProperty.Register(nameof(Popped), typeof(bool), typeof(ConversationView),
			new PropertyMetadata(false));

	private ScrollViewer? _chatScroll;
	private string? _shownWith;

	static ConversationView()
	{
		// Shows the newest lines whenever it becomes visible.
		VisibilityProperty.OverrideMetadata(typeof(ConversationView), new FrameworkPropertyMetadata(Visibility.Visible, (d, e) =>
		{
			if (e.NewValue is Visibility v && v == Visibility.Visible)
			{
				((ConversationView)d).ToEnd();
			}
		}));
	}

	public ConversationView()
	{
		InitializeComponent();
		Loaded += (_, _) => ToEnd();
		// Only the changes PinConversation says are for this conversation follow the end.
		FollowEnd.SetPin(ChatScroll, PinConversation);

		// Follows the lines of whichever conversation it's showing.
		DataContextChanged += (_, e) => FollowEnd.SetSource(ChatScroll,
			(e.NewValue as SocialMessages)?.Conversation);
	}

	/// <summary>Whether this view is shown in its own pop-out window: the pop-out button then
	/// puts it back.</summary>
	public bool Popped
	{
		get => (bool)GetValue(PoppedProperty);
		set => SetValue(PoppedProperty, value);
	}

	private SocialMessages? Messages => DataContext as SocialMessages;

	/// <summary>The scroller in the lines' template.</summary>
	internal ScrollViewer ChatScroll
	{
		get
		{
			// The template is applied on first use, so the scroller can be found in the
			// constructor before loading. It is then cached.
			if (_chatScroll is null)
			{
				ChatLines.ApplyTemplate();
				_chatScroll = (ScrollViewer)ChatLines.Template.FindName("PART_ChatScroll", ChatLines);
			}

			return _chatScroll;
		}
	}

	private void ToEnd()
	{
		// After the layout pass that's realising the lines.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ChatScroll.ScrollToEnd()));
	}

	/// <summary>Puts the focus in the typing box.</summary>
	internal void FocusCompose()
	{
		ComposeBox.Focus();
	}

	/// <summary>
	/// Whether a change of the lines should scroll to the end: a reset only where it's another
	/// friend's conversation than the one shown, and an added line only where it's an outgoing
	/// one being sent or queued that was made in the last 10 seconds.
	/// </summary>
	private bool PinConversation(NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == NotifyCollectionChangedAction.Reset)
		{
			var with = Messages?.Friend;
			// The key is preferred, and the name is used only where the key is empty. No friend
			// gives null.
			var who = with is null ? null : with.Key.Length > 0 ? with.Key : with.Name;
			// The shown friend is updated on every reset. A reset of the same conversation doesn't
			// scroll, while a move from no friend to one does.
			var switched = who != _shownWith;
			_shownWith = who;
			return switched;
		}

		// Only the first added item is looked at.
		if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems?[0] is ChatEntry entry
			&& entry.Outgoing && entry.State is "sending" or "queued")
		{
			// Time is in Unix seconds. A line made at 1000 pins when seen at 1009 but not at 1010.
			// A time ahead of the clock gives a negative age, which pins.
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - entry.Time < 10;
		}

		return false;
	}

	private void OnResend(object sender, RoutedEventArgs e)
	{
		if (Messages is { } vm && sender is FrameworkElement { DataContext: ChatEntry entry })
		{
			vm.Resend(entry);
		}
	}

	private void OnRemoveFailed(object sender, RoutedEventArgs e)
	{
		if (Messages is { } vm && sender is FrameworkElement { DataContext: ChatEntry entry })
		{
			vm.RemoveFailedLine(entry);
		}
	}

	private void OnConversationMenu(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement box || Messages is not { Friend: { } friend } vm)
		{
			return;
		}

		Menus.Toggle(box, () =>
		{
			var menu = new ContextMenu();
			Menus.Fill(menu, vm.ConversationMenu(friend, null));
			return menu;
		}, PlacementMode.Bottom);
	}

	private void OnPopOut(object sender, RoutedEventArgs e)
	{
		// Popped out: put it back.
		if (Popped)
		{
			(Window.GetWindow(this) as PopOutWindow)?.PutBack();
			return;
		}

		if (Messages is { Friend: { } friend } vm)
		{
			// The pop-out itself is left to the social view model.
			vm.Social.PopOut(friend);
		}
	}

	/// <summary>
	/// Fills a line's menu as it opens; where the line or its menu can't be found, the menu
	/// doesn't open.
	/// </summary>
	private void OnLineMenu(object sender, ContextMenuEventArgs e)
	{
		if (Messages is not { } vm || sender is not TextBox box
			|| box.DataContext is not ChatEntry entry || box.ContextMenu is not { } menu)
		{
			// Handling the opening event keeps the empty menu from showing.
			e.Handled = true;
			return;
		}

		Menus.FillLine(menu, box, vm.LineMenu(entry));
	}

	/// <summary>The same line menu, for a line shown outside this view.</summary>
	internal static void FillLineMenu(SocialViewModel vm, ContextMenu menu, TextBox box, ChatEntry entry)
	{
		Menus.FillLine(menu, box, vm.Messages.LineMenu(entry));
	}
}
