namespace Provenance.Common.Social;

/// <summary>One line of retail viewer text.</summary>
public readonly record struct ViewerLine(int Id, string Us, bool OwnEnglish = false);

/// <summary>What a handle group needs to draw: its handle and the characters linked to it.</summary>
public sealed record HandleGroup(PolHandle Handle, IReadOnlyList<HandleCharacter> Characters)
{
	/// <summary>A full handle holds at most <see cref="HandleList.MaxContentIds" /> content ids.</summary>
	public bool Full => Handle.ContentIds.Count >= HandleList.MaxContentIds;
}

/// <summary>A handle group and the order its characters run in.</summary>
/// <remarks>
/// <para>
/// PlayOnline runs a handle's characters by the content-id stream order,
/// <c>ContentId[handle*8 + index].order</c>, at the item stride, so that is the one saved order.
/// </para>
/// </remarks>
public static class HandleList
{
	/// <summary>A handle's content-id count cap, kCountContentIdsPerHandle.</summary>
	public const int MaxContentIds = 8;

	/// <summary>The handle count the retail room admits and the launcher's radio list shows a page of (8 x 8).</summary>
	public const int MaxHandles = 64;

	/// <summary>The content-id record capacity, kMaxNumContentIds.</summary>
	public const int MaxContentIdRecords = 64;

	/// <summary>The handle editor's body, response 150, paragraph 1, which Provenance repeats above it for accessibility.</summary>
	public const string CreateHelpText = "A handle is a name on PlayOnline that other players can see. Use 1 to 15 English letters, numbers or symbols.";

	/// <summary>The unlink message's title.</summary>
	public const string DeleteTitle = "Delete Handle";

	/// <summary>The unlink message's body, response 260 paragraph 1 awaiting 15187, with its hard line break.</summary>
	public const string DeleteQuestion = "Are you sure you want to delete this handle? It will unlink your FINAL FANTASY XI characters.";

	/// <summary>Response 410, paragraph 4: the order is only on screen until the list is saved.</summary>
	public const string OrderChangedText = "Character order changed. Save it to keep it.";

	/// <summary>Response 410, paragraph 17: no handle can take another content id.</summary>
	public const string LimitText = "Content ID limit reached. Cannot link any more Content IDs.";

	/// <summary>The patched response 410, paragraph 29: the view needs a PlayOnline login.</summary>
	public const string LoggedOutText = "You're not logged in. Log in to see your handles and the characters linked to them.";

	/// <summary>Response 260 (Content ID manager), paragraph 14: the answer when a handle change is made while the game runs.</summary>
	public const string ReadOnlyText = "You cannot manage handles whilst FINAL FANTASY XI is running.";

	/// <summary>The retail answer to a change while PlayOnline is starting an account (s_pRoomStrings[15262]).</summary>
	public const string MultiRunText = "Handles can't be changed while Provenance is starting your accounts.";

	/// <summary>Response 410, paragraph 24: a character cannot move to the last handle once the active handle is gone.</summary>
	public const string NoTargetText = "There's no other handle to link it to.";

	/// <summary>The retail answer when the hold timed out with the game already running (station 0x75792).</summary>
	public const string GameStartedText = "Provenance couldn't confirm the change before the game started.";

	/// <summary>Response 410, paragraph 28: making a handle active there is an account change PlayOnline does not signal.</summary>
	public const string AutoSwitchText = "When you log in to FINAL FANTASY XI with a character that's linked to another handle, that handle becomes your active handle.";

	/// <summary>A handle with no characters linked sub-text (we append it when a handle's list comes up empty, as the launcher does).</summary>
	public const string NoCharactersText = "No characters linked to this handle.";

	/// <summary>PlayOnline read no login session (plWebParams 0x6B4B8).</summary>
	public const string NotLoggedInText = "You're not logged in to PlayOnline.";

	/// <summary>Another handle change is still running (GetSocialErrorString 13, 0x6A578).</summary>
	public const string PageBusyText = "Another handle change is still going. Try again in a moment.";

	/// <summary>The dialog's title, paragraph 5.</summary>
	public const string SwitchMenuTitle = "Active handle";

	/// <summary>A line's own English in any language, falling back to the English the launcher reads.</summary>
	public static string Say(ViewerLine line, Func<int, string, string>? text = null)
	{
		// With no callback, or a null from it, the line's English is used. With OwnEnglish set, an
		// all-ASCII result is swapped back for the line's English, so only a non-ASCII translation
		// replaces it.
		var resolved = text?.Invoke(line.Id, line.Us) ?? line.Us;

		// Retail's LoadParagraphNoTrans only ever fetches English, so the line's own English is as fixed.
		return (line.OwnEnglish && resolved.All(char.IsAscii) ? line.Us : resolved).Trim();
	}

	/// <summary>A character's display name, with viewer 410's "Content ID" for the unnamed (real characters are names).</summary>
	public static string Label(PolContentId c)
	{
		// Names that are empty or only spaces count as unnamed, and a real name is shown without
		// its surrounding spaces.
		return !string.IsNullOrWhiteSpace(c.Name) ? c.Name.Trim() : "Content ID";
	}

