using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.PolFormat;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Shared;
using Provenance.Wpf.ViewModels.Social;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.ViewModels.Chat;

/// <summary>
/// The chat window for one group: joins its chat through the client hook, shows and logs the lines that arrive, sends the player's lines, and keeps unread counts per group. The window closes when it's exited, when the player leaves or is removed from the group, and when the game starts.
/// </summary>
public sealed partial class GroupChatViewModel : ObservableObject
{
    public const string DialogTitle = "Group Chat";
    public const string ExitQuestion = "Exit Group Chat?";
    public const string FilteredNote = "Group chat can't send some of those characters, so they were left out.";

    private readonly ISocialSession _social;
    private readonly IDialogs _dialogs;
    private readonly ChatSendGate _gate = new(HookLimits.GroupChatLine);
    private readonly HookJobWatch _join = new();
    private readonly Func<bool> _timesWanted;
    private readonly Func<bool> _flashWanted;

    private GroupChatLog? _log;
    private long _seenSeq;               // the last line of the client's file that has been read into the log
    private string? _sentLine;            // the line the current send said, until it settles
    private string? _quietlyEnded;
    private string? _goneQuietly;

    public ObservableCollection<GroupChatLineItem> Lines { get; } = [];
    public ObservableCollection<GroupChatMemberItem> Members { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(InChat), nameof(Joining), nameof(Open)), NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private Phase _current = Phase.Out;
    [ObservableProperty] private string _groupId = "";
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private string _myHandle = "";
    [ObservableProperty] private string _count = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private string _compose = "";
    [ObservableProperty] private string _composeNote = "";
    [ObservableProperty] private bool _showTimes;

    public bool InChat => Current == Phase.In;
    /// <summary>True while the join is waiting on the hook.</summary>
    public bool Joining => Current == Phase.Joining;
    public bool Open => Current != Phase.Out;

    internal GroupChatViewModel(ISocialSession social, IDialogs dialogs, Func<bool> showTimes, Func<bool> flash)
    {
        _social = social;
        _dialogs = dialogs;
        _timesWanted = showTimes;
        _flashWanted = flash;
        _social.SnapshotApplied += OnSnapshot;
        _social.PropertyChanged += OnSocialChanged;
    }

    // Whether the window has the player's attention right now - lines that arrive while it does aren't counted as unread.
    public bool WindowActive { get; set; }

    /// <summary>Re-reads whether times are shown.</summary>
    public void RefreshTimes() => ShowTimes = _timesWanted();

    public bool FlashWanted => _flashWanted();

    public void WindowActivated()
    {
        WindowActive = true;
        ShowTimes = _timesWanted();
        Seen();
    }

    /// <summary>Lines from others arrived while the window wasn't active. Fired with the group's name, the last sender, the last line's (filtered) text and how many arrived.</summary>
    public event Action<string, string, string, int>? LineArrived;
    /// <summary>The window's chat ended; carries a message to show, or null.</summary>
    public event Action<string?>? Ended;
    /// <summary>The count of unread lines changed.</summary>
    public event Action? UnreadChanged;
    /// <summary>There is work for <see cref="Tick"/> to do.</summary>
    public event Action? TickNeeded;

    // Unread line counts per group.
    private readonly Dictionary<string, int> _unread = new(StringComparer.OrdinalIgnoreCase);
    public int UnreadFor(string groupId) => _unread.GetValueOrDefault(groupId);
    public int UnreadTotal => _unread.Values.Sum();

    /// <summary>Whether a tick has work: a join pending, a send in flight, or a log with unsaved lines.</summary>
    public bool NeedsTick => Joining || !_gate.CanSend || _log is { Dirty: true };

    void WakeTick()
    {
        // TickNeeded is raised only when a tick has work, per NeedsTick.
        if (NeedsTick) TickNeeded?.Invoke();
    }

