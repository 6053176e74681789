using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>
/// The handles screen: the handles on PlayOnline, the characters linked to each, and the
/// switch, link, order, create and delete changes passed to PlayOnline.
/// </summary>
public partial class HandlesViewModel : ObservableObject
{
	readonly IDialogs _dialogs;
	readonly Func<int?> _pid;
	readonly Func<int, System.Windows.Media.ImageSource?>? _picture;
	readonly SessionState? _session;
	readonly Func<PolSocialSnapshot>? _snapshot;
	readonly TimeProvider _time;
	readonly Func<int, string, string>? _text;
	readonly HookJobWatch _watch = new();

	DateTime Now => _time.GetUtcNow().UtcDateTime;

	PolSocialSnapshot _snap = PolSocialSnapshot.Empty;
	HandleChange _op;
	string _doneText = "";
	bool _wasReadOnly;

	/// <summary>
	/// Runs once the current change settles, with the failure line or null on success.
	/// Cleared when a new change starts.
	/// </summary>
	Action<string?>? _after;

	public ObservableCollection<HandleRow> Rows { get; } = new();
	public ObservableCollection<HandleCharacterRow> Unlinked { get; } = new();
	public StatusLine Note { get; } = new();

	/// <summary>What the go-online screen shows for switching a handle when FFXI is running.</summary>
	public Func<string?>? SwitchBlocked { get; set; }

