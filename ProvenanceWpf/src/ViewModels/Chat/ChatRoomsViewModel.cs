/*
 * Drives a chat-room screen: a lobby that lists zones and the rooms in a zone, and a room page
 * that shows lines and members, sends messages and runs room-master actions. Each request is
 * written through ChatRoomFiles under a fresh HookFiles token and returns nothing right away.
 * Results arrive later through ISocialSession.SnapshotApplied, and each Apply step acts only when
 * the snapshot's job token equals the token it stored. A 500 ms DispatcherTimer expires sends that
 * get no answer and times out master actions. Room passwords are saved under the request token
 * through a callback and dropped when that request fails or is withdrawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.PolFormat;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Provenance.Wpf.ViewModels.Social;

namespace Provenance.Wpf.ViewModels.Chat;

/// <summary>
/// Chat rooms. All state flows through the Common layer.
/// </summary>
public sealed partial class ChatRoomsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The emote lookup is only probed for codes 1 to 23, and the timer's Tick handler runs
    /// SendTick with the session clock.
    /// </summary>
    internal ChatRoomsViewModel(ISocialSession social, IDialogs dialogs,
        Func<string, string, bool> savePassword, Action dropPassword, Func<int, ImageSource?>? emote = null,
        Func<bool>? timesWanted = null)
    {
        // With no callback given, timestamps are always wanted.
        _timesWanted = timesWanted ?? (() => true);
        _showTimes = _timesWanted();
        Timestamps.Changed += RefreshTimes;
        _social = social;
        _dialogs = dialogs;
        _savePassword = savePassword;
        _dropPassword = dropPassword;
        _emote = emote;
        var grounds = ChatColours.Grounds();
        // Builds 12 colour swatches against the current theme's grounds; the index i is the pick
        // that Send later passes as Colour, and OnThemeChanged rebuilds these brushes.
        for (int i = 0; i < 12; i++)
            ColourChoices.Add(new ChatColourItem(i,
                ChatColours.LineBrush(ChatLook.PickerArgb(i), grounds)));
        AppTheme.Changed += OnThemeChanged;
        // Codes whose lookup returns null are skipped, so EmoteChoices can end up empty, which
        // HasEmotes reports.
        for (int e = 1; e <= 23; e++)
        {
            var glyph = emote?.Invoke(e);
            if (glyph != null) EmoteChoices.Add(new ChatEmoteItem(e, glyph));
        }
        _social.SnapshotApplied += OnSnapshot;
        _social.PropertyChanged += OnSocialChanged;
        // The default view groups zones by their Group value, and the bound list shows these
        // groups.
        ZonesView = CollectionViewSource.GetDefaultView(Zones);
        ZonesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ChatZoneItem.Group)));
        _tick.Tick += (_, _) => SendTick(_social.Now);
    }

    // The timer's work, with the clock passed in, so a test can run it without waiting.
    internal void SendTick(DateTime now)
    {
        SendCommand.NotifyCanExecuteChanged();
        // Expire yields a (result, text) pair only when a pending send has run out of time;
        // FinishSend reports it like any other result.
        if (_gate.Expire(now) is var (done, text)) FinishSend(done, text);
        MasterTick(now);
        // The timer stops only when no send is pending and no master job is running; Send and
        // SendMaster each start it again.
        if (_gate.CanSend && !_master.Running) _tick.Stop();
    }

    internal bool SendTicking => _tick.IsEnabled;

    /// <summary>Re-reads whether timestamps are wanted.</summary>
    public void RefreshTimes() => ShowTimes = _timesWanted();

    public ObservableCollection<ChatZoneItem> Zones { get; } = [];
    public ICollectionView ZonesView { get; }
    public ObservableCollection<ChatRoomItem> Rooms { get; } = [];
    public ObservableCollection<ChatLineItem> Lines { get; } = [];
    public ObservableCollection<ChatMemberItem> Members { get; } = [];
    public ObservableCollection<ChatColourItem> ColourChoices { get; } = [];
    public ObservableCollection<ChatEmoteItem> EmoteChoices { get; } = [];
    public bool HasEmotes => EmoteChoices.Count > 0;
    /// <summary>
    /// Colour -1 means no colour; any other value indexes the 12 ColourChoices, so it must be
    /// between 0 and 11.
    /// </summary>
    public Brush? PickedColour => Colour >= 0 ? ColourChoices[Colour].Swatch : null;
    /// <summary>
    /// Emoticon 0 means no emote.
    /// </summary>
    public ImageSource? PickedEmote => Emoticon > 0 ? _emote?.Invoke(Emoticon) : null;

    [RelayCommand]
    private void PickColour(object? pick) => Colour = pick is int i ? i : -1;

    [RelayCommand]
    private void PickEmote(object? pick) => Emoticon = pick is int i ? i : 0;

    /// <summary>
    /// The 15 matches the length that DefaultNick fits the account name to;
    /// ChatRoomFiles.NameProblem validates the entry.
    /// </summary>
    private string? AskChatName(string initial) =>
        _dialogs.Ask(DialogTitle, "Enter chat name.", initial, 15, false, ChatRoomFiles.NameProblem);

    private void ShowError(string text) => _dialogs.Error(DialogTitle, text, false);

    private bool Confirm(string question) => _dialogs.YesNo(DialogTitle, question);

    /// <summary>
    /// Asks twice and returns the password only when both entries match. Cancelling either prompt
    /// returns null without a message, and a mismatch such as "abc" then "abd" shows an error and
    /// also returns null.
    /// </summary>
    private string? AskNewPassword()
    {
        var password = _dialogs.AskSecret("Set password", "Enter password.", 16, ChatRoomFiles.NewPasswordProblem);
        if (password == null) return null;
        var again = _dialogs.AskSecret("Confirm password", "Enter password.", 16, null);
        if (again == null) return null;
        if (again == password) return password;
        ShowError("The password entered in Confirm password does not match.");
        return null;
    }

    private const string DialogTitle = "PlayOnline Chat";
    /// <summary>
    /// Lobby lists zones and rooms; Room shows one joined room's lines and members.
    /// </summary>
    public enum Page
    {
        Lobby,
        Room
    }

    [ObservableProperty]
    private bool _showTimes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickedColour))]
    private int _colour = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickedEmote))]
    private int _emoticon;

    /// <summary>
    /// Changing the page refreshes InLobby, InRoom and CanMaster, and re-evaluates whether Enter,
    /// Exit and CreateRoom can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InLobby), nameof(InRoom), nameof(CanMaster))]
    [NotifyCanExecuteChangedFor(nameof(EnterCommand), nameof(ExitCommand), nameof(CreateRoomCommand))]
    private Page _current = Page.Lobby;

    /// <summary>
    /// Null means chat is usable. Any text is the reason it is not, and CanRetry is false only for
    /// the game-running text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Available), nameof(CanRetry))]
    private string? _unavailable;

    [ObservableProperty]
    private string _zonesNote = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateListCommand), nameof(NextPageCommand), nameof(PreviousPageCommand),
        nameof(EnterCommand), nameof(CreateRoomCommand))]
    private bool _searching;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateListCommand), nameof(NextPageCommand), nameof(PreviousPageCommand),
        nameof(EnterCommand))]
    private ChatZoneItem? _selectedZone;

    partial void OnSelectedZoneChanged(ChatZoneItem? value)
    {
        // A zone picked by the user starts a room search at the first page. It does not search
        // while ApplyZones is restoring the selection or while chat is unavailable.
        if (value != null && Available && !_restoringZone) RequestRooms(0);
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnterCommand))]
    private ChatRoomItem? _selectedRoom;

    [ObservableProperty]
    private string _roomsNote = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand), nameof(PreviousPageCommand))]
    private int _offset;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _total;

    [ObservableProperty]
    private string _pageText = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateListCommand), nameof(EnterCommand), nameof(ExitCommand),
        nameof(CancelEnterCommand), nameof(CreateRoomCommand))]
    private bool _entering;

    [ObservableProperty]
    private string _busyText = "";
    /// <summary>
    /// Busy is derived from BusyText, so OnBusyTextChanged raises its change.
    /// </summary>
    public bool Busy => BusyText.Length > 0;

    partial void OnBusyTextChanged(string value) => OnPropertyChanged(nameof(Busy));

    [ObservableProperty]
    private string _roomName = "";

    [ObservableProperty]
    private string _roomCount = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMaster))]
    private bool _isMaster;

    [ObservableProperty]
    private bool _roomLocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMaster))]
    private bool _masterBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _compose = "";

    [ObservableProperty]
    private string _sendNote = "";
    private readonly ISocialSession _social;
    private readonly IDialogs _dialogs;
    private readonly Func<string, string, bool> _savePassword;
    private readonly Action _dropPassword;
    private readonly Func<int, ImageSource?>? _emote;
    private readonly Func<bool> _timesWanted;
    /// <summary>
    /// The gate allows one pending send at a time and times it out after HookLimits.ChatLine.
    /// </summary>
    private readonly ChatSendGate _gate = new(HookLimits.ChatLine);
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private ComposeRules? _rules;
    /// <summary>
    /// Built once and then cached. MaxBytes runs on each check: before a room or nick is known, it
    /// uses a 63-character room placeholder and a 15-character nick placeholder, so the byte limit
    /// is computed with the longest allowed values.
    /// </summary>
    public ComposeRules ComposeRules => _rules ??= new ComposeRules
    {
        SingleLine = true,
        Filter = FilterInput,
        MaxChars = 400,
        MaxBytes = () => ChatRoomFiles.MaxTextBytes(_roomIrc.Length > 0 ? _roomIrc : new string('#', MaxRoomIrc),
            _lastNick ?? new string('W', 15))
    };

    /// <summary>
    /// Strips characters that PolCharacters.Keep rejects and sets SendNote when any were removed.
    /// It never clears the note, so an earlier message stays until something else resets it.
    /// </summary>
    public string FilterInput(string text)
    {
        var kept = PolCharacters.Keep(text, false, out var removed);
        if (removed) SendNote = "PlayOnline can't send some of those characters, so they were left out.";
        return kept;
    }

    /// <summary>
    /// Stays empty for a room being created until ApplyRoom copies the name from the snapshot.
    /// </summary>
    private string _roomIrc = "";
    private string _roomTitle = "";
    private const int MaxRoomIrc = 63;

    /// <summary>
    /// Master actions also need the room page, no master job in flight, and no write block reported
    /// by the session.
    /// </summary>
    public bool CanMaster => Current == Page.Room && IsMaster && !MasterBusy && _social.WriteBlockedNote == null;

    /// <summary>
    /// Never true for the user's own member entry.
    /// </summary>
    public bool CanKick(ChatMemberItem? m) => m != null && !m.Me && CanMaster;

    /// <summary>
    /// Both entries are always enabled; the permission check happens when they run, through
    /// MasterAction.
    /// </summary>
    public IReadOnlyList<MenuAction> MemberMenu(ChatMemberItem? m) =>
    [
        new MenuAction("Kick...", true, () => Kick(m)),
        new MenuAction("Designate...", true, () => Designate(m))
    ];

    /// <summary>
    /// The label depends on RoomLocked, and Remove password is only offered when the room has one.
    /// </summary>
    public IReadOnlyList<MenuAction> PasswordMenu()
    {
        var actions = new List<MenuAction>
        {
            new(RoomLocked ? "Change password..." : "Set password...", true, () => ChangePassword(false))
        };
        if (RoomLocked) actions.Add(new MenuAction("Remove password", true, () => ChangePassword(true)));
        return actions;
    }

    public void Kick(ChatMemberItem? m) => MasterAction(m,
        "Kick " + m?.Name + "\nfrom this chat room?", ChatRoomFiles.MasterOp.Kick, MasterJob.Kick);

    public void Designate(ChatMemberItem? m) => MasterAction(m,
        "Designate " + m?.Name + " the new room master?", ChatRoomFiles.MasterOp.Master, MasterJob.Master);

    private void MasterAction(ChatMemberItem? m, string question, ChatRoomFiles.MasterOp op, MasterJob job)
    {
        // CanKick covers the member, the user's own entry and master rights, so acting on oneself
        // shows the master-only message.
        if (!CanKick(m)) { ShowError("This command is for the room master only."); return; }
        if (!Confirm(question)) return;
        SendMaster(op, job, m!.Key, m.Name, null);
    }

    public void ChangePassword(bool remove)
    {
        if (!CanMaster)
        {
            ShowError(_social.HandleSwitching
                ? "Wait for the handle switch to finish."
                : "This command is for the room master only.");
            return;
        }
        string? password = null;
        // When removing, password stays null, so nothing is saved and Master is told that there is
        // no password.
        if (!remove && (password = AskNewPassword()) == null) return;
        if (!Confirm("Update chat room settings?")) return;
        SendMaster(ChatRoomFiles.MasterOp.Password, MasterJob.Password, 0, "", password);
    }

    /// <summary>
    /// When a password is given, it is saved under the new token before the master request is
    /// written. If that write fails, the saved password is dropped. On success, the job watch
    /// starts with the HookLimits.ChatMaster limit, and the kind and name are kept so ApplyMaster
    /// and MasterTick can report the result. The timer starts so that MasterTick can time the job
    /// out.
    /// </summary>
    private void SendMaster(ChatRoomFiles.MasterOp op, MasterJob kind, int key, string name, string? password)
    {
        // With no process, the action does nothing and shows no message.
        if (Pid is not { } pid) return;
        var token = HookFiles.NewToken();
        if (!string.IsNullOrEmpty(password) && !_savePassword(token, password!))
        {
            ShowError("Chat communication error.");
            return;
        }
        if (!ChatRoomFiles.Master(pid, token, op, key, !string.IsNullOrEmpty(password)))
        {
            if (!string.IsNullOrEmpty(password)) _dropPassword();
            ShowError("Chat communication error.");
            return;
        }
        _master.Begin(token, HookLimits.ChatMaster, _social.Now);
        _masterKind = kind;
        _masterName = name;
        MasterBusy = true;
        _tick.Start();
    }

    internal void MasterTick(DateTime now)
    {
        // Acts only when a master job is running, has passed its limit and a process exists. The
        // request is withdrawn, and a saved password is dropped before the error is shown.
        if (!_master.Running || !_master.Reached(now) || Pid is not { } pid) return;
        HookFiles.Withdraw(pid, "chatmaster");
        if (_masterKind == MasterJob.Password) _dropPassword();
        _master.Forget();
        MasterBusy = false;
        ShowError("Chat communication error.");
    }

    private void ApplyMaster(ChatRoomsSnapshot chat)
    {
        // Ignores snapshots for other tokens and the non-final states "" and "working".
        if (!_master.Running || chat.MasterJob.Token != _master.Token || chat.MasterJob.State is "" or "working") return;
        _master.Forget();
        MasterBusy = false;
        var name = _masterName ?? "";
        // On success, a password change shows no message; kick and designate each show a
        // confirmation.
        if (chat.MasterJob.State == "done")
        {
            if (_masterKind == MasterJob.Kick) _dialogs.Info(DialogTitle, "Kicked.");
            else if (_masterKind == MasterJob.Master) _dialogs.Info(DialogTitle, "New room master designated.");
            return;
        }
        // Any failed password job drops the saved password, including "failed:unlocked", where the
        // old password was already removed.
        if (_masterKind == MasterJob.Password) _dropPassword();
        var reason = chat.MasterJob.State switch
        {
            "failed:left" => HookFailures.ChatRooms.AlreadyLeft(name),
            "failed:not master" => "This command is for the room master only.",
            "failed:unlocked" => "The old password was removed, but the new one couldn't be set. The room has no password now.",
            "failed:handle changing" => "Your handle was changing, so nothing was changed. Try again.",
            "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
            _ => "Chat communication error."
        };
        ShowError(reason);
    }

    /// <summary>
    /// Trims the account name and fits it to 15 in ShiftJis; this is the default nick when no
    /// earlier nick exists.
    /// </summary>
    private string DefaultNick() => ShiftJis.Fit(_social.AccountName.Trim(), 15);

    /// <summary>
    /// Category code to name. Entries collect across snapshots and are overwritten by code, and
    /// BackToLobby does not clear them.
    /// </summary>
    private readonly Dictionary<int, string> _categories = [];
    private string? _zonesToken;
    private enum MasterJob
    {
        Kick,
        Master,
        Password
    }
    /// <summary>
    /// Tracks the one outstanding master request: its token, its start time and its time limit.
    /// </summary>
    private readonly HookJobWatch _master = new();
    private MasterJob _masterKind;
    private string? _masterName;
    /// <summary>
    /// Each token is matched against a snapshot job token; null means no request of that kind is
    /// outstanding, so late answers are ignored.
    /// </summary>
    private string? _roomsToken;
    private string? _joinToken;
    /// <summary>
    /// _seenSeq is the last line shown, _lastSeq is the highest line sequence any snapshot
    /// reported, and _joinSeq is _lastSeq at the moment of joining.
    /// </summary>
    private long _seenSeq;
    private long _lastSeq;
    private long _joinSeq;
    private string? _lastNick;

    public bool Available => Unavailable == null;

    public bool CanRetry => Unavailable != null && Unavailable != GameRunningText;
    public bool InLobby => Current == Page.Lobby;

    public bool InRoom => Current == Page.Room;
    /// <summary>
    /// When set, Leave withdraws pending requests but writes no leave request.
    /// </summary>
    private bool _quiet;
    /// <summary>True while the zone lists are being rebuilt, so the selection change does not search.</summary>
    private bool _restoringZone;
    private bool _disposed;
    /// <summary>
    /// Whether the current join or create saved a password that must be dropped if it fails.
    /// </summary>
    private bool _joinLocked;

    private int? Pid => _social.Session.Pid;

    // Loading

    [RelayCommand]
    public void Start()
    {
        if (_social.GameRunning)
        {
            Unavailable = GameRunningText;
            return;
        }
        if (Pid is not { } pid)
        {
            Unavailable = "Chat rooms aren't available right now.";
            return;
        }
        Unavailable = null;
        _zonesToken = HookFiles.NewToken();
        ZonesNote = "Searching zones...";
        if (!ChatRoomFiles.Zones(pid, _zonesToken))
        {
            _zonesToken = null;
            Unavailable = "Chat rooms aren't available right now.";
        }
    }

    /// <summary>
    /// A new token replaces any earlier one, so ApplyRooms ignores the answer to a search that was
    /// superseded. The list and page text are cleared before the write, and a failed write only
    /// sets a note.
    /// </summary>
    private void RequestRooms(int offset)
    {
        if (SelectedZone is not { } zone || Pid is not { } pid) return;
        _roomsToken = HookFiles.NewToken();
        Searching = true;
        RoomsNote = "Searching chat rooms...";
        Rooms.Clear();
        PageText = "";
        if (!ChatRoomFiles.Rooms(pid, _roomsToken, zone.Zone.Code, offset))
        {
            Searching = false;
            RoomsNote = "Chat rooms aren't available right now.";
        }
    }

    private bool CanList => SelectedZone != null && !Searching && !Entering;

    [RelayCommand(CanExecute = nameof(CanList))]
    private void UpdateList() => RequestRooms(Offset);

    /// <summary>
    /// With Total 250: Offset 100 allows Next (200 &lt; 250), and Offset 200 does not (300 &gt;=
    /// 250).
    /// </summary>
    private bool CanNext => CanList && Offset + 100 < Total;
    private bool CanPrevious => CanList && Offset > 0;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private void NextPage() => RequestRooms(Offset + 100);

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private void PreviousPage() => RequestRooms(Math.Max(0, Offset - 100));
    private bool CanEnter => SelectedRoom != null && !Entering && !Searching && Current == Page.Lobby
                             && !_social.HandleSwitching;

    [RelayCommand(CanExecute = nameof(CanEnter))]
    private void Enter()
    {
        if (SelectedRoom is not { } room || Pid is not { } pid) return;
        var nick = AskChatName(_lastNick ?? DefaultNick());
        if (nick == null) return;
        var token = HookFiles.NewToken();
        if (room.Locked)
        {
            var password = _dialogs.AskSecret("Enter room password", "Enter password.",
                23, ChatRoomFiles.PasswordProblem);
            if (password == null) return;
            if (!_savePassword(token, password)) { ShowError("Chat communication error."); return; }
        }
        BeginJoin(token, nick, room.Locked, room.Room.Irc, room.Name, "Entering chat room...",
            () => ChatRoomFiles.Join(pid, token, room.Room.Irc, room.Locked, nick));
    }

    /// <summary>
    /// Records everything ApplyRoom matches against before the write. _joinSeq takes the current
    /// _lastSeq, so lines already reported before joining are not shown. If the write fails, the
    /// saved password is dropped and the lobby is restored.
    /// </summary>
    private void BeginJoin(string token, string nick, bool locked, string irc, string title, string busyText,
        Func<bool> write)
    {
        _lastNick = nick;
        _joinToken = token;
        _joinLocked = locked;
        _joinSeq = _lastSeq;
        _roomIrc = irc;
        _roomTitle = title;
        Entering = true;
        BusyText = busyText;
        if (write()) return;
        if (locked) _dropPassword();
        BackToLobby();
        ShowError("Chat communication error.");
    }

    // Create room

    private bool CanCreate => Zones.Count > 0 && !Entering && !Searching && Current == Page.Lobby
                              && !_social.HandleSwitching;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void CreateRoom()
    {
        if (Pid is not { } pid) return;
        var categories = _categories.Select(c => new ChatCategory(c.Key, "", c.Value)).ToList();
        var form = _dialogs.AskRoom(Zones.Select(z => z.Zone).ToList(), SelectedZone?.Zone.Code ?? 0, categories,
            q => _dialogs.YesNo("Create Room", q));
        if (form == null) return;

        var nick = AskChatName(_lastNick ?? DefaultNick());
        if (nick == null) return;
        var token = HookFiles.NewToken();
        var locked = !string.IsNullOrEmpty(form.Password);
        if (locked && !_savePassword(token, form.Password!)) { ShowError("Chat communication error."); return; }
        BeginJoin(token, nick, locked, "", form.Name.Trim(), "Creating chat room...",
            () => ChatRoomFiles.Create(pid, token, locked, form.Zone, form.Occupancy, form.Members, form.Purpose,
                form.Language, nick, form.Name.Trim()));
    }

    /// <summary>
    /// For example, ("Lobby", 10, true, ...) gives "Zone: Lobby", "Occupancy: 10" and "Password:
    /// ON" after the question line.
    /// </summary>
    public static string CreateQuestion(string zone, int occupancy, bool password, string members,
        string purpose, string language)
    {
        return "Create chat room with these settings?"
               + $"\n\nZone: {zone}\nOccupancy: {occupancy}\nPassword: {(password ? "ON" : "Off")}\n"
               + $"Category 1: {members}\nCategory 2: {purpose}\nCategory 3: {language}";
    }
    public const string CouldNotGetName = "Could not retrieve chat name.";
    public const string GameRunningText =
        "You cannot access chat rooms whilst FINAL FANTASY XI is running.";

    public const string LeaveQuestion = "Leave chat room?";

    public const string LeaveAsMaster =
        "Another member will be automatically designated room master if you leave the chat room now. Leave the room?";

    // Leave

    private bool CanExit => Current == Page.Room && !Entering;

    [RelayCommand(CanExecute = nameof(CanExit))]
    private void Exit()
    {
        if (ConfirmLeave()) Leave();
    }

    /// <summary>
    /// A master with other members present gets the warning that another member will be designated
    /// master.
    /// </summary>
    internal bool ConfirmLeave()
    {
        var others = Members.Count(m => !m.Me) > 0;
        var masterWithOthers = Members.Any(m => m.Me && m.Master) && others;
        return _dialogs.Confirm(DialogTitle, masterWithOthers ? LeaveAsMaster : LeaveQuestion,
            "LEAVE", ConfirmStyle.Normal, null);
    }

    /// <summary>
    /// Can run only while Entering is true, and the Entering property serves as its CanExecute.
    /// </summary>
    [RelayCommand(CanExecute = nameof(Entering))]
    private void CancelEnter()
    {
        Leave();
        RoomsNote = "Room entry cancelled.";
    }

    /// <summary>Leaves if we are in a room.</summary>
    public void Leave()
    {
        if (Pid is not { } pid) { BackToLobby(); return; }
        // Any pending send is withdrawn even when not in a room.
        HookFiles.Withdraw(pid, "chatsend");
        if (Current == Page.Room || Entering)
        {
            // An unanswered join means the task is still on its way to land, so retract it first.
            var retracted = Entering
                && HookFiles.Withdraw(pid, "chatjoin") == Withdrawal.Withdrawn
                | HookFiles.Withdraw(pid, "chatcreate") == Withdrawal.Withdrawn;
            // While entering, any saved password is dropped.
            if (Entering) _dropPassword();
            if (!retracted && !_quiet)
                ChatRoomFiles.Leave(pid, HookFiles.NewToken(), !Entering ? "" : _joinToken ?? "");
        }
        BackToLobby();
    }

    /// <summary>
    /// _quiet is set before Dispose so that Dispose's Leave writes no leave request.
    /// </summary>
    public void CloseQuietly()
    {
        _quiet = true;
        Dispose();
    }

    /// <summary>
    /// Resets all room state: the page, the join, the send gate, the timer, the master job, the
    /// picks, the members, the lines and the room name. The zone and room lists are kept for the
    /// lobby.
    /// </summary>
    private void BackToLobby()
    {
        Current = Page.Lobby;
        Entering = false;
        BusyText = "";
        _joinToken = null;
        _gate.Reset();
        _tick.Stop();
        SendNote = "";
        _master.Forget();
        MasterBusy = false;
        IsMaster = false;
        // Raised explicitly, since IsMaster may already be false and then raise nothing.
        OnPropertyChanged(nameof(CanMaster));
        Colour = -1;
        Emoticon = 0;
        Members.Clear();
        Lines.Clear();
        _roomIrc = "";
        SendCommand.NotifyCanExecuteChanged();
        ExitCommand.NotifyCanExecuteChanged();
    }

    // Send

    private bool CanSend => Current == Page.Room && Compose.Trim().Length > 0 && _gate.CanSend
                            && !_social.GameRunning && !_social.HandleSwitching;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private void Send()
    {
        // Removes carriage returns and turns line feeds into spaces before filtering, so
        // "hi\r\nthere" becomes "hi there".
        var text = PolCharacters.Keep(Compose.Trim().Replace("\r", "").Replace('\n', ' '), false).Trim();
        // Text that is empty after filtering is dropped without a message.
        if (text.Length == 0 || Pid is not { } pid) return;
        var token = HookFiles.NewToken();
        if (!ChatRoomFiles.Send(pid, token, text, Colour, Emoticon))
        {
            SendNote = "Chat communication error.";
            return;
        }
        // The gate keeps the unfiltered Compose text, which FinishSend restores after a
        // "failed:too long" answer.
        _gate.Sent(token, Compose, _social.Now);
        Compose = "";
        Colour = -1;
        Emoticon = 0;
        SendNote = "";
        _tick.Start();
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A change in handle switching re-evaluates Enter, CreateRoom and Send, and shows or clears
    /// the wait note. The note is cleared only if it is still the wait text. If the game starts,
    /// the view leaves the room; if it stops, chat stays unavailable with a retryable reason until
    /// Start runs again.
    /// </summary>
    private void OnSocialChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ISocialSession.HandleSwitching) or nameof(ISocialSession.GameRunning))
            OnPropertyChanged(nameof(CanMaster));
        if (e.PropertyName == nameof(ISocialSession.HandleSwitching))
        {
            EnterCommand.NotifyCanExecuteChanged();
            CreateRoomCommand.NotifyCanExecuteChanged();
            SendCommand.NotifyCanExecuteChanged();
            SendNote = _social.HandleSwitching ? "Wait for the handle switch to finish."
                : SendNote == "Wait for the handle switch to finish." ? "" : SendNote;
            return;
        }
        if (e.PropertyName != nameof(ISocialSession.GameRunning)) return;
        if (_social.GameRunning)
        {
            Leave();
            Unavailable = GameRunningText;
        }
        else
        {
            Unavailable = "Chat rooms aren't available right now.";
        }
    }

    // Snapshots

    private void OnSnapshot(PolSocialSnapshot snap)
    {
        if (snap.Chat is not { } chat) return;
        ApplyCategories(chat);
        ApplyZones(chat);
        ApplyRooms(chat);
        ApplyRoom(chat);
        ApplyLines(chat);
        ApplySend(chat);
        ApplyMaster(chat);
        _lastSeq = Math.Max(_lastSeq, chat.LineSeq);
    }

    private void ApplyCategories(ChatRoomsSnapshot chat)
    {
        // An empty list keeps the categories already known.
        if (chat.Categories.Count == 0) return;
        foreach (var c in chat.Categories) _categories[c.Code] = c.Name;
    }

    private void ApplyZones(ChatRoomsSnapshot chat)
    {
        // Ignores snapshots while the search is still running or when they belong to another
        // token.
        if (_zonesToken == null || chat.ZonesJob.Token != _zonesToken || chat.ZonesJob.State == "searching")
            return;
        _zonesToken = null;
        ZonesNote = "";
        if (chat.ZonesJob.State != "done")
        {
            Unavailable = "Chat rooms aren't available right now.";
            return;
        }
        // Replacing the collection resets the list's selection, so remember and restore it.
        var restore = SelectedZone?.Zone.Code;
        _restoringZone = true;
        try
        {
            Zones.Clear();
            foreach (var z in chat.Zones)
                Zones.Add(new ChatZoneItem(z with { Name = _social.Viewer.Filtered(z.Name) }));
            // A zone list that is empty makes chat unavailable; the finally block still clears
            // _restoringZone.
            if (Zones.Count == 0) { Unavailable = "Chat rooms aren't available right now."; return; }
            ZonesNote = "Select zone.";
            CreateRoomCommand.NotifyCanExecuteChanged();
            // The selection is restored by zone code, or null if that zone is gone. Because
            // _restoringZone is set, this does not start a room search.
            SelectedZone = restore is { } c ? Zones.FirstOrDefault(x => x.Zone.Code == c) : null;
        }
        finally
        {
            _restoringZone = false;
        }
    }

    private void ApplyRooms(ChatRoomsSnapshot chat)
    {
        if (_roomsToken == null || chat.RoomsJob.Token != _roomsToken || chat.RoomsJob.State == "searching")
            return;
        _roomsToken = null;
        Searching = false;
        Rooms.Clear();
        // This state makes the whole chat unavailable; any other failure only sets the rooms note.
        if (chat.RoomsJob.State == "failed:no chat")
        {
            Unavailable = "Chat rooms aren't available right now.";
            return;
        }
        if (chat.RoomsJob.State != "done")
        {
            RoomsNote = HookFailures.ChatRooms.RoomListFailed(SocialRequests.FailReason(chat.RoomsJob.State));
            return;
        }
        Offset = chat.Offset;
        Total = chat.Total;
        foreach (var r in chat.Rooms)
            Rooms.Add(new ChatRoomItem(r, _social.Viewer.Filtered(r.Name), CategoryText(r.Categories)));
        RoomsNote = Total == 0 ? "No chat rooms found in this zone." : $"Rooms: {Total}";
        // This is a ceiling division: Total 250 gives 3 pages, and Offset 200 shows "Page 3/3". A
        // single page shows no text.
        var pages = (Total + 100 - 1) / 100;
        PageText = pages > 1 ? $"Page {Offset / 100 + 1}/{pages}" : "";
    }

    /// <summary>
    /// Zero codes and codes with no known name are dropped, so [3, 0, 9] with only 3 known gives
    /// just the name for 3.
    /// </summary>
    internal string CategoryText(IReadOnlyList<int> codes) =>
        string.Join(", ", codes.Where(c => c != 0).Select(c => _categories.TryGetValue(c, out var n) ? n : "")
            .Where(n => n.Length > 0));

    private void ApplyRoom(ChatRoomsSnapshot chat)
    {
        // Only the current join or create is followed; after BackToLobby clears _joinToken, later
        // states are ignored.
        if (_joinToken == null || chat.RoomJob.Token != _joinToken) return;
        var title = _roomTitle;

        switch (chat.RoomJob.State)
        {
            case "entering": return;
            case "in":
                break;
            case "kicked": BackToLobby(); ShowError("You have been kicked\nfrom " + title + "."); return;
            case "gone": BackToLobby(); ShowError("You're no longer in " + title + "."); return;
            case "lost":
                BackToLobby();
                Unavailable = "Chat rooms aren't available right now.";
                ShowError("Communication error occurred during chat. Quitting PlayOnline Chat.");
                return;
            case "left": BackToLobby(); return;
            default:
                // Unknown states that do not begin with "failed" are ignored.
                if (!chat.RoomJob.State.StartsWith("failed", StringComparison.Ordinal)) return;
                // A password already saved goes with the failed attempt.
                if (_joinLocked) _dropPassword();
                var reason = chat.RoomJob.State switch
                {
                    "failed:refused" => "Room entry refused.",
                    "failed:password" => "Wrong password.",
                    "failed:full" => "Selected chat room is currently full and cannot be entered.",
                    "failed:closed" => "This room is already closed and cannot be entered.",
                    "failed:no chat" => "Chat rooms aren't available right now.",
                    "failed:handle changing" => "Your handle was changing, so the room wasn't entered. Try again.",
                    "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
                    "failed:bad name" => "The entered room name cannot be used. Please enter a different name.",
                    _ => "Chat communication error."
                };
                BackToLobby();
                if (chat.RoomJob.State == "failed:no chat") Unavailable = "Chat rooms aren't available right now.";
                ShowError(reason);
                return;
        }

        // The first "in" state switches to the room page. _seenSeq starts at _joinSeq, so only
        // lines after the join appear, after a local "Entered" notice with sequence 0.
        if (Current != Page.Room)
        {
            // Needed for created rooms, whose name was not known when they were joined.
            if (_roomIrc.Length == 0) _roomIrc = chat.RoomIrc;
            Current = Page.Room;
            Entering = false;
            BusyText = "";
            Lines.Clear();
            _seenSeq = _joinSeq;
            AddLine(0, "Entered\n" + title + ".", "notice");
            ExitCommand.NotifyCanExecuteChanged();
            SendCommand.NotifyCanExecuteChanged();
        }
        RoomName = title;
        // Other members with empty names are dropped. The master is listed first, then the user,
        // and only other members' names are filtered.
        var members = chat.Members.Where(m => m.Me || m.Name.Length > 0).OrderByDescending(x => x.Master)
            .ThenByDescending(x => x.Me)
            .Select(m => new ChatMemberItem(m.Me ? m.Name : _social.Viewer.Filtered(m.Name), m.Me, m.Master, m.Away,
                m.Key))
            .ToList();
        // The list is rebuilt only when the new sequence differs by Equals, so unchanged snapshots
        // leave the list as it is.
        if (!Members.SequenceEqual(members))
        {
            Members.Clear();
            foreach (var m in members) Members.Add(m);
        }
        // An official room shows one slot fewer, so a limit of 20 with 5 members shows "5/19". A
        // limit of 0 or less shows only the count.
        var slots = chat.Limit - (ChatLook.Official(chat.RoomIrc) ? 1 : 0);
        RoomCount = slots > 0 ? $"{Members.Count}/{slots}" : $"{Members.Count}";
        IsMaster = Members.Any(m => m.Me && m.Master);
        RoomLocked = chat.Locked;
    }

    private void ApplyLines(ChatRoomsSnapshot chat)
    {
        // The lines file is read only on the room page and only when the snapshot reports lines
        // newer than those shown.
        if (Current != Page.Room || chat.LineSeq <= _seenSeq || Pid is not { } pid) return;
        var file = ChatRoomFiles.TryReadLines(pid);
        // A file for another room, compared without regard to case, is ignored.
        if (file == null || !string.Equals(file.Room, _roomIrc, StringComparison.OrdinalIgnoreCase)) return;
        var grounds = ChatColours.Grounds();
        // New lines are added in sequence order, and _seenSeq advances with each one.
        foreach (var l in file.Lines.Where(x => x.Seq > _seenSeq).OrderBy(x => x.Seq))
        {
            var (text, style) = LineText(l);
            var item = new ChatLineItem(l.Seq, text, style, l.When)
            {
                Argb = ChatLook.Argb(l.Colour),
                Colour = ChatLook.Argb(l.Colour) is { } c ? ChatColours.LineBrush(c, grounds) : null
            };
            if (l.Kind == "say")
            {
                // Only "say" lines carry an emote; an emote code of 0 or less shows none.
                var e = ChatLook.Emote(l.Emote);
                item = item with { Emote = e > 0 ? _emote?.Invoke(e) : null };
            }
            Lines.Add(item);
            _seenSeq = l.Seq;
        }
        while (Lines.Count > 500) Lines.RemoveAt(0);
    }

    /// <summary>
    /// Returns the display text and a style. The user's own name and text are not filtered. A line
    /// with no name shows CouldNotGetName, and an own "say" line gets the "mine" style.
    /// </summary>
    internal (string Text, string Style) LineText(ChatLine l)
    {
        var name = l.Me ? l.Name : _social.Viewer.Filtered(l.Name);
        var text = l.Me ? l.Text : _social.Viewer.Filtered(l.Text);
        if (name.Length == 0) return (CouldNotGetName, l.Kind == "say" ? "say" : "notice");
        return l.Kind switch
        {
            "say" => (name + "> " + text, l.Me ? "mine" : "say"),
            "entered" => (name + " has entered the room!", "notice"),
            "left" => (name + " has left the room.", "notice"),
            "away" => (text.Length == 0 ? name + " is away.\n\"Cannot respond immediately.\"" : name + " is away.\n\"" + text + "\"", "status"),
            "back" => (name + " is back.", "status"),
            "master" => (name + " has been designated room master.", "notice"),
            "kicked" => (name + " was kicked by the room master.", "notice"),
            "whisper" => ($"Whisper from {name}.\n\"{text}\"", "whisper"),
            _ => (name + "> " + text, "say")
        };
    }

    /// <summary>Remaps the grounds and every peer line's stored argb into the newly resolved theme.</summary>
    private void OnThemeChanged()
    {
        var grounds = ChatColours.Grounds();
        for (int i = 0; i < ColourChoices.Count; i++)
            ColourChoices[i] = ColourChoices[i] with
            {
                Swatch = ChatColours.LineBrush(ChatLook.PickerArgb(ColourChoices[i].Pick), grounds)
            };
        for (int i = 0; i < Lines.Count; i++)
            if (Lines[i].Argb is { } a)
                Lines[i] = Lines[i] with { Colour = ChatColours.LineBrush(a, grounds) };
        OnPropertyChanged(nameof(PickedColour));
    }

    /// <summary>
    /// With no time given, the line is stamped with the current local time.
    /// </summary>
    private void AddLine(long seq, string text, string style, DateTimeOffset? when = null) =>
        Lines.Add(new ChatLineItem(seq, text, style, when ?? DateTimeOffset.Now));

    private void ApplySend(ChatRoomsSnapshot chat)
    {
        // Settle yields a result once the snapshot's send job for the pending token reaches a
        // final state.
        if (_gate.Settle(chat.SendJob.Token, chat.SendJob.State, _social.Now) is var (done, text))
            FinishSend(done, text);
    }

    private void FinishSend(string done, string text)
    {
        // Any result other than "sent" is shown as a note, falling back to the generic error.
        if (done != "sent")
            SendNote = HookFailures.ForChatLine(done!) ?? "Chat communication error.";
        // Text that was too long is put back only if the user has not typed anything new since.
        if (done == "failed:too long" && Compose.Length == 0) Compose = text;
        SendCommand.NotifyCanExecuteChanged();
    }

    // Lifetime

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _social.SnapshotApplied -= OnSnapshot;
        _social.PropertyChanged -= OnSocialChanged;
        AppTheme.Changed -= OnThemeChanged;
        Timestamps.Changed -= RefreshTimes;
        _tick.Stop();
        Leave();
    }
}