    /// <summary>
    /// Takes the log to keep lines in and clears the view, the unread counts and any tail left from before.
    /// </summary>
    public void SetLog(GroupChatLog log)
    {
        _log = log;
        ClearUnread();
        Lines.Clear();
        GroupName = MyHandle = GroupId = "";
        // Dropping the tail stops lines from a group left earlier from being written into the new
        // log.
        _tailGroup = null;
        _quietlyEnded = _goneQuietly = null;
    }

    void ClearUnread()
    {
        if (_unread.Count == 0) return;
        _unread.Clear();
        UnreadChanged?.Invoke();
    }

    /// <summary>
    /// The player asked to join <paramref name="group"/>. The hook joins as the player's own member of the group, where there is one. Returns false when the client isn't running or the join couldn't be filed; true when a join is already under way or this group is already open.
    /// </summary>
    public bool Join(PolGroup group)
    {
        if (_social.Session.Pid is not { } pid) return false;
        if (Joining || (Open && SameGroup(group.Id))) return true;              // already waiting for one; already open for this one
        var mine = group.Members.FirstOrDefault(m => m.Mine);
        var token = HookFiles.NewToken();
        // A missing or negative slot is sent as 0, and a missing Hid as "".
        if (!GroupChatFiles.Join(pid, token, group.Id, mine?.Slot is int slot and >= 0 ? slot : 0, mine?.Hid ?? "")) return false;
        // Switching from another open group keeps a tail on the old one, so lines still written
        // for it are logged for a while after the switch.
        if (Open) KeepTail();
        ReadTail();
        long seq = _social.Last.GroupChat?.LineSeq ?? 0;               // lines already in the client's file aren't posted as new
        if (_tailGroup is { } t && string.Equals(t, group.Id, StringComparison.OrdinalIgnoreCase))       // rejoining the group just left: what the tail read is already logged
        {
            // The tail may have read past the snapshot's LineSeq. Taking the larger of the two
            // keeps those lines from being logged a second time.
            seq = Math.Max(seq, _tailSeen);
            _tailGroup = null;
        }
        // Flushed before _seenSeq moves to the new group, so the tail lines just added are saved.
        _log?.Flush();
        _seenSeq = seq;
        _join.Begin(token, HookLimits.GroupChatJoin, _social.Now);
        _quietlyEnded = _goneQuietly = null;
        _gate.Reset();
        GroupId = group.Id;
        GroupName = group.Name;
        MyHandle = mine?.Name ?? _social.AccountName;
        ShowTimes = _timesWanted();
        Current = Phase.Joining;
        ComposeNote = "";
        LoadHistory();
        RefreshMembers(group);
        WakeTick();
        return true;
    }

    /// <summary>
    /// The player's own lines are shown as typed. Lines from others pass through the viewer's
    /// filter.
    /// </summary>
    GroupChatLineItem Item(GroupChatEntry e) => new(e.Id, e.Name, e.Me ? e.Text : _social.Viewer.Filtered(e.Text), e.Me, e.When);

    void LoadHistory()
    {
        Lines.Clear();
        foreach (var l in _log?.Lines(GroupId) ?? [])
            Lines.Add(Item(l));
        TrimLines();
    }

    /// <summary>Keeps at most 500 lines in the view, dropping the oldest.</summary>
    void TrimLines()
    {
        while (Lines.Count > 500) Lines.RemoveAt(0);
    }

    internal void Tell(string text) => _dialogs.Info(DialogTitle, text);

    internal bool ConfirmExit() => _dialogs.YesNo(DialogTitle, ExitQuestion);

    /// <summary>Closes the window: calls off the join or leaves the chat, reads what came in since the last read, and ends.</summary>
    public void Exit()
    {
        if (!Open) return;
        // The leave is filed first. KeepTail then captures _seenSeq, so ReadTail can log the last
        // lines before End.
        CallOff();
        KeepTail();
        ReadTail();                            // what came in since the last read gets logged before the window's gone
        End(null);
    }

    // For a short while after a group is left, lines still written to the client's file for it are logged.
    long _tailSeen;
    string? _tailGroup;
    DateTime _tailUntil;
    internal static readonly TimeSpan TailFor = TimeSpan.FromSeconds(10);

