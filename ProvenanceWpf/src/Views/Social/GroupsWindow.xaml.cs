using Provenance.Common.Settings;
using Provenance.Wpf.ViewModels.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Provenance.Wpf.Views.Social;

/// <summary>
/// Your groups: creating one, the invites that wait to be answered, and what
/// each group has to offer on its own view row.
/// </summary>
public partial class GroupsWindow
{
    private SocialViewModel? Vm => DataContext as SocialViewModel;

    public GroupsWindow()
	{
		InitializeComponent();
		DataContextChanged += (_, e) =>
		{
			// The old model stops sending invites here and stops seeing the window as showing.
			if (e.OldValue is SocialViewModel old) Detach(old);
			if (e.NewValue is SocialViewModel vm) vm.GroupInviteReceived += OnInviteLanded;
			// The new model learns at once whether the window is showing.
			ReportVisible();
		};

		// The model is told whether the window is showing: visible and not
		// minimized.
		IsVisibleChanged += (_, _) => ReportVisible();
		StateChanged += (_, _) => ReportVisible();

		// The taskbar flash stops once the app is activated.
		TaskbarFlash.StopWhenAppActivated(this);
		// Unsubscribing lets the model stop holding the closed window through its event.
		Closed += (_, _) => { if (Vm is { } vm) Detach(vm); };
	}

	private void Detach(SocialViewModel vm)
	{
		vm.GroupsWindowVisible = false;
		vm.GroupInviteReceived -= OnInviteLanded;
	}

	private void OnInviteLanded(string who, int mid)
	{
		// Flashes only when the group invite setting allows it; "is true" also covers a missing model.
		if (Vm?.Flashes(NoticeKind.GroupInvite) is true) TaskbarFlash.StartIfBehind(this);
	}

	private void ReportVisible()
	{
		if (Vm is { } vm) vm.GroupsWindowVisible = IsVisible && WindowState != WindowState.Minimized;
	}

	/// <summary>
	/// Asks for a name and creates the group, or shows the limit when no more
	/// can be created.
	/// </summary>
	private void OnCreateGroup(object sender, RoutedEventArgs e)
	{
		if (Vm is not { CanEditGroups: true } vm) return;

		// At the limit, the limit is shown instead of asking for a name that could not be used.
		if (!vm.Groups.CanCreate)
		{
			vm.Groups.ShowLimit();
			return;
		}

		string? name = null;
		SvgIcon.OpenWhile(sender, () => name = vm.Groups.AskName());
		// A cancelled or blank name creates nothing.
		if (!string.IsNullOrWhiteSpace(name)) vm.Groups.Create(name);
	}

	private void OnAcceptInvite(object sender, RoutedEventArgs e) => Answer(sender, true);
	private void OnDeclineInvite(object sender, RoutedEventArgs e) => Answer(sender, false);

	private void Answer(object sender, bool accept)
	{
		// The button's data context is the invite row's item.
		if (Vm is { } vm && (sender as FrameworkElement)?.DataContext is FriendItem group)
			vm.Groups.AnswerInvite(group, accept);
	}

	private void OnRowMenuButton(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement button) return;

		// The row is the nearest ancestor carrying a context menu; its button
		// opens that same menu, below the button.
        FrameworkElement? row = null;
		// Stops at the first ancestor with a context menu or at the root of the tree.
		for (var at = VisualTreeHelper.GetParent(button); at != null && row == null; at = VisualTreeHelper.GetParent(at))
			if (at is FrameworkElement { ContextMenu: not null } r) row = r;

		if (row is null) return;

		// When the row has nothing to show, the factory hands Toggle null.
		Controls.Behaviours.Menus.Toggle(button, () => BuildRowMenu(row) ? row.ContextMenu : null, PlacementMode.Bottom);
	}

	private void OnRowMenu(object sender, ContextMenuEventArgs e)
	{
		// Handled cancels the right click's menu when the row has nothing to show.
		if (sender is not FrameworkElement row || !BuildRowMenu(row)) { e.Handled = true; return; }

		// A menu opened by the row's button keeps that placement; cleared
		// here so a right click places it on its own again.
		row.ContextMenu!.ClearValue(ContextMenu.PlacementTargetProperty);
		row.ContextMenu.ClearValue(ContextMenu.PlacementProperty);
	}

	/// <summary>
	/// Built on every open: the row can have moved between two opens. Fills
	/// the row's own menu rather than handing back a new one.
	/// </summary>
	/// <returns>False when there is nothing to show for this row.</returns>
	private bool BuildRowMenu(FrameworkElement row)
	{
		if (Vm is not { } vm || row.ContextMenu is not { } menu) return false;

		var actions = vm.Groups.RowMenu(row.DataContext);
		if (actions is null) return false;

		Controls.Behaviours.Menus.Fill(menu, actions);
		return true;
	}
}
