using System.Collections.ObjectModel;
using Provenance.Common;
using PolFormat = Provenance.Common.PolFormat;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Provenance.Wpf.ViewModels.Social;
// One conversation at a time - the bubbles, the composing box, the send, and the place
// a conversation opens at when you pick a friend. The parent is what holds them: the chat log on disk,
// the unread counts, and the model the friend list reads.
public sealed partial class SocialMessages(SocialViewModel social, Func<FriendItem> friend) : ObservableObject
{
    private const int MaxComposeBytes = 300;

    private readonly SocialViewModel _social = social;
    private readonly Func<FriendItem> _friend = friend;
    // The on-disk log is all there is - this mirror of it is for display alone. It is rebuilt from the
    // log whenever a message is written or read, so the two always agree.
    public System.Collections.ObjectModel.ObservableCollection<ChatEntry> Conversation { get; } = [];
    private bool _conversationVisible;
    private DateTime _conversationDay = DateTime.Now.Date;
    // Which friend's log the list holds.
    private string? _listedFor;
    private string? _draftFor;
    private FriendItem? _draftPerson;
    private bool _leftOut;
    private ComposeRules? _rules;

    public SocialViewModel Social => _social;

    public FriendItem? Friend => _friend();

    internal MailSendQueue Sends => _social.Login.Sends;

    /// <summary>
    /// Built once on first use and then reused.
    /// </summary>
    public ComposeRules ComposeRules => _rules ??= new ComposeRules
    {
        MaxBytes = () => MaxComposeBytes,
        Filter = FilterInput
    };

    // Characters PlayOnline can't send are dropped from what is typed, and the note says so.
    public string FilterInput(string text)
    {
        string kept = PolFormat.PolCharacters.Keep(text, true, out bool dropped);
        // The note is raised once. _leftOut stays set until the box is cleared empty or another
        // friend is selected.
        if (dropped && !_leftOut)
        {
            _leftOut = true;
            OnPropertyChanged(nameof(ComposeNote));
        }
        return kept;
    }