    void KeepTail()
    {
        _tailGroup = GroupId;
        _tailSeen = _seenSeq;
        _tailUntil = _social.Now + TailFor;
    }

    void ReadTail()
    {
        if (_tailGroup is not { } group || _social.Session.Pid is not { } pid) return;
        // A group left at time T is read until T + 10 s. After that, the next read drops the tail.
        if (_social.Now > _tailUntil) { _tailGroup = null; return; }
        var file = GroupChatFiles.TryReadLines(pid);
        // The client's file holds lines for one group at a time. Once it has moved on to another
        // group, the tail reads nothing from it.
        if (file is null || !string.Equals(file.Group, group, StringComparison.OrdinalIgnoreCase)) return;
        var arrived = file.After(_tailSeen);
        if (arrived.Count == 0) return;
        // Moving _tailSeen to the last line read keeps the next read from logging these lines
        // again.
        _tailSeen = arrived[^1].Seq;
        _log?.Add(group, arrived.Select(GroupChatEntry.From));
        _log?.Flush();
        WakeTick();
    }

    // A join the hook hasn't picked up yet is withdrawn; otherwise the client is told to leave the chat.
    void CallOff()
    {
        if (_social.Session.Pid is not { } pid) return;
        // A leave is filed unless the chat is still joining and withdrawing the join returns
        // NotSent. While joining, the leave carries the join's token; once in, it carries an empty
        // one.
        if (Current != Phase.Joining || HookFiles.Withdraw(pid, "groupchatjoin") != Withdrawal.Withdrawn)
            GroupChatFiles.Leave(pid, HookFiles.NewToken(), Current == Phase.Joining ? _join.Token ?? "" : "");
    }

    /// <summary>Ends the window without a message and clears the unread counts.</summary>
    public void CloseQuietly()
    {
        if (Open) End(null);
        ClearUnread();
    }

    // The group was left or the player removed from it: its log and unread count go. True when the window was closed for it.
    public bool GroupLeft(string groupId, string message)
    {
        // The group's log is cleared even when it isn't the open one.
        _log?.Clear(groupId);
        WakeTick();
        if (_unread.Remove(groupId)) UnreadChanged?.Invoke();
        if (_tailGroup is { } g && string.Equals(g, groupId, StringComparison.OrdinalIgnoreCase)) _tailGroup = null;
        // A window closed in the "removed"/"gone" case while the group was being left gets its
        // message now, when the group is reported left.
        bool endedQuietly = _quietlyEnded is { } q && string.Equals(q, groupId, StringComparison.OrdinalIgnoreCase);
        _quietlyEnded = null;
        if (endedQuietly) { Lines.Clear(); Ended?.Invoke(message); return true; }
        if (!Open || !SameGroup(groupId)) return false;
        Lines.Clear();
        End(message);
        return true;
    }

    /// <summary>Leaving the group failed. True when the window already ended for it, or will end without a notice once the hook reports it gone.</summary>
    public bool LeaveFailed(string groupId, PolSocialSnapshot snap)
    {
        if (_quietlyEnded is { } q && string.Equals(q, groupId, StringComparison.OrdinalIgnoreCase))
        {
            _quietlyEnded = null;
            return true;
        }
        // True only when the snapshot shows this window's own join as "gone". _goneQuietly then
        // lets the "gone" case end the window without its notice.
        if (!Open || !SameGroup(groupId) || snap.GroupChat is not { Job: { State: "gone" } } gc || gc.Job.Token != _join.Token) return false;
        _goneQuietly = groupId;
        return true;
    }

    public void FlushLog() => _log?.Flush();

    internal void DiscardLog(string profileId)
    {
        if (_log is { } log && log.ProfileId == profileId) log.Discard();
    }

    void End(string? message)
    {
        _log?.Flush();
        _join.Forget();
        _gate.Reset();
        _sentLine = null;
        Current = Phase.Out;
        Compose = ComposeNote = "";
        Members.Clear();
        Count = "";
        Ended?.Invoke(message);
    }

