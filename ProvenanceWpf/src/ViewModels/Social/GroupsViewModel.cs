/*
 * Shows the user's friend groups and pending group invitations as bindable rows, and sends group
 * edits through SocialViewModel. Rebuild turns each PolSocialSnapshot into immutable GroupItem and
 * GroupMemberItem records, and patches Items only when something differs or the page was marked
 * dirty. Every edit passes through BeginGroup, which claims the shared edit slot and starts one
 * HookJobWatch. Later snapshots reach Apply, which settles that job and turns its outcome into a
 * note or a failure message. All per-login state sits in one PerLogin object that Reset replaces,
 * and the group and member menus enable items with the same role checks the edit methods use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Hook;
using Provenance.Common.Social;
using Provenance.Common.PolFormat;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;

namespace Provenance.Wpf.ViewModels.Social;

// group overview and group management.
public sealed partial class GroupsViewModel : ObservableObject {
	/// <summary>
	/// Source of avatars, viewer text, edit gating, notes, dialogs and group chat state; it
	/// outlives this view model.
	/// </summary>
	private readonly SocialViewModel _social;

	/// <summary>
	/// Record equality over every positional value plus Status is what SameGroup relies on when it
	/// compares member lists with SequenceEqual.
	/// </summary>
	public sealed record GroupMemberItem(
		int Index,
		string Name,
		string Key,
		System.Windows.Media.ImageSource? Avatar,
		GroupRole Role,
		string RoleText,
		string StatusLabel,
		bool Online,
		bool Me,
		string Comment) {
		public PolStatus Status { get; init; }
		/// <summary>
		/// An online member who is neither the user nor only invited shows a status; an invited
		/// member never does, even when online.
		/// </summary>
		public bool ShowsStatus => Online && !Me && Role != GroupRole.Invited;
	}

	/// <summary>
	/// Immutable; a change to one row, such as Expanded, is made by replacing the record with a
	/// `with` copy.
	/// </summary>
	public sealed record GroupItem(
		string Id,
		string Name,
		GroupRole MyRole,
		string RoleText,
		int OnlineCount,
		IReadOnlyList<GroupMemberItem> Members) {
		public bool IsMaster => MyRole == GroupRole.GroupMaster;
		public bool CanInvite => MyRole == GroupRole.SubMaster || MyRole == GroupRole.GroupMaster;
		public bool IsInvited => MyRole == GroupRole.Invited;
		public bool CanChat => MyRole == GroupRole.Member || MyRole == GroupRole.SubMaster || MyRole == GroupRole.GroupMaster;
		/// <summary>
		/// OnlineCount leaves out the user, so a group with only the user in it reads "1 member, 0
		/// online".
		/// </summary>
		public string Summary =>
			$"{Members.Count} {(Members.Count == 1 ? "member" : "members")}, {OnlineCount} online";
		public int Unread { get; init; }
		public bool HasUnread => Unread > 0;
		public bool Expanded { get; init; }
		/// <summary>
		/// Empty when the user's own row is not among the members.
		/// </summary>
		public string MyComment =>
			Members.FirstOrDefault(m => m.Me)?.Comment ?? "";
		public bool HasMyComment => MyComment.Length > 0;
		public string OpenText => "Open " + Name + "'s chat";
	}

	// everything cleared at logout, recreated at construction. Which group chats are
	// open lives on SocialViewModel, which outlives this.
	private sealed class PerLogin {
		/// <summary>
		/// Watches the single group job in flight; a new BeginGroup overwrites the fields below, so
		/// only one edit is tracked at a time.
		/// </summary>
		public readonly HookJobWatch Group = new();
		public string Done = "";
		/// <summary>
		/// Id of the group being left or disbanded, handed to GroupChat once the job settles.
		/// </summary>
		public string? Leaving;
		/// <summary>
		/// True for invite and answer requests, whose outcome Apply reads from the send job instead
		/// of GroupJob.
		/// </summary>
		public bool BySend;
		/// <summary>
		/// Ids whose member list is open; Rebuild reads it so expansion survives every rebuild.
		/// </summary>
		public readonly HashSet<string> Expanded = new();
		public FriendItem? InviteFor;
		/// <summary>
		/// Only used to word the log line once the answer settles.
		/// </summary>
		public bool InviteAccepted;
		// false after the last build, so the member lists are only rebuilt when
		// something has actually changed.
		public bool Dirty = true;
	}

	/// <summary>
	/// Replaced, not cleared, by Reset, so a job still in flight at logout is dropped with it.
	/// </summary>
	private PerLogin _login = new();

	public ObservableCollection<GroupItem> Items { get; } = new();
	public ObservableCollection<FriendItem> Invites { get; } = new();
	[ObservableProperty, NotifyPropertyChangedFor(nameof(NoGroups))]
	private bool _hasGroups;
	[ObservableProperty]
	private bool _hasInvites;
	public bool NoGroups => !HasGroups;

	public GroupsViewModel(SocialViewModel social) {
		_social = social;
	}

	internal const string ChatClosedNote = "The group chat was closed, but you're still in the group.";
	internal string? LeavingGroupId => _login.Leaving;
	internal bool Writing => _login.Group.Running;
	internal void MarkDirty() { _login.Dirty = true; }

	/// <summary>
	/// A fresh PerLogin starts with Dirty set, so the first Rebuild after login always patches
	/// Items.
	/// </summary>
	internal void Reset() {
		_login = new PerLogin();
		Items.Clear();
		HasGroups = false;
		Invites.Clear();
		HasInvites = false;
	}

	// the pending group invitations, split out of the friend list.
	internal void SyncInvites(IEnumerable<FriendItem> friends) {
		// Invites are identified by RequestMid, and record equality decides whether a kept entry
		// has changed.
		CollectionPatch.Patch(Invites,
			friends.Where(f => f.IsGroupInvite).ToList(),
			(a, b) => a.RequestMid == b.RequestMid,
			(a, b) => a == b);
		HasInvites = Invites.Count > 0;
	}

	[RelayCommand]
	private void ToggleMembers(GroupItem g) {
		// Looked up by Id, because the row handed in may be an older record than the one now in
		// Items; a null or missing row does nothing.
		var i = g is null ? -1 : Items.ToList().FindIndex(x => x.Id == g.Id);
		if (i < 0) return;
		// HashSet.Add returns false when the id is already present, so a second toggle removes it
		// and closes the list.
		var open = _login.Expanded.Add(g.Id);
		if (!open) _login.Expanded.Remove(g.Id);
		Items[i] = Items[i] with { Expanded = open };
	}

	private static string RoleText(GroupRole role) => role switch {
		GroupRole.GroupMaster => "Group master",
		GroupRole.SubMaster => "Group sub-master",
		GroupRole.Invited => "Invited",
		// a rank we don't recognise reads as a plain member.
		_ => "Member",
	};

	/// <summary>
	/// Order matters: the user's own row reads "You" before any other check, and an invited member
	/// reads "Invited" even when offline.
	/// </summary>
	private static string StatusText(PolGroupMember m) => m switch {
		null => "Online",
		{ Me: true } => "You",
		_ when m.Role == GroupRole.Invited => "Invited",
		{ Online: false } => "Offline",
		{ Status: MemberStatus.Away } => "Away",
		{ Status: MemberStatus.Busy } => "Busy",
		_ => "Online",
	};

	/// <summary>
	/// Members are ordered by Role value descending, then online before offline, then by name
	/// ignoring case. Other members' comments pass through Viewer.Filtered while the user's own
	/// comment is shown as typed.
	/// </summary>
	internal void Rebuild(PolSocialSnapshot snap) {
		var built = snap.GroupList.Select(g => new GroupItem(g.Id, g.Name, g.MyRole, RoleText(g.MyRole),
			g.Members.Count(m => m.Online && !m.Me),
			g.Members.OrderByDescending(m => m.Role).ThenByDescending(m => m.Online).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
				.Select(m => new GroupMemberItem(m.Index, m.Name, m.Key, _social.Avatars.ProfilePicture(m.ProfilePictureId), m.Role, RoleText(m.Role), StatusText(m), m.Online, m.Me,
					m.Me ? m.Comment : _social.Viewer.Filtered(m.Comment)) {
					Status = m.Status.ToPolStatus(),
				})
				.ToList()) {
			Unread = _social.GroupChat.UnreadFor(g.Id),
			Expanded = _login.Expanded.Contains(g.Id),
		}).ToList();
		// skip the patch when the snapshot matches what's shown. A locally-made change
		// marks the page dirty and still rebuilds.
		if (!_login.Dirty && built.Count == Items.Count &&
			built.Zip(Items).All(p => SameGroup(p.First, p.Second))) return;
		// Cleared before the patch, so the next unchanged snapshot is skipped again.
		_login.Dirty = false;
		CollectionPatch.Patch(Items, built, (a, b) => a.Id == b.Id, SameGroup);
		HasGroups = Items.Count > 0;
	}

	/// <summary>
	/// RoleText is not compared because it follows from MyRole; member rows are compared in order
	/// by record equality.
	/// </summary>
	private static bool SameGroup(GroupItem a, GroupItem b) =>
		a.Id == b.Id && a.Name == b.Name && a.MyRole == b.MyRole &&
		a.OnlineCount == b.OnlineCount && a.Unread == b.Unread && a.Expanded == b.Expanded &&
		a.Members.SequenceEqual(b.Members);

	/// <summary>
	/// If BeginEdit refuses, nothing is changed. Otherwise the job state is stored before write
	/// runs. When write returns false the watch is forgotten, an invitation's in-progress mark is
	/// undone, and WriteOrFail reports the failure.
	/// </summary>
	private void BeginGroup(Func<int, string, bool> write, string doneText, bool bySend = false, string? leaving = null, FriendItem? invite = null) {
		if (!_social.BeginEdit(out var pid, out var token, true, true))
			return;
		_login.Group.Begin(token, HookLimits.Group, _social.Now);
		_login.Done = doneText;
		_login.BySend = bySend;
		_login.Leaving = leaving;
		_login.InviteFor = invite;
		// Marked before the write so the invitation row shows as being answered; AnswerFailed or
		// Answered later ends that.
		if (invite is not null) _social.AnswerStarted(invite.RequestMid);
		if (write(pid, token)) return;
		_login.Group.Forget();
		_login.InviteFor = null;
		if (invite is not null) _social.AnswerFailed(invite.RequestMid);
		_social.WriteOrFail(false);
	}

	/// <summary>
	/// Groups the user is only invited to do not count. Example: three joined and two invited gives
	/// 3 &lt; 4, so creating is allowed.
	/// </summary>
	public bool CanCreate => Items.Count(x => !x.IsInvited) < 4;
	public string LimitText => "You can only be in 4 friend groups.";

	public void Create(string name) {
		// guarded here too, not only in the button, so a future caller can't skip it.
		if (!CanCreate) {
			_social.EditNote.Fail(LimitText);
			return;
		}
		BeginGroup((pid, token) => SocialRequests.CreateGroup(pid, token, name.Trim()),
			$"Group \"{name.Trim()}\" created.");
	}

	/// <summary>
	/// Does nothing unless the user is master; Leaving lets group chat react once the disband
	/// succeeds.
	/// </summary>
	public void Disband(GroupItem g) {
		if (g.IsMaster)
			BeginGroup((pid, token) => SocialRequests.DisbandGroup(pid, token, g.Id),
				$"Group \"{g.Name}\" disbanded.", leaving: g.Id);
	}

	// only a member or sub-master can leave; the master must disband.
	public void Leave(GroupItem g) {
		var role = g.MyRole;
		// Relies on the GroupRole ordering: any role at or above Member except GroupMaster may
		// leave.
		if (role >= GroupRole.Member && role != GroupRole.GroupMaster)
			BeginGroup((pid, token) => SocialRequests.LeaveGroup(pid, token, g.Id),
				_social.Viewer.Text(16043, "You have left the group \"%s.\"").Replace("%s", g.Name), leaving: g.Id);
	}

	// promote/demote are master-only.
	public static bool CanSetRole(GroupItem g, GroupMemberItem m, GroupRole role) =>
		!m.Me && role switch {
			GroupRole.Removed => g.CanInvite && m.Role != GroupRole.GroupMaster,
			GroupRole.Member => g.IsMaster && m.Role == GroupRole.SubMaster,
			GroupRole.SubMaster => g.IsMaster && m.Role == GroupRole.Member,
			GroupRole.GroupMaster => g.IsMaster && m.Role is GroupRole.Member or GroupRole.SubMaster,
			_ => false,
		};

	/// <summary>
	/// CanSetRole never allows an edit to the user's own row. Removal needs a master or sub-master
	/// and never targets the master. Promotion, demotion and passing on the master role need the
	/// master. A disallowed change is ignored silently; both the member's index and key are sent.
	/// </summary>
	public void SetMemberRole(GroupItem g, GroupMemberItem m, GroupRole role) {
		if (CanSetRole(g, m, role))
			BeginGroup((pid, token) => SocialRequests.SetMemberRole(pid, token, g.Id, m.Index, role, m.Key), role == GroupRole.Removed ? $"{m.Name} was removed from the group." : "The group was changed.");
	}

	/// <summary>
	/// Only a role at or above Member may save a comment, so an invited group is ignored.
	/// </summary>
	public void SetComment(GroupItem g, string text) {
		if (g.MyRole >= GroupRole.Member)
			BeginGroup((pid, token) => SocialRequests.SetGroupComment(pid, token, g.Id, text.Trim()),
				"Your group comment was saved.");
	}

	public void Invite(GroupItem g, FriendItem f) {
		if (!f.IsFriend || f.Pending || f.IsMe || !g.CanInvite) return;
		// The key check covers invited members too, since they are in Members; a friend with an
		// empty key skips the check.
		if (f.Key.Length > 0 && g.Members.Any(m => m.Key == f.Key)) {
			_social.EditNote.Fail(f.Name + " is already in this group, or already invited.");
			return;
		}
		// Invited members count toward the 64.
		if (g.Members.Count >= 64) { _social.EditNote.Fail("This group is full (64 members)."); return; }
		var text = _social.Viewer.Text(18133, "Would you like to join the group \"%s\"?").Replace("%s", g.Name);
		// 18134/18136 are the accept/decline subjects (see AnswerInvite).
		var subject = _social.Viewer.Text(18132, "Would you like to join a friend group?");
		BeginGroup((pid, token) => SocialRequests.InviteToGroup(pid, token, g.Id, f.Row, subject, text, f.Key),
			$"Invitation to \"{g.Name}\" sent to {f.Name}.",
			bySend: true);
	}

	/// <summary>
	/// InviteAccepted is set before BeginGroup even if the edit is then refused; it is read only
	/// for the log after a settle.
	/// </summary>
	public void AnswerInvite(FriendItem invite, bool accept) {
		if (!invite.IsGroupInvite || !_social.CanEditGroups) return;
		var subject = accept ? _social.Viewer.Text(18134, "Group registration accepted")
			: _social.Viewer.Text(18136, "Group registration declined");
		_login.InviteAccepted = accept;
		BeginGroup((pid, token) => SocialRequests.AnswerGroupInvite(pid, token, accept, invite.RequestMid, subject),
			accept ? "You accepted the group invitation." : "You declined the group invitation.", bySend: true, invite: invite);
	}

	/// <summary>
	/// Snapshots arriving while no group job runs are ignored.
	/// </summary>
	internal void Apply(PolSocialSnapshot snap) {
		if (!_login.Group.Running) return;
		// GroupJob state counts only when its token is the one this watch started.
		var mine = snap.GroupJob.Token == _login.Group.Token;
		// an invite/accept/decline reports its outcome on the send job rather than on
		// GroupJob, so read the send job that serves it.
		string st;
		// For a send-based request the send job's state wins; GroupJob is used only when it
		// carries a failure for this token, and otherwise the state is empty.
		if (_login.BySend) {
			var @byToken = snap.SendStateFor(_login.Group.Token);
			if (byToken is not null) st = byToken;
			else if (mine && snap.GroupJob.State.StartsWith("failed", StringComparison.Ordinal)) st = snap.GroupJob.State;
			else st = "";
		} else st = mine ? snap.GroupJob.State : "";
		// "saved" settles the job too.
		var ok = st is "sent" or "saved";
		// "sent" and "saved" are both mapped to the watch's success value "ok"; Settle returns
		// null while the job is still pending, and then nothing below runs.
		var settled = _login.Group.Settle(ok ? "ok" : st, "ok", _social.Now);
		if (settled is null) return;
		var invite = _login.InviteFor;
		// The answer bookkeeping only applies when the stored row is still a group invitation.
		var inviteDone = invite is { IsGroupInvite: true } ? invite : null;
		var leaving = _login.Leaving;
		_login.Leaving = null;
		_login.InviteFor = null;
		_social.EditBusy = false;
		if (inviteDone is not null) {
			// A timeout is recorded as answered but passes false as the outcome, since it is
			// unknown; any other failure restores the invitation through AnswerFailed.
			if (settled == "ok" || settled == "timeout") _social.Answered(inviteDone.RequestMid, settled == "ok");
			else _social.AnswerFailed(inviteDone.RequestMid);
		}
		if (inviteDone is not null) {
			var answer = _login.InviteAccepted ? "accepted" : "declined";
			if (settled == "ok") Log.Information("A group invitation was answered ({Answer})", answer);
			else Log.Warning("Answering a group invitation ({Answer}) failed: {State}", answer, settled);
		}
		if (settled == "ok") {
			// When GroupChat.GroupLeft returns true it has handled the result, so the usual
			// success note is skipped.
			if (leaving is not null && _social.GroupChat.GroupLeft(leaving, _login.Done)) return;
			_social.EditNote.Show(_login.Done, TimeSpan.FromSeconds(12));
			return;
		}
		// Each known failure state gets its own wording, and any other state goes through
		// SocialRequests.FailReason and HookFailures.ChangeRejected.
		_social.EditNote.Fail(settled switch {
			"timeout" => "PlayOnline didn't answer, so the group change may not have gone through.",
			"failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
			"failed:not master" => "Only the group master can disband the group.",
			"failed:handle changing" => "Your handle was changing, so nothing was done. Try again.",
			"failed:not allowed" => "Only the group master (or a sub-master) can do that.",
			"failed:self" => "You can't invite yourself to a group.",
			"failed:not a member" => "You've only been invited to that group. Accept the invitation first.",
			"failed:already in group" => "That person is already in this group, or already invited.",
			"failed:group full" => "This group is full (64 members).",
			"failed:-7206" or "failed:-5315" => "You can only be in 4 friend groups.",
			"failed:master cannot leave" => "The group master can't leave the group. Make someone else master first, or disband it.",
			"failed:bad name" => "Type a group name.",
			"failed:name too long" => "That group name is too long (20 English letters, or 10 Japanese characters).",
			"failed:already a member" => "You're already in this group with another handle.",
			"failed:no such group" or "failed:no such member" or "failed:no such invitation" => "The group changed. Try again.",
			"failed:no handle" => inviteDone is not null ? "This handle does not exist anymore, so the group invitation was not received." : "The group changed. Try again.",
			"failed:no such friend" => "Your friend list changed, so the invitation wasn't sent. Try again.",
			"failed:-5316" => "That group name is already in use.",
			"failed:-261" or "failed:-5428" => "That group name can't be used.",
			"failed:stopped" => "PlayOnline didn't take your recent messages, so invitations can't be sent or answered until you log in again.",
			"failed:hourly limit" => "You've sent 600 messages in the last hour. Try again later.",
			_ => HookFailures.ChangeRejected(SocialRequests.FailReason(settled)),
		});
		// After a failed leave or disband, LeaveFailed decides whether the group chat was closed
		// anyway, and the note is then extended with ChatClosedNote.
		if (leaving is not null && _social.GroupChat.LeaveFailed(leaving, snap))
			_social.EditNote.Fail(_social.EditNote.Text + " " + ChatClosedNote);
	}

	// ---- prompts and menus ----

	public void ShowLimit() => _social.Dialogs.Info("Friend groups", LimitText);

	// null on a cancel; rejects the characters PlayOnline can't send.
	public string? AskName() =>
		_social.Dialogs.Ask("Create a group", "Give the new friend group a name (up to 20 English letters, or 10 Japanese characters).", "", 20, false, NameProblem);

	/// <summary>
	/// Characters are checked first. The 20-byte limit is then applied to the Shift-JIS byte count
	/// of the trimmed name after PolCharacters.FullWidth, not to its character count.
	/// </summary>
	public static string? NameProblem(string name) => !PolCharacters.All(name) ? "PlayOnline can't send some of those characters."
		: ShiftJis.ByteCount(PolCharacters.FullWidth(name.Trim())) > 20
			? "Group names can be up to 20 English letters, or 10 Japanese characters." : null;

	/// <summary>
	/// ReferenceEquals finds the exact group holding this row, which value equality could not tell
	/// apart when equal rows sit in two groups; a row from a replaced GroupItem yields null.
	/// </summary>
	public GroupItem? GroupOf(GroupMemberItem m) => Items.FirstOrDefault(g => g.Members.Any(x => ReferenceEquals(x, m)));

	/// <summary>
	/// The user's own member row and any unknown row get no menu.
	/// </summary>
	public IReadOnlyList<MenuAction>? RowMenu(object row) => row switch {
		GroupItem g => GroupMenu(g),
		GroupMemberItem m when !m.Me && GroupOf(m) is { } g => MemberMenu(g, m),
		_ => null,
	};

	public IReadOnlyList<MenuAction> GroupMenu(GroupItem g) {
		// An invited group gets only a disabled hint pointing to the invitations list.
		if (g.IsInvited)
			return new[] { new MenuAction("Accept or decline it under Group invitations", false, null) };
		// Read once while the menu is built, so item enabled states reflect that moment.
		var can = _social.CanEditGroups;
		var items = new List<MenuAction>();
		if (g.CanChat) {
			items.Add(new MenuAction("Group Chat", _social.CanGroupChat, () => _social.OpenGroupChatCommand.Execute(g)));
			items.Add(MenuAction.Separator);
		}
		items.Add(new MenuAction("Edit my group comment...", can, () => {
			var mine = g.Members.FirstOrDefault(m => m.Me)?.Comment ?? "";
			var text = _social.Dialogs.Ask("Group comment", $"Your comment in \"{g.Name}\" (up to 49 characters).", mine,
				49, true,
				t => !PolCharacters.All(t) ? "PlayOnline can't send some of those characters." : null);
			// The comment is saved only when the dialog was not cancelled and the text changed.
			if (text is not null && text != mine) SetComment(g, text);
		}));
		// Friends with an empty key are never excluded here, though Invite checks again before
		// sending.
		if (g.CanInvite) {
			// a friend not already in the group and not already invited.
			var friends = _social.Friends
				.Where(f => f.IsFriend && !f.IsMe && !f.Pending && !g.Members.Any(m => m.Key.Length > 0 && m.Key == f.Key))
				.Select(f => new MenuAction(f.Name, can, () => Invite(g, f))).ToList();
			// The submenu is disabled when no friend qualifies.
			items.Add(new MenuAction("Invite a friend", can && friends.Count > 0, null) { Items = friends });
		}
		items.Add(MenuAction.Separator);
		items.Add(new MenuAction("Leave group...", can && !g.IsMaster, () => {
			if (_social.ConfirmDestructive("Leave group", $"Leave the group \"{g.Name}\"?", "LEAVE")) Leave(g);
		}) { Tip = g.IsMaster ? "The group master can't leave. Make another member the group master first, or disband the group." : null });
		items.Add(new MenuAction("Disband group...", can && g.IsMaster, () => {
			if (_social.ConfirmDestructive("Disband group", $"Disband the group \"{g.Name}\"? The group will be gone for everyone in it.", "DISBAND")) Disband(g);
		}));
		return items;
	}

	public IReadOnlyList<MenuAction> MemberMenu(GroupItem g, GroupMemberItem m) {
		// Joins the shared edit gate, the not-invited rule and CanSetRole for each menu item.
		bool can(GroupRole role) => _social.CanEditGroups && !g.IsInvited && CanSetRole(g, m, role);
		// the friend entry for this member, for the profile and the message box.
		var friend = m.Key.Length > 0 ? _social.Friends.FirstOrDefault(f => f.IsFriend && f.Key == m.Key) : null;
		return new[] {
			new MenuAction("Send message", friend?.CanMessage == true, () => _social.OpenConversation(friend)),
			new MenuAction("View profile", friend?.IsFriend == true && !friend.Pending, () => _social.ShowProfile(friend)),
			MenuAction.Separator,
			new MenuAction("Make group master...", can(GroupRole.GroupMaster), () => {
				if (_social.ConfirmDestructive("Make group master", $"Make {m.Name} the master of \"{g.Name}\"?", "MAKE MASTER"))
					SetMemberRole(g, m, GroupRole.GroupMaster);
			}),
			m.Role == GroupRole.SubMaster
				? new MenuAction("Relieve sub-master", can(GroupRole.Member), () => SetMemberRole(g, m, GroupRole.Member))
				: new MenuAction("Make sub-master", can(GroupRole.SubMaster), () => SetMemberRole(g, m, GroupRole.SubMaster)),
			new MenuAction("Remove from group...", can(GroupRole.Removed), () => {
				if (_social.ConfirmDestructive("Remove from group", $"Remove {m.Name} from \"{g.Name}\"?", "REMOVE"))
					SetMemberRole(g, m, GroupRole.Removed);
			}),
		};
	}
}