	/// <summary>Group a social snapshot into handles in their stored order, with the characters whose handle the account does not have.</summary>
	public static (IReadOnlyList<HandleGroup> Handles, IReadOnlyList<HandleCharacter> Unlinked) Build(PolSocialSnapshot snap, IReadOnlyList<string>? order = null)
	{
		// Only ffxi records are grouped. They come sorted by order byte, then file position, and
		// that order stands when no queued order is given.
		var ffxi = HandleOrder.Listed(snap.ContentIds).Where(c => c.Type == ContentIdType.Ffxi).ToList();

		// A queued order replaces the per-record order for a handle the user has edited this session.
		if (order != null)
		{
			// Keys in the queued order must be distinct, because ToDictionary throws on a repeated
			// key.
			var place = order.Select((key, at) => (key, at)).ToDictionary(p => p.key, p => p.at);
			// Characters the queued order doesn't name sort last and keep their listed order,
			// because OrderBy is stable. For listed a, b, c and order ["c"], the result is c, a,
			// b.
			ffxi = ffxi.OrderBy(c => place.GetValueOrDefault(c.Key, int.MaxValue)).ToList();
		}

		// PlayOnline stores the active handle first; a stable sort keeps the stored order among ties.
		var handles = snap.Handles.OrderBy(h => h.Order).ThenBy(h => h.Slot).ToList();
		// This slot set decides which characters fall outside every handle the account has.
		var slots = handles.Select(h => h.Slot).ToHashSet();

		// Each group keeps the character order built above, and a handle with no characters still
		// gets a group with an empty list.
		var groups = handles
			.Select(h => new HandleGroup(h, ffxi.Where(c => c.Handle == h.Slot)
				.Select(c => new HandleCharacter(c, Label(c))).ToList()))
			.ToList();

		// A negative handle slot means never linked. Only a non-negative slot that the account
		// lacks marks an orphan.
		var unlinked = ffxi.Where(c => !slots.Contains(c.Handle))
			.Select(c => new HandleCharacter(c, Label(c)) { Orphan = c.Handle >= 0 })
			.ToList();

		return (groups, unlinked);
	}

	/// <summary>The retail handle-name rule (GetNameEnterStringState), or null if the name is usable.</summary>
	/// <remarks>The message is the retail one a confirm answers with; ffxihook gates on the same ten characters.</remarks>
	public static string? NameProblem(string name)
	{
		// Anything outside printable ASCII (space to '~') is caught first, so a tab-only name gets
		// this message rather than the empty-name one. A space is allowed.
		if (name.Any(c => c is < ' ' or > '~'))
		{
			return "Use English letters, numbers and symbols only.";
		}

		// Empty names and names made only of spaces get this message.
		if (string.IsNullOrWhiteSpace(name))
		{
			return "Type a handle name.";
		}

		// Nothing is trimmed, so leading and trailing spaces count toward the 15. A 16-character
		// name fails.
		return name.Length <= 15 ? null : "Use 1 to 15 English letters, numbers or symbols.";
	}

	/// <summary>The confirm message for creating a handle.</summary>
	public static string CreateQuestion(string name) => $"Create {name}?";

	/// <summary>The retail switch question (response 260 paragraph 30; 15286 from a chat room) when the change is made here.</summary>
	public static string SwitchQuestion(PolHandle h, bool inChatRoom = false)
		=> $"Make {h.Name} your active handle?{(inChatRoom ? " You'll leave the chat room you're in." : "")}";

	/// <summary>
	/// The link confirmation is a plain question unless the character is on another handle in the
	/// list, in which case it names the handle it leaves.
	/// </summary>
	public static string LinkQuestion(HandleCharacter c, PolHandle to, IReadOnlyList<PolHandle> handles)
	{
		// Skipping the target slot makes a link to the character's own handle ask the plain
		// question. An orphan's missing handle also finds nothing here.
		var from = handles.FirstOrDefault(h => h.Slot == c.Record.Handle && h.Slot != to.Slot);

		// ChangeHandle's nNeedChangeHandle: retail asks before moving a linked character.
		return from == null
			? $"Link {c.Label} to the handle {to.Name}?"
			: $"{c.Label} is linked to the handle {from.Name}. Link to the handle {to.Name} instead?";
	}

	/// <summary>The unpatched floor's confirmation text (retail viewer 410).</summary>
	public static string Done(HandleChange op, string handle, string character)
		=> op switch
		{
			HandleChange.Switch => $"{handle} is now your active handle.",
			HandleChange.Create => $"The handle {handle} was created.",
			HandleChange.Delete => $"The handle {handle} was deleted.",
			HandleChange.Reorder => "Character order saved.",
			_ => $"{character} is now linked to the handle {handle}.",
		};