    /// <summary>The open group counts as read: its unread count clears.</summary>
    public void Seen()
    {
        // With no group open, there is nothing to clear.
        if (GroupId.Length == 0 || !_unread.Remove(GroupId)) return;
        UnreadChanged?.Invoke();
    }

    /// <summary>In the chat, something typed, no send in flight, and writing not blocked.</summary>
    bool CanSend => Current == Phase.In
        && Compose.Trim().Length > 0
        && _gate.CanSend
        && _social.WriteBlockedNote is null;

    /// <summary>
    /// Sends what's in the box as one line: newlines become spaces, characters the client can't send are dropped, and it's cut to 174 characters. One send in flight at a time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    void Send()
    {
        // Carriage returns are dropped and newlines become spaces before filtering. The second
        // Trim removes spaces left at the ends once characters are filtered out.
        string line = PolCharacters.Keep(Compose.Trim().Replace("\r", "").Replace('\n', ' '), false).Trim();
        if (line.Length == 0 || _social.Session.Pid is not { } pid) return;
        // The cut comes after filtering, so 174 counts characters that are actually sent. This
        // matches MaxChars in ComposeRules.
        if (line.Length > 174) line = line[..174];
        string token = HookFiles.NewToken();
        if (!GroupChatFiles.Send(pid, token, line)) { ComposeNote = "Unable to send chat message."; return; }
        // The box's own text goes to the gate, not the cleaned line. FinishSend gets it back to
        // restore a failed send.
        _gate.Sent(token, Compose, _social.Now);
        WakeTick();
        _sentLine = line;
        Compose = "";
        ComposeNote = "";
        // CanSend depends on the gate, which raises no change notice, so Send's state is
        // re-checked by hand.
        SendCommand.NotifyCanExecuteChanged();
    }

    private ComposeRules? _rules;
    public ComposeRules ComposeRules => _rules ??= new ComposeRules { SingleLine = true, MaxChars = 174, Filter = FilterInput };

    /// <summary>Removes what the client's charset can't send, saying so beside the box.</summary>
    public string FilterInput(string text)
    {
        string kept = PolCharacters.Keep(text, false, out bool removed);
        if (removed) ComposeNote = FilteredNote;
        return kept;
    }

    // Saves the log when due, gives up on a send that got no answer, and ends a join that took too long.
    public void Tick()
    {
        var now = _social.Now;
        // Re-checked on every tick, because the gate expiring and writing becoming blocked raise
        // no change notice here.
        SendCommand.NotifyCanExecuteChanged();
        _log?.SaveIfDue(now);
        // A send that got no answer in time finishes the same way a settled one does.
        if (_gate.Expire(now) is { } lost) FinishSend(lost.Item1, lost.Item2);
        // A join still pending past HookLimits.GroupChatJoin is called off and ends with the busy
        // message.
        if (Current != Phase.Joining || !_join.Reached(now)) return;
        CallOff();
        End(_social.Viewer.Text(16056, "Unable to join Group Chat. The server is busy."));
    }

    public static string ClearQuestion(string group)
        => $"Delete every line of the \"{group}\" group chat that Provenance has kept on this PC? This can't be undone.";

    /// <summary>The window's More menu: clears the open group's kept lines after asking.</summary>
    public IReadOnlyList<MenuAction> MoreMenu() =>
        [new("Clear chat...", Lines.Count > 0, () =>
        {
            // The ids are taken before asking, so lines that arrive while the dialog is open
            // aren't cleared with the rest.
            var ids = Lines.Select(l => l.Id).ToList();
            if (_dialogs.Confirm("Clear chat", ClearQuestion(GroupName), "CLEAR", ConfirmStyle.Destructive))
                ClearLines(ids);
        })];

    /// <summary>A line's context menu: deletes it from the open group.</summary>
    public IReadOnlyList<MenuAction> LineMenu(GroupChatLineItem line) =>
        [new("Delete message", true, () => DeleteLine(line))];