    // PlayOnline messages run to 300 bytes, so that is the ceiling on what is typed; the count shows
    // once it is getting close.
    public string Compose
    {
        get;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same text raises
            // nothing.
            if (SetProperty(ref field, value))
            {
                // Cleared empty, the note about left-out characters goes with it.
                if (value.Length == 0 && _leftOut)
                {
                    _leftOut = false;
                    OnPropertyChanged(nameof(ComposeNote));
                }
                OnPropertyChanged(nameof(ComposeBytes));
                OnPropertyChanged(nameof(ComposeCount));
                OnPropertyChanged(nameof(ComposeCountShown));
                OnPropertyChanged(nameof(ComposeNote));
                SendCommand.NotifyCanExecuteChanged();
            }
        }
    } = "";

    // The bytes rather than the characters - a kanji in a PlayOnline message is two of them.
    // Trimmed, as the message is when it is sent.
    public int ComposeBytes => PolFormat.ShiftJis.ByteCount(Compose.Trim());
    public string ComposeCount => $"{ComposeBytes}/{MaxComposeBytes}";
    /// <summary>
    /// The count appears at 270 bytes, 30 short of the 300 ceiling.
    /// </summary>
    public bool ComposeCountShown => ComposeBytes >= 270;

    // Whether double-byte characters are pushing the byte count above the character count.
    private bool ComposeHasWide => ComposeBytes > Compose.Trim().Replace("\r", "", StringComparison.Ordinal).Length;

    // Messages go only to a friend who is still on the list, and not while sending is blocked.
    public bool CanCompose
    {
        get
        {
            FriendItem? selected = Friend;
            return selected is not null
                && selected.CanMessage
                && _social.Friends.Any(i => i.Is(selected))
                && _social.SendBlockedNote is null;
        }
    }

    /// <summary>
    /// A friend with a key is filed by that key. Without one, the name is upper-cased and the row
    /// is added, so two keyless friends with the same name on different rows keep separate drafts.
    /// </summary>
    private static string DraftKey(FriendItem f) => f.Key.Length > 0 ? "k:" + f.Key : $"n:{f.Name.ToUpperInvariant()}:{f.Row}";
    private Dictionary<string, string> Drafts => _social.Login.Drafts;

    // What the box says above the Send button (12.2.10): why nothing can be sent, or what sending
    // will do.
    public string ComposeNote
    {
        get
        {
            FriendItem? f = Friend;
            // Order of precedence: a block on sending, then no friend (empty), then why this
            // friend can't be messaged, then dropped characters, then the double-byte warning,
            // then where the message goes.
            return _social.SendBlockedNote ?? (f is null ? "" : !f.CanMessage
                ? f.Pending ? $"You can message {f.Name} once they accept your friend request."
                : f.IsRequest ? $"Accept {f.Name}'s friend request to send them messages."
                : f.IsGroupInvite ? "You can't reply to a group invitation, only accept or decline it."
                : $"PlayOnline messages only go to friends. Add {f.Name} as a friend to reply."
                : _leftOut
                    ? "PlayOnline can't send some of those characters, so they were left out."
                : ComposeCountShown && ComposeHasWide
                    ? (PolFormat.ShiftJis.HasDoubleByte(Compose) ? "Japanese characters count as two." : "Some characters count as two.")
                : f.Online
                ? "This sends a PlayOnline message."
                : $"{f.Name}'s offline, so they'll get this next time they log in.");
        }
    }

    // Opening a conversation reads it: what was waiting from this friend is marked read,
    // on PlayOnline too.
    public bool ConversationVisible
    {
        get => _conversationVisible;
        set
        {
            // Setting the same value neither notifies nor reads again.
            if (_conversationVisible == value) return;
            _conversationVisible = value;
            OnPropertyChanged();
            // Hiding the conversation never marks anything read.
            if (!value) return;
            FriendItem? selected = Friend;
            // Guard on the real count from this friend's log, not the friend's badge.
            if (selected is not null && _social.Chat is { } chat && chat.UnreadFrom(selected.Name, selected.Key) > 0)
                ReadConversation(selected, rebuild: true);
        }
    }

    // Whether the day has turned over since the conversation was last built, so its dividers can be
    // relabelled by `Refresh()`.
    internal bool DayChanged => _conversationDay != DateTime.Now.Date;

    internal void Reset()
    {
        _draftFor = null;
        _draftPerson = null;
        // A fresh box and conversation for whoever is next logged in, not stale text against them.
        Compose = "";
        _listedFor = null;
        Conversation.Clear();
    }

    internal void StateChanged()
    {
        OnPropertyChanged(nameof(CanCompose));
        OnPropertyChanged(nameof(ComposeNote));
        SendCommand.NotifyCanExecuteChanged();
    }

    // Read on PlayOnline too, and the unread counts restated from the log. The friend
    // list is rebuilt only when `rebuild` asks for it.
    private void ReadConversation(FriendItem f, bool rebuild)
    {
        _social.Login.Sync.NoteRead(_social.Chat.MarkRead(f.Name, f.Key));
        _social.FlushReads();
        _social.UnreadCount = _social.Chat.Unread;
        _social.MarkFriendsDirty();
        if (rebuild) _social.RebuildFriends();
    }

    // Keeps the draft of whoever we are leaving, or drops it when it is empty.
    internal void Release()
    {
        if (_draftFor is not null)
        {
            // A draft that is only whitespace is dropped rather than kept.
            if (string.IsNullOrWhiteSpace(Compose)) Drafts.Remove(_draftFor);
            else Drafts[_draftFor] = Compose;
        }
        _draftFor = null;
        _draftPerson = null;
    }

    internal void SelectionChanged(FriendItem? value)
    {
        // The note about left-out characters belongs to the last friend's text, so it is reset
        // here.
        _leftOut = false;
        OnPropertyChanged(nameof(Friend));
        OnPropertyChanged(nameof(ComposeNote));
        string? key = value is null ? null : DraftKey(value);
        // Probably the same person with new details.
        bool carried = value != null && _draftPerson != null
            && value.Is(_draftPerson) && (value.Key.Length > 0 || _draftPerson.Key.Length > 0 || key == _draftFor);
        // The same person's draft moves to their new key; anyone else's is saved under its own.
        if (carried)
        {
            // key is non-null here, because carried requires a selection. The draft is only moved
            // when the key actually changed.
            if (_draftFor is not null && key != _draftFor && Drafts.Remove(_draftFor, out string? saved)) Drafts[key!] = saved;
        }
        else if (_draftFor is not null)
        {
            if (string.IsNullOrWhiteSpace(Compose)) Drafts.Remove(_draftFor);
            else Drafts[_draftFor] = Compose;
        }
        _draftPerson = value;
        _draftFor = key;
        // A re-selection of the same person would otherwise wipe a typed message too.
        if (!carried) Compose = key is not null && Drafts.TryGetValue(key, out string? text) ? text : "";
        // Read only while the conversation is on screen, and without rebuilding the friend list while a
        // snapshot is being applied.
        if (value is not null && _social.Chat is { } chats && value.Unread > 0 && ConversationVisible)
            ReadConversation(value, rebuild: !_social.ApplyingSnapshot);
        Refresh();
        OnPropertyChanged(nameof(CanCompose));
        SendCommand.NotifyCanExecuteChanged();
    }

    // Rebuilds the conversation from the log and patches it into the list.
    internal void Refresh()
    {
        // Stamped on every rebuild, so DayChanged stays false until midnight passes again.
        _conversationDay = DateTime.Now.Date;
        FriendItem? selected = Friend;
        if (selected is null || _social.Chat is not { } chats) { _listedFor = null; Conversation.Clear(); return; }
        // Unlike DraftKey this has no row, because it only tells whether the list now belongs to
        // someone else.
        string owner = selected.Key.Length > 0 ? "k:" + selected.Key : "n:" + selected.Name.ToUpperInvariant();
        // A different friend's list is emptied rather than patched, so no bubble from the last
        // conversation is matched against this one.
        if (owner != _listedFor) { _listedFor = owner; Conversation.Clear(); }
        // Each entry that starts a new day carries that day's label.
        var built = new List<ChatEntry>();
        DateTime? seen = null;
        foreach (ChatEntry m in chats.With(selected.Name, selected.Key))
        {
            // Only incoming messages pass through the Viewer filter; our own are shown as they
            // were written.
            ChatEntry shown = m.Outgoing ? m : m with
            {
                Subject = _social.Viewer.Filtered(m.Subject),
                Text = _social.Viewer.Filtered(m.Text)
            };
            DateTime day = shown.When.Date;
            // The first entry always gets a label, because seen starts null. For example, three
            // messages on Monday, Monday and Tuesday label the first and the third.
            built.Add(seen == day ? shown : shown with { DayBreak = DayLabel(day) });
            seen = day;
        }
        // Entries are matched by Key and compared by value, so unchanged bubbles stay in place and
        // only changed or new ones are replaced.
        CollectionPatch.Patch(Conversation, built,
            (a, b) => a.Key == b.Key,
            (a, b) => a == b);
    }

    // "Today" and "Yesterday", otherwise the weekday and the date in the local culture, with
    // the year when it isn't this one.
    private static string DayLabel(DateTime d)
    {
        DateTime today = DateTime.Now.Date;
        if (d == today) return "Today";
        if (d == today.AddDays(-1)) return "Yesterday";
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // Another year gives day, month name and year; this year gives weekday, day and month
        // name, in the current culture.
        if (d.Year != today.Year) return d.ToString("d MMMM yyyy", culture); // Earlier than this year.
        return d.ToString("dddd d MMMM", culture);
    }

    private bool CanSend() =>
        CanCompose && !string.IsNullOrWhiteSpace(Compose) && ComposeBytes <= MaxComposeBytes && _social.Session.Pid is not null;

    // The message is queued for delivery, and what was waiting from the friend counts as read.
    [RelayCommand(CanExecute = nameof(CanSend))]
    private void Send()
    {
        // Checked again, because Execute can be called without CanExecute having been consulted.
        if (!CanSend() || Friend is not { } f || _social.Chat is null) return;
        string text = Compose.Trim();
        if (text.Length == 0) return;
        Queue(f, text);
        // Clearing the box also clears the note about left-out characters.
        Compose = "";
        if (_social.Chat.UnreadFrom(f.Name, f.Key) > 0) ReadConversation(f, rebuild: false);
        Refresh();
    }

    // Drops a failed line from the log.
    public void RemoveFailedLine(ChatEntry e)
    {
        if (e.Failed && _social.Chat?.RemoveFailed(e.Key) == true)
            Refresh();
    }

    // Deletes one message that may be deleted, with its files.
    public void DeleteLine(ChatEntry e)
    {
        if (_social.Chat is not { } chat) return;
        if (!ChatStore.CanDelete(e) || !chat.Delete(e.Key)) return;
        // The log is written before the message's files are removed.
        chat.Flush();
        _social.DeleteStoreFiles([e]);
        AfterDelete();
    }

    // Deletes the given messages at once, so the log is rewritten once rather than once per line.
    public void ClearConversation(IReadOnlyCollection<string> keys)
    {
        if (_social.Chat is not { } chat) return;
        HashSet<string> wanted = [.. keys];
        // The deletable entries are collected before DeleteKeys runs, because their files can only
        // be found while they are still in the log. Keys that are missing or not deletable add
        // nothing.
        List<ChatEntry> files = [.. chat.Entries.Where(e => wanted.Contains(e.Key) && ChatStore.CanDelete(e))];
        // If nothing was deleted, the log is not rewritten and nothing is restated.
        if (chat.DeleteKeys(keys) == 0) return;
        chat.Flush();
        _social.DeleteStoreFiles(files);
        AfterDelete();
    }

    // The conversations, unread counts and friend list restated after a delete.
    private void AfterDelete()
    {
        _social.RefreshConversations();
        _social.UnreadCount = _social.Chat?.Unread ?? 0;
        _social.MarkFriendsDirty();
        _social.RebuildFriends();
    }

    // What the context menu's "Try sending again" calls.
    public void Resend(ChatEntry e)
    {
        if (!e.Failed || _social.Chat is not { } chat || !CanCompose || Friend is not { } f || _social.Session.Pid is null) return;
        // Nothing is queued unless the failed line was actually removed, so the same line is never
        // sent twice.
        if (!chat.RemoveFailed(e.Key)) return;
        Queue(f, e.Text);
        Refresh();
    }

    private void Queue(FriendItem f, string text)
    {
        // Sends.Add is also told when sending is blocked. The list is rebuilt only when the queue
        // accepted the message.
        if (Sends.Add(_social.Chat!, f.Row, f.Name, f.Key, text, _social.Session.Pid, _social.SendBlockedNote != null)) Refresh();
    }

    // Settles the deliveries still waiting when a session ends, and saves the log.
    public void SettleSends(SessionEnd end)
    {
        // Only a dropped session leaves the waiting sends without grounding them. The failure
        // reason records whether the game or the session ended.
        Sends.Settle(_social.Chat!, drained: end != SessionEnd.Dropped, end == SessionEnd.Game ? "failed:game" : "failed:session");
        // Only the end of the game reopens the queue for sending.
        if (end == SessionEnd.Game) Sends.Reopen();
        _social.SaveChat();
        _social.RefreshConversations();
    }

    // The question asked before clearing; the wording depends on whether the game is running.
    public static string ClearConversationQuestion(string name, bool gameRunning = false) => gameRunning
        ? $"Delete every message with {name}? FINAL FANTASY XI and PlayOnline Viewer keep their copies while the game's running. This can't be undone."
        : $"Delete every message with {name}? They're deleted from FINAL FANTASY XI and PlayOnline Viewer as well. This can't be undone.";

    public IReadOnlyList<Provenance.Wpf.ViewModels.Shared.MenuAction> LineMenu(ChatEntry entry) => [new(
        Header: "Delete message",
        Enabled: ChatStore.CanDelete(entry),
        Run: () => DeleteLine(entry))];

    // The friend's own menu, then, below a separator, clearing the conversation.
    public IReadOnlyList<Provenance.Wpf.ViewModels.Shared.MenuAction> ConversationMenu(FriendItem f, Action<FriendItem>? openConversation = null)
    {
        List<Provenance.Wpf.ViewModels.Shared.MenuAction> actions = [.. _social.FriendMenu(f, openConversation)];
        // The separator is added only after friend actions, so the menu never starts with one.
        if (actions.Count > 0) actions.Add(Provenance.Wpf.ViewModels.Shared.MenuAction.Separator);
        actions.Add(new(
            Header: "Clear conversation...",
            Enabled: Conversation.Any(ChatStore.CanDelete),
            Run: () =>
            {
                // Captured before the question, so only what was shown is cleared.
                List<string> keys = [.. Conversation.Select(e => e.Key)];
                if (_social.ConfirmDestructive("Clear conversation", ClearConversationQuestion(f.Name, _social.GameRunning), "CLEAR"))
                    ClearConversation(keys);
            }));
        return actions;
    }
}