	public HandlesViewModel(
		IDialogs dialogs,
		Func<int?> pid,
		Func<int, System.Windows.Media.ImageSource?>? picture = null,
		SessionState? session = null,
		Func<PolSocialSnapshot>? snapshot = null,
		TimeProvider? time = null,
		Func<int, string, string>? text = null)
	{
		_time = time ?? TimeProvider.System;
		_text = text;
		_dialogs = dialogs;
		_pid = pid;
		_picture = picture;
		_session = session;
		_snapshot = snapshot;
		if (session is not null)
			session.PhaseChanged += Refresh;
		Note.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(StatusLine.Text))
				_noteSeen = _open;
		};
	}

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Editable), nameof(CanCreate))]
	bool _loggedIn;

	[ObservableProperty,
		NotifyPropertyChangedFor(nameof(ReadOnly), nameof(Editable), nameof(CanCreate),
			nameof(OffForGame), nameof(ReadOnlyLineShown), nameof(OffTip))]
	string? _readOnlyText;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Editable), nameof(CanCreate), nameof(Ordering))]
	bool _busy;

	public bool ReadOnly => ReadOnlyText is not null;

	/// <summary>
	/// This only matches when the caller passes exactly this text.
	/// </summary>
	public bool OffForGame => ReadOnlyText == "You cannot manage handles whilst FINAL FANTASY XI is running.";

	public bool ReadOnlyLineShown => ReadOnly && !OffForGame;

	public string? OffTip => OffForGame ? ReadOnlyText : null;

	/// <summary>Changes are offered when the snapshot is read and none is already being sent.</summary>
	public bool Editable => LoggedIn && !ReadOnly && !Busy;

	/// <summary>
	/// No other change starts while a draft order is open.
	/// </summary>
	bool CanChange => Editable && _draft is null;

	/// <summary>Create needs the snapshot for the table, so it waits out a save or a cancel.</summary>
	public bool CanCreate => CanChange;

	bool _open;
	bool _noteSeen;

	/// <summary>
	/// While a reorder is being sent, the draft stays on screen but save and cancel are hidden.
	/// </summary>
	public bool Ordering => _draft is not null && (!Busy || _op != HandleChange.Reorder);

	public string OrderChangedText => "Character order changed. Save it to keep it.";
	public string LoggedOutText => "You're not logged in. Log in to see your handles and the characters linked to them.";
	public string AutoSwitchText => "When you log in to FINAL FANTASY XI with a character that's linked to another handle, that handle becomes your active handle.";
	public string LimitText => "Content ID limit reached. Cannot link any more Content IDs.";
	public string NoCharactersText => "No characters linked to this handle.";

	/// <summary>Whether a chat room is joined or being entered, which the switch question mentions.</summary>
	public bool InChatRoom => _snap.Chat?.RoomJob is { State: "in" or "entering" };

	[ObservableProperty] bool _hasUnlinked;

	/// <summary>A handle switch is in flight here or last reported as going in the snapshot.</summary>
	public bool Switching =>
		(Busy && _op == HandleChange.Switch)
		|| (LoggedIn
			&& _snap is { HandleOp: "switch" } s
			&& s.HandleJob?.State == "working");

	/// <summary>A handle create or delete is in flight here or last reported as going in the snapshot.</summary>
	public bool ListEditGoing =>
		(Busy && _op is HandleChange.Create or HandleChange.Delete)
		|| LoggedIn
			&& _snap is { HandleOp: "create" or "delete" } s
			&& s.HandleJob?.State == "working";

	/// <summary>
	/// Takes a fresh snapshot. A logout fails the change still going, and a draft order is
	/// dropped when the session ends, the screen turns read-only or the characters changed.
	/// </summary>
	public void Update(PolSocialSnapshot? snap, bool loggedIn, string? readOnly)
	{
		// A null snapshot counts as logged out, and the table is built from the empty snapshot.
		LoggedIn = loggedIn && snap is not null;
		ReadOnlyText = readOnly;
		_snap = LoggedIn ? snap! : PolSocialSnapshot.Empty;
		if (!LoggedIn && _watch.Running)
		{
			_watch.Forget();
			Note.Fail(_op == HandleChange.Switch
				? "The PlayOnline session ended before Provenance could confirm the switch."
				: "The PlayOnline session ended before Provenance could confirm the change.");
			After(Note.Text);
		}
		// Logout or read-only drops the draft without a message. A changed character list drops it
		// with one, but only while Ordering; during a sent reorder the new order arrives by design
		// and Settle clears the draft.
		if (_draft is not null && (!LoggedIn || readOnly is not null))
			ClearDraft();
		else if (Ordering && Characters(_snap) != _draftFrom)
		{
			ClearDraft();
			Note.Fail("Your handles or characters changed, so nothing was saved. Try again.");
		}
		// The watch's clock restarts on every read-only update and on the first update after one,
		// so time spent read-only does not count toward the timeout.
		if (readOnly is not null || _wasReadOnly)
			_watch.Restart(Now);
		_wasReadOnly = readOnly is not null;
		// Settle runs before Busy is read from the watch, so a change that settles in this
		// snapshot also clears Busy in this update.
		Settle();
		Busy = _watch.Running;
		Rebuild();
	}

	/// <summary>
	/// Takes the snapshot and the session as they are now: handles are read-only while the game
	/// runs.
	/// </summary>
	public void Refresh() => Update(_snapshot?.Invoke(), _session?.LoggedIn ?? false,
		_session is { GameRunning: true } ? "You cannot manage handles whilst FINAL FANTASY XI is running." : null);

	void Send(HandleChange op, Func<int, string, bool> write, string done)
	{
		// A follow-up left from an earlier change must not run on this one's result. Callers set
		// their own only after Send returns.
		_after = null;
		var token = HookFiles.NewToken();
		// A failed write starts no watch and leaves Busy unchanged; callers tell this apart by
		// checking the watch afterwards.
		if (_pid() is not { } pid || !write(pid, token))
		{
			Note.Fail("Provenance couldn't pass the change to PlayOnline.");
			return;
		}
		_watch.Begin(token, HookLimits.HandleUntaken, Now);
		_op = op;
		_doneText = done;
		Note.Show(op switch
		{
			HandleChange.Switch => "Updating online status...",
			HandleChange.Create or HandleChange.Delete
				=> HandleList.Say(HandleList.UpdatingText, _text),
			_ => "Updating Content ID list..."
		});
		Busy = true;
		Rebuild();
	}

	// A snapshot settles on the watch's own token.
	void Settle()
	{
		if (!_watch.Running) return;
		var state = _snap.HandleJob.StateFor(_watch.Token) ?? "";
		// Only "saved" or a state starting with "failed" ends the change. "working" keeps waiting
		// even past the deadline; any other state waits until the deadline, then the pending
		// handle request is discarded and the change is reported as a timeout.
		if (state != "saved" && !state.StartsWith("failed", StringComparison.Ordinal))
		{
			if (state == "working" || !_watch.Reached(Now)) return;
			if (_pid() is { } pid) HookFiles.Discard(pid, "handle");
			state = "timeout";
		}
		_watch.Forget();
		// A reorder drops its draft whether it saved or failed, so the table falls back to the
		// order PlayOnline reports.
		if (_op == HandleChange.Reorder) ClearDraft();
		Note.Set(state == "saved" ? _doneText : HandleList.Failed(_op, state, _text),
			state != "saved");
		// The result line is set first, so a follow-up sees the same text the screen shows.
		After(state == "saved" ? null : Note.Text);
	}

	void After(string? failed)
	{
		// The follow-up is taken and cleared before it runs, so it fires at most once, and a
		// follow-up that starts another change keeps the one that change sets.
		var run = _after;
		_after = null;
		run?.Invoke(failed);
	}

	void Rebuild()
	{
		var (groups, unlinked) = HandleList.Build(_snap, _draft);
		var edit = CanChange;
		var move = Editable;
		// Delete is offered only when some handle is marked active.
		var canDelete = edit && groups.Any(g => g.Handle.Active);

		// The flags are part of the signature, so a change in what may be edited rebuilds the rows
		// even when the data is the same.
		var signature = $"{edit}/{move}|" + string.Join("|", groups.Select(g =>
			$"{g.Handle.Slot}/{g.Handle.Name}/{g.Handle.Key}/{g.Handle.ProfilePictureId}/{g.Handle.Active}/{g.Full}/" +
			string.Join(",", g.Characters.Select(c => $"{c.Record.Key}:{c.Label}"))))
			+ "|u:" + string.Join(",", unlinked.Select(c => $"{c.Record.Key}:{c.Label}:{c.Orphan}"));
		if (signature == _signature) return;
		_signature = signature;

		Rows.Clear();
		foreach (var g in groups)
		{
			var named = g.Characters.Where(c => c.Named).ToList();
			Rows.Add(new HandleRow(g, _picture is not null ? _picture(g.Handle.ProfilePictureId) : null,
				g.Characters.Select(c =>
				{
					// This is the position among named characters, or -1 when fewer than two are
					// named, which hides the arrows. With three named, the first gets only down
					// and the last only up.
					var at = named.Count > 1 ? named.IndexOf(c) : -1;
					return new HandleCharacterRow(c, g.Handle, edit)
					{
						ShowMoves = at >= 0,
						CanMoveUp = move && at > 0,
						CanMoveDown = move && at >= 0 && at < named.Count - 1
					};
				}).ToList(), edit) { CanDelete = canDelete });
		}

		Unlinked.Clear();
		foreach (var c in unlinked)
			Unlinked.Add(new HandleCharacterRow(c, null, edit));
		HasUnlinked = Unlinked.Count > 0;
	}

	/// <summary>
	/// The link menu for a character: one entry per other handle, greyed with the Content ID
	/// limit as its description when the handle is full.
	/// </summary>
	public IReadOnlyList<MenuAction> LinkMenu(HandleCharacterRow c) =>
		LinkTargets(c).Select(to => new MenuAction(to.Name, !to.Full, () => Link(c, to))
		{ Detail = to.Full ? LimitText : "" }).ToList();

	/// <summary>The handles a character could link to: every other handle, none for an orphan.</summary>
	public IReadOnlyList<HandleRow> LinkTargets(HandleCharacterRow c) =>
		c.Character.Orphan
			? new List<HandleRow>()
			: Rows.Where(r => r.Handle.Slot != c.Handle?.Slot).ToList();

	/// <summary>Drops the change still going once the game has started, reporting it as unconfirmed.</summary>
	public void GameStarted()
	{
		if (!_watch.Running) return;
		_watch.Forget();
		if (_draft is not null) ClearDraft();
		Busy = false;
		Note.Fail("Provenance couldn't confirm the change before the game started.");
		After(Note.Text);
		Rebuild();
	}

	public void NoTarget() => Note.Show("There's no other handle to link it to.");

	/// <summary>Clears the result line for a new login.</summary>
	public void NewLogin()
	{
		Note.Clear();
		_noteSeen = false;
	}

	/// <summary>
	/// Opens the screen. A result line that was already seen is cleared unless a change is
	/// still going.
	/// </summary>
	public void Opened()
	{
		if (!Busy && _noteSeen) Note.Clear();
		_open = true;
		// Whatever the line now reads was there, or was clear.
		_noteSeen = true;
	}

	public void Closed()
	{
		_open = false;
		if (Ordering)
		{
			ClearDraft();
			Rebuild();
		}
	}

	/// <summary>
	/// The local character order while it is being edited, as content ID keys. Null means the
	/// table shows PlayOnline's order.
	/// </summary>
	List<string>? _draft;

	/// <summary>The FFXI characters when the draft was started; a refresh that changes them drops the draft.</summary>
	string _draftFrom = "";

	/// <summary>The signature of the rows on screen, so a refresh does not rebuild them unless something moved.</summary>
	string _signature = "";

	void ClearDraft()
	{
		_draft = null;
		OnPropertyChanged(nameof(Ordering));
		OnPropertyChanged(nameof(CanCreate));
	}

	/// <summary>A click swaps two named rows and opens the edit; without Edit it does nothing.</summary>
	[RelayCommand]
	public void MoveUp(HandleCharacterRow c) => Move(c, -1);

	[RelayCommand]
	public void MoveDown(HandleCharacterRow c) => Move(c, 1);

	void Move(HandleCharacterRow c, int by)
	{
		// Editable rather than CanChange, because moving is how a draft grows.
		if (!Editable || Rows.FirstOrDefault(r => r.Handle.Slot == c.Handle?.Slot) is not { } row) return;
		var named = row.Characters.Where(x => x.ShowMoves).Select(x => x.Character.Record.Key).ToList();
		var at = named.IndexOf(c.Character.Record.Key);
		if (at < 0 || at + by < 0 || at + by >= named.Count) return;

		// The swap is made in the full FFXI list. From A,B,C, moving B up gives B,A,C; moving it
		// back down gives A,B,C again, which clears the draft.
		var from = Ffxi(_snap).Select(x => x.Key).ToList();
		var work = new List<string>(_draft ?? from);
		var a = work.IndexOf(named[at]);
		var b = work.IndexOf(named[at + by]);
		if (a < 0 || b < 0) return;
		(work[a], work[b]) = (work[b], work[a]);
		// The baseline is taken only when a draft starts, not on later moves.
		if (_draft is null) _draftFrom = Characters(_snap);
		_draft = work.SequenceEqual(from) ? null : work; // back to where it started is clean
		OnPropertyChanged(nameof(Ordering));
		OnPropertyChanged(nameof(CanCreate));
		Rebuild();
	}

	/// <summary>
	/// Writes the local order, one change per character that moved; an unchanged order just
	/// drops the draft.
	/// </summary>
	[RelayCommand]
	public void SaveOrder()
	{
		if (!Editable || _draft is not { } draft) return;
		var changes = HandleOrder.Changes(_snap.ContentIds, draft);
		if (changes.Count == 0)
		{
			ClearDraft();
			Rebuild();
			return;
		}
		Send(HandleChange.Reorder,
			(pid, token) => SocialRequests.ReorderContentIds(pid, token, changes),
			HandleList.Done(HandleChange.Reorder, "", ""));
		OnPropertyChanged(nameof(Ordering));
	}

	[RelayCommand]
	public void CancelOrder()
	{
		// There is no cancel while the reorder is being sent.
		if (_draft is null || !Ordering) return;
		ClearDraft();
		Rebuild();
	}

	/// <summary>
	/// Sends the switch after asking. Switching to the active handle does nothing.
	/// </summary>
	[RelayCommand]
	public void Switch(HandleRow row)
	{
		if (!CanChange || row.Active) return;
		// The block is checked before the confirmation, so no question is asked that can't be
		// acted on.
		if (SwitchBlocked?.Invoke() is { } blocked)
		{
			Note.Fail(blocked);
			return;
		}
		StartSwitch(row);
	}

	bool StartSwitch(HandleRow row)
	{
		if (!_dialogs.Confirm("Switch Handle", HandleList.SwitchQuestion(row.Handle, InChatRoom), "SWITCH"))
			return false;
		Send(HandleChange.Switch,
			(pid, token) => SocialRequests.SwitchHandle(pid, token, row.Handle),
			HandleList.Done(HandleChange.Switch, row.Name, ""));
		return true;
	}

	/// <summary>Why a switch can not start, the menu's condition. Greys every row the same way.</summary>
	string? SwitchRefusal() =>
		ReadOnlyText ?? (Busy || Switching ? "Another handle change is still going. Try again in a moment." : null)
		?? SwitchBlocked?.Invoke();

	/// <summary>
	/// The active menu's choices: a greyed header that says why a switch can't start, then
	/// one entry per handle with the active one checked.
	/// </summary>
	public IReadOnlyList<MenuAction> SwitchMenu(Action<string> failed, Action<string>? refused = null)
	{
		if (!LoggedIn || Rows.Count == 0) return Array.Empty<MenuAction>();
		var refusal = SwitchRefusal();
		List<MenuAction> menu =
		[
			new MenuAction("Active handle", false) { Detail = refusal ?? "" },
			MenuAction.Separator
		];
		foreach (var r in Rows)
		{
			var slot = r.Handle.Slot;
			// The active row carries no action; every row is enabled or greyed by the same
			// refusal.
			menu.Add(new MenuAction(r.Name, refusal is null, r.Active ? null : () => SwitchFromMenu(slot, failed, refused ?? failed))
			{ Checked = r.Active, Detail = "" });
		}
		return menu;
	}

	/// <summary>
	/// Switches from the active menu to the handle in the slot it showed, reporting a refusal
	/// or a failed switch back to the menu.
	/// </summary>
	void SwitchFromMenu(int slot, Action<string> failed, Action<string> refused)
	{
		// The row is looked up again by slot, because the rows may have been rebuilt since the
		// menu opened.
		if (!LoggedIn || Rows.FirstOrDefault(r => r.Handle.Slot == slot) is not { Active: false } row) return;
		if (SwitchRefusal() is { } why)
		{
			refused(why);
			return;
		}
		if (!StartSwitch(row)) return;
		if (!_watch.Running)
		{
			failed(Note.Text);
			return;
		}
		// This is set after Send because Send clears it.
		_after = line =>
		{
			if (line is not null) failed(line);
		};
	}

	/// <summary>
	/// Links a character to another handle after asking; a full handle is refused with the
	/// Content ID limit.
	/// </summary>
	public void Link(HandleCharacterRow c, HandleRow to)
	{
		if (!c.CanLink || !CanChange || c.Handle?.Slot == to.Handle.Slot) return;
		if (to.Full)
		{
			Note.Fail(LimitText);
			return;
		}
		var what = HandleList.LinkQuestion(c.Character, to.Handle, _snap.Handles);
		if (!_dialogs.Confirm("Link", what, "LINK")) return;
		Send(HandleChange.Link,
			(pid, token) => SocialRequests.LinkCharacter(pid, token, to.Handle, c.Character.Record),
			HandleList.Done(HandleChange.Link, to.Name, c.Label));
	}

	/// <summary>Creates a handle after asking for its name, refused once the account holds 64.</summary>
	[RelayCommand]
	public void Create()
	{
		if (!CanCreate) return;
		// The account holds at most 64 handles.
		if (_snap.Handles.Count >= 64)
		{
			Note.Fail(HandleList.Say(HandleList.HandlesFull, _text));
			return;
		}
		var title = HandleList.Say(HandleList.CreateTitle, _text);
		var name = _dialogs.Ask(title,
			HandleList.Say(HandleList.EnterName, _text) + "\n\nA handle is a name on PlayOnline that other players can see. Use 1 to 15 English letters, numbers or symbols.",
			"", 15, false, HandleList.NameProblem);
		// The name is checked again here, since a closed dialog need not have applied the check.
		if (name is null || HandleList.NameProblem(name) is not null) return;
		if (!_dialogs.Confirm(title, HandleList.CreateQuestion(name), "CREATE"))
			return;
		// A snapshot can arrive while the dialogs wait, so permission is checked again.
		if (!CanCreate) return;
		Send(HandleChange.Create,
			(pid, token) => SocialRequests.CreateHandle(pid, token, name),
			HandleList.Done(HandleChange.Create, name, ""));
	}

	/// <summary>
	/// Deletes a handle after asking, rereading the row before and after the question so a
	/// changed table saves nothing.
	/// </summary>
	[RelayCommand]
	public void Delete(HandleRow row)
	{
		if (!CanChange) return;
		// Both slot and key must match, so a different handle now in the same slot is not taken
		// for this one.
		var now = Rows.FirstOrDefault(r => r.Handle.Slot == row.Handle.Slot && r.Handle.Key == row.Handle.Key);
		if (now is null || !now.CanDelete) return;
		if (now.Active)
		{
			Note.Fail(HandleList.Say(HandleList.DeleteActive, _text));
			return;
		}
		if (!_dialogs.Confirm("Delete Handle",
				"Are you sure you want to delete this handle? It will unlink your FINAL FANTASY XI characters.",
				"DELETE", ConfirmStyle.Destructive))
			return;
		if (!CanChange) return;
		// Reread against the capture: the dialog waited with the table, and text can move in
		// the gap even when slot and key still match.
		if (Rows.FirstOrDefault(r =>
				r.Handle.Slot == row.Handle.Slot && r.Handle.Key == row.Handle.Key) is not { } fresh
			|| !fresh.CanDelete || fresh.Active || fresh.Name != now.Name)
		{
			Note.Fail("Your handles or characters changed, so nothing was saved. Try again.");
			return;
		}
		Send(HandleChange.Delete,
			(pid, token) => SocialRequests.DeleteHandle(pid, token, now.Handle),
			HandleList.Done(HandleChange.Delete, now.Name.Trim(), ""));
	}

	/// <summary>
	/// Before a group chat opens, switches to the handle the group needs after asking, and
	/// opens the chat once the switch is saved. Refusals show as a dialog.
	/// </summary>
	public void OpenGroup(PolGroup group, Action open)
	{
		if (!LoggedIn)
		{
			Refuse("You're not logged in to PlayOnline.");
			return;
		}
		// No check means the group needs no switch.
		if (GroupHandleCheck.For(_snap, group) is not { } check)
		{
			open();
			return;
		}
		if ((ReadOnlyText ?? check.Problem
				?? (Busy ? "Another handle change is still going. Try again in a moment." : null)
				?? SwitchBlocked?.Invoke()) is { } why)
		{
			Refuse(why);
			return;
		}
		if (!_dialogs.YesNo("Switch Handle", check.Question)) return;
		Send(HandleChange.Switch,
			(pid, token) => SocialRequests.SwitchHandle(pid, token, check.To),
			HandleList.Done(HandleChange.Switch, check.To.Name, ""));
		if (!_watch.Running)
		{
			Refuse(Note.Text);
			return;
		}
		// The chat opens only when the switch is saved; a failure is shown as a dialog instead.
		_after = failed =>
		{
			if (failed is null) open();
			else Refuse(failed);
		};
	}

	void Refuse(string text) => _dialogs.Info("Group Chat", text);

	/// <summary>The FFXI characters in the order the handle list shows them.</summary>
	static IEnumerable<PolContentId> Ffxi(PolSocialSnapshot snap) =>
		HandleOrder.Listed(snap.ContentIds).Where(c => c.Type == ContentIdType.Ffxi);

	/// <summary>What the server holds for the table, so a stale draft can be told apart.</summary>
	static string Characters(PolSocialSnapshot snap) =>
		string.Join(",", Ffxi(snap).Select(c => $"{c.Key}:{c.Handle}:{c.Order}"));
}