    public bool DeleteLine(GroupChatLineItem line)
    {
        if (_log is null || !_log.Delete(GroupId, line.Id)) return false;
        WakeTick();
        Lines.Remove(line);
        return true;
    }

    /// <summary>Deletes the lines with those ids from the open group's log and from the view.</summary>
    public void ClearLines(IReadOnlyCollection<string> ids)
    {
        // Ids are matched exactly, by ordinal comparison.
        var chosen = ids.ToHashSet(StringComparer.Ordinal);
        _log?.Delete(GroupId, chosen);
        WakeTick();
        foreach (var l in Lines.Where(l => chosen.Contains(l.Id)).ToList())
            Lines.Remove(l);
    }

    private void OnSocialChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISocialSession.HandleSwitching)) SendCommand.NotifyCanExecuteChanged();
        // the game started while this window is open, so it's closed.
        if (e.PropertyName == nameof(ISocialSession.GameRunning) && _social.GameRunning && Open) End(null);
    }

    private void OnSnapshot(PolSocialSnapshot snap)
    {
        ReadTail();
        var gc = snap.GroupChat;
        // Only a snapshot whose chat job carries this window's running join token drives the
        // phase. Any other snapshot just refreshes the members of the open group.
        bool watching = gc is not null && _join.Running && gc.Job.Token == _join.Token;
        if (!watching)
        {
            if (Open && snap.GroupList.FirstOrDefault(g => SameGroup(g.Id)) is { } group) RefreshMembers(group);
            return;
        }
        switch (gc!.Job.State)
        {
            case "in":
                // The phase is set only on the change, so "in" snapshots don't re-raise its
                // notifications.
                if (Current != Phase.In) Current = Phase.In;
                // Lines are read before the send settles, so a line shown for an unechoed send
                // lands after the lines that arrived with it.
                ReadLines(gc);
                ApplySend(gc);
                break;
            case "left" or "lost":                 // asked to leave, or the chat was lost
            case "left:handle":
                ReadLines(gc);
                End(null);
                return;
            case "removed" or "gone":              // the PC wasn't in the group, or isn't any more
                ReadLines(gc);
                // GroupId is still set, because End doesn't clear it. GroupLeft later matches it
                // through _quietlyEnded.
                if (_social.LeavingGroupId is { } leaving && SameGroup(leaving)) { _quietlyEnded = GroupId; End(null); return; }   // the group was left through the client
                if (_goneQuietly is { } gq && SameGroup(gq))   // a failed leave already said so - no notice
                { _goneQuietly = null; End(null); return; }
                // "%s" in the client's text is replaced by the group's name.
                End(gc.Job.State == "gone"
                    ? _social.Viewer.Text(16059, "You are not a member of the group \"%s.\" Exiting Group Chat.").Replace("%s", GroupName)
                    : _social.Viewer.Text(16060, "You have been removed from the group \"%s.\" Exiting Group Chat.").Replace("%s", GroupName));
                return;
            case var s when s.StartsWith("failed", StringComparison.Ordinal):
                string failure = s switch
                {
                    "failed:busy"               => _social.Viewer.Text(16056, "Unable to join Group Chat. The server is busy."),
                    "failed:not a member" or "failed:no such group"
                                                => _social.Viewer.Text(16055, "You are not a member of the selected group."),
                    "failed:handle changing"    => "Your handle was changing, so the group chat wasn't joined. Try again.",
                    "failed:handle" or "failed:list changed" => "Your handles changed, so the group chat wasn't joined. Try again.",
                    _                           => _social.Viewer.Text(16057, "Unable to join Group Chat."),
                };
                End(failure);
                return;
        }
        if (snap.GroupList.FirstOrDefault(g => SameGroup(g.Id)) is { } joining) RefreshMembers(joining);
    }

    bool SameGroup(string? id) => string.Equals(id, GroupId, StringComparison.OrdinalIgnoreCase);

    // What came in since the last read is put into the log and shown; lines from others count as unread while the window isn't active.
    void ReadLines(GroupChatSnapshot gc)
    {
        // Returns early when the snapshot's LineSeq isn't past what has been read, so the file
        // isn't opened for nothing.
        if (gc.LineSeq <= _seenSeq || _social.Session.Pid is not { } pid) return;
        var file = GroupChatFiles.TryReadLines(pid);
        if (file is null || !SameGroup(file.Group)) return;
        var arrived = file.After(_seenSeq);
        if (arrived.Count == 0) return;
        // _seenSeq moves to the last line read, so each line of the file is logged and shown once.
        _seenSeq = arrived[^1].Seq;
        var fresh = arrived.Select(GroupChatEntry.From).ToList();
        _log?.Add(GroupId, fresh);
        WakeTick();                            // a received line is logged - the tick saves it
        var items = fresh.Select(Item).ToList();
        foreach (var item in items) Lines.Add(item);
        TrimLines();
        // A line of the player's own isn't counted as unread.
        var others = items.Where(e => !e.Me).ToList();
        // While the window is active, lines are shown but not counted as unread, and LineArrived
        // isn't raised.
        if (others.Count == 0 || WindowActive) return;
        // With 2 unread and 3 new lines from others, the count becomes 5.
        _unread[GroupId] = _unread.GetValueOrDefault(GroupId) + others.Count;
        UnreadChanged?.Invoke();
        LineArrived?.Invoke(GroupName, others[^1].Name, others[^1].Text, others.Count);
    }

    void ApplySend(GroupChatSnapshot gc)
    {
        if (_gate.Settle(gc.SendJob.Token, gc.SendJob.State, _social.Now) is { } settled) FinishSend(settled.Item1, settled.Item2);
    }

    // A send that came back without an echo is shown and logged from what was sent; a failed one says why and puts the text back when the box is empty.
    void FinishSend(string done, string text)
    {
        // A plain "sent" adds nothing here, because its echo comes back through the client's file.
        // An unechoed send is shown under MyHandle from the cleaned line.
        if (done == "sent:unechoed" && _sentLine is { } line)
        {
            var shown = GroupChatEntry.Mine(MyHandle, line);
            _log?.Add(GroupId, [shown]);
            WakeTick();
            Lines.Add(Item(shown));
            TrimLines();
        }
        else if (done != "sent")
        {
            ComposeNote = done is "failed:characters"
                ? "Group chat can't send some of those characters."
                : HookFailures.ForChatLine(done) ?? _social.Viewer.Text(16058, "Unable to send chat message.");
            // The text is put back only into an empty box, so anything typed since the send isn't
            // overwritten.
            if (Compose.Length == 0) Compose = text;
        }
        _sentLine = null;
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Rebuilds the member list: the player's own character first and, when in the chat, the other members in it by name.</summary>
    void RefreshMembers(PolGroup group)
    {
        if (!Open) return;
        // Falls back to the member marked Me when none is marked Mine.
        var me = group.Members.FirstOrDefault(m => m.Mine) ?? group.Members.FirstOrDefault(m => m.Me);
        var items = new List<GroupChatMemberItem>();
        if (me is not null) items.Add(new GroupChatMemberItem(me.Name, true, "You"));
        if (InChat)
            foreach (var m in group.Members.Where(m => m.InChat && !ReferenceEquals(m, me)).OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                items.Add(new GroupChatMemberItem(m.Name, false, ""));
        // Records compare by value, so the list is rebuilt only when a row actually changed and
        // isn't cleared on every snapshot.
        if (!Members.SequenceEqual(items))
        {
            Members.Clear();
            foreach (var m in items) Members.Add(m);
        }
        // 3 rows out of 12 members gives "03/12". The player's row is counted even while not in
        // the chat.
        Count = $"{items.Count:00}/{group.Members.Count:00}";
        GroupName = group.Name;
    }

    public enum Phase
    {
        Out,
        Joining,
        In,
    }
}