	/// <summary>The failed state's message for one operation, with the account named ("your active handle", "the handle").</summary>
	public static string Failed(HandleChange op, string state, Func<int, string, string>? text = null)
	{
		if (op is HandleChange.Create or HandleChange.Delete)
		{
			// For Create and Delete the list editor's wording comes first. It returns null only
			// for the states it hands on, and it answers every other state, known or not, itself.
			var list = ListEditFailed(op, state, text);
			if (list != null)
			{
				return list;
			}
		}

		// A rejected reorder reads as a changed list rather than the hook's general rejection.
		if (op == HandleChange.Reorder && state == "failed:bad request")
		{
			return "Your handles or characters changed, so nothing was saved. Try again.";
		}

		// A state no branch names falls through to the hook's rejection text, which is built from
		// the state's reason.
		return OtherFailed(op, state);
	}

	/// <summary>Response 410, paragraphs 17-21 and 23: what retail's list editor says when it does not save (null where Provenance's own line fits).</summary>
	private static string? ListEditFailed(HandleChange op, string state, Func<int, string, string>? text)
		=> state switch
		{
			"failed:unconfirmed" => "An earlier handle change wasn't confirmed, so handles can't be created, deleted or renamed until you log in again.",
			"failed:reloaded" => "Not saved: PlayOnline had a newer handle list, so Provenance loaded that instead. Try again.",
			"failed:word" or "failed:-261" when op == HandleChange.Create => Say(NameRefused, text),
			"failed:bad name" when op == HandleChange.Create => Say(NameFailed, text),
			"failed:no dictionary" when op == HandleChange.Create => Say(NoWordList, text),
			"failed:handles full" or "failed:-7184" when op == HandleChange.Create => Say(HandlesFull, text),
			"failed:active" when op == HandleChange.Delete => Say(DeleteActive, text),
			"failed:busy" or "failed:bad request" or "failed:list changed" or "failed:-7172"
				or "failed:draining" or "failed:not in hold" or "failed:cancelled" or "timeout" => null,
			_ => op == HandleChange.Create
				? "PlayOnline didn't confirm it, so the handle may have been created anyway. Log out and back in to see your handles as PlayOnline has them."
				: "PlayOnline didn't confirm it, so the handle may still be there. Log out and back in to see your handles as PlayOnline has them.",
		};

	/// <summary>Every other failed state, in the account's own terms ("your active handle", "the handle").</summary>
	private static string OtherFailed(HandleChange op, string state)
		=> state switch
		{
			"failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
			"failed:already active" => "That handle is already active.",
			"failed:handle full" or "failed:-7169" => LimitText,
			"failed:already linked" or "failed:-7172" or "failed:-7173" or "failed:-7174"
				or "failed:list changed" or "failed:not active" => "Your handles or characters changed, so nothing was saved. Try again.",

			// HandleExistsError: the broker already links that content id to a handle.
			"failed:-7168" => "Not saved: that character is already linked to a handle.",
			"failed:reloaded" => "Not saved: PlayOnline had a newer Content ID list, so Provenance loaded that instead. Try again.",
			"failed:not saved" => "Not saved: PlayOnline didn't keep the change. Try again.",
			"failed:orphan" => "That character is linked to a handle this account doesn't have any more, so it can't be changed.",
			"failed:not in hold" or "failed:draining" => "That couldn't be done while PlayOnline was closing or FINAL FANTASY XI was starting.",
			"failed:cancelled" => "FINAL FANTASY XI started before PlayOnline answered, so Provenance couldn't confirm the change.",
			"timeout" => op == HandleChange.Switch
				? "PlayOnline didn't answer, so your active handle may not have changed."
				: "PlayOnline didn't answer, so the change may not have been saved.",
			_ => op == HandleChange.Switch
				? Hook.HookFailures.Handles.SwitchRejected(SocialRequests.FailReason(state))
				: Hook.HookFailures.Handles.ChangeRejected(SocialRequests.FailReason(state)),
		};

	// The handle creator's lines: the editor and its status line (response 150) and the create dialog (response 190).
	public static readonly ViewerLine CreateTitle = new(15183, "Create New Handle");
	/// <summary>
	/// Each id is what Say passes to the text lookup, and the English beside it is the fallback.
	/// </summary>
	public static readonly ViewerLine EnterName = new(15273, "Enter new handle.");
	public static readonly ViewerLine UpdatingText = new(15253, "Updating handle list...");
	/// <summary>
	/// Lines marked true keep this English whenever the looked-up text is all ASCII. The other
	/// lines always show the lookup's result.
	/// </summary>
	public static readonly ViewerLine NameRefused = new(15275, "Cannot create selected handle. Please try another.", true);
	public static readonly ViewerLine NameFailed = new(15268, "Handle creation failed. Please re-enter.", true);
	public static readonly ViewerLine NoWordList = new(15286, "Cannot create handle. Data may be corrupted.", true);
	public static readonly ViewerLine HandlesFull = new(15269, "Cannot create any more handles.", true);
	public static readonly ViewerLine DeleteActive = new(15272, "Cannot delete active handle.");
}
