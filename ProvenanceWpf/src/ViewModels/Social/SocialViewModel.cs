/*
 * Keeps the live view state of one signed-in social account: friend and request rows, the ignore
 * list, online status, unread and unseen counts, and the conversations shown in the pane or in
 * pop-out windows. Start must run first for each profile, because it replaces the per-login
 * SocialSession that nearly every other member reads. Snapshots then arrive through Apply, or
 * through ApplyGame while the game runs, and each is stored as the session's Last snapshot, merged
 * into the chat store, and used to rebuild the friend rows and raise the dependent properties.
 * Writes back to the service (status, friend edits, comment, picture, acks, reads) go through
 * SocialRequests keyed by the client process id, and blocking notes stop them while the game runs,
 * a handle switches or another write is pending. The search, messages, profile, groups and group
 * chat view models are built in the constructor and call back into this one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Logging;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Shared;
using GamePhase = Provenance.Wpf.ViewModels.Main.SessionPhase;

namespace Provenance.Wpf.ViewModels.Social;

// A live local PlayOnline account: the handle, each friend, and recent messages.
public partial class SocialViewModel : ObservableObject, ISocialSession
{
    private readonly IDialogs _dialogs;
    private readonly IWindowManager _windows;
    private readonly PolSession _pol;
    private readonly AvatarService _avatars;
    private readonly ISettingsService _settings;
    private readonly SessionState _session;
    /// <summary>
    /// Clock behind Now; the constructor uses the system clock when none is passed.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ViewerResources _viewer;

    /// <summary>
    /// True while the requests tab is the one shown; a change recounts unseen requests through
    /// OnRequestsTabChanged.
    /// </summary>
    [ObservableProperty] private bool _requestsTab;

    [ObservableProperty] private ImageSource? _avatar;
    /// <summary>
    /// Friends that are online and not pending, as counted at the end of each apply; Summary turns
    /// this into the header text but is raised by hand, not by this field.
    /// </summary>
    [ObservableProperty] private int _onlineCount;
    [ObservableProperty] private bool _hasBlocked;
    /// <summary>
    /// Set in ApplyCore from the bad-password flag or a notice that doesn't block play; null hides
    /// it.
    /// </summary>
    [ObservableProperty] private string? _accountNotice;

    // Why "Play FINAL FANTASY XI" cannot start the game just now, or null.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPlay))]
    private string? _playBlockedReason;

    /// <summary>
    /// The chat store's unread total; each change also recomputes UnseenCount through
    /// OnUnreadCountChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread)), NotifyPropertyChangedFor(nameof(NotificationCount))]
    private int _unreadCount;

    /// <summary>
    /// Requests and group invitations with no answer started or finished yet; see RefreshPending.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingAnswers)), NotifyPropertyChangedFor(nameof(NotificationCount))]
    private int _pendingAnswers;

    /// <summary>
    /// Unread messages plus request rows the user hasn't had on screen; RefreshUnseen computes it.
    /// </summary>
    [ObservableProperty] private int _unseenCount;

    /// <summary>
    /// Taken from the snapshot's presence only while no status change is pending; RefreshPop shows
    /// it as "Going online...".
    /// </summary>
    private bool _goingOnline;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FriendsUnavailable)), NotifyPropertyChangedFor(nameof(NoFriendsInList))]
    private bool _onlineFailed;

    /// <summary>
    /// Index into StatusChoices bound to the status box; user changes go through
    /// OnMyStatusIndexChanged, while snapshot updates set it under the _applyingSnapshot fence so
    /// they don't send a request.
    /// </summary>
    [ObservableProperty] private int _myStatusIndex;

    private FriendItem? _selectedFriend;
    /// <summary>
    /// Set only while RebuildFriends re-finds the selection, so a null it assigns gets past the
    /// rebuild guard in SelectedFriend.
    /// </summary>
    private bool _settling;
    /// <summary>
    /// The pop-out most recently shown or used; MessagesTarget prefers it while it is still in
    /// _popped.
    /// </summary>
    private PoppedConversation? _lastPopped;

    /// <summary>
    /// All per-login data; Start replaces the whole instance, so nothing from the previous profile
    /// carries over through it.
    /// </summary>
    private SocialSession _login = new();

    /// <summary>
    /// Holds every row, including request and invitation rows; FriendsView filters those out and
    /// Requests mirrors them.
    /// </summary>
    public ObservableCollection<FriendItem> Friends { get; } = new();
    public ObservableCollection<FriendItem> Requests { get; } = new();
    public ObservableCollection<PolBlocked> Blocked { get; } = new();

    [ObservableProperty] private string _accountName = "PlayOnline";
    [ObservableProperty] private string _myComment = "";

    /// <summary>
    /// Built from the static StatusChoices in the same order, so an index picked in the box is the
    /// index OnMyStatusIndexChanged reads back.
    /// </summary>
    public IReadOnlyList<StatusItem> StatusItems { get; } =
        StatusChoices.Select(s => new StatusItem(s, PolStatusText.Label(s))).ToList();

    /// <summary>
    /// Conversations in their own windows, in the order they were opened; MessagesTarget falls back
    /// to the last one.
    /// </summary>
    private readonly List<PoppedConversation> _popped = new();

    /// <summary>
    /// One line of feedback for edits; the constructor forwards its Text changes to EditNoteShown,
    /// EditStatus and EditStatusShown.
    /// </summary>
    public StatusLine EditNote { get; } = new();

    public SocialViewModel(IDialogs dialogs, IWindowManager windows, PolSession pol, AvatarService avatars,
        ISettingsService settings, SessionState session, ViewerResources viewer, TimeProvider? time = null)
    {
        _session = session;
        _viewer = viewer;
        _time = time ?? TimeProvider.System;
        _dialogs = dialogs;
        _windows = windows;
        _pol = pol;
        _avatars = avatars;
        _settings = settings;
        Search = new SocialSearch(this);
        // Messages reads the pane friend through this delegate each time, so it follows selection
        // and pop-out changes without being told the friend.
        Messages = new SocialMessages(this, () => PaneFriend);
        Profile = new FriendProfileViewModel(this);
        Groups = new GroupsViewModel(this);
        // EditNote is a separate object, so its Text change is turned into notifications for the
        // properties here that read it.
        EditNote.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(StatusLine.Text)) return;
            OnPropertyChanged(nameof(EditNoteShown));
            OnPropertyChanged(nameof(EditStatus));
            OnPropertyChanged(nameof(EditStatusShown));
        };
        // The default view is shared by every binding to Friends; the filter keeps request and
        // invitation rows out of the friend list.
        FriendsView = CollectionViewSource.GetDefaultView(Friends);
        FriendsView.Filter = o => o is FriendItem f && IsListed(f);
        // Rows are grouped by their SectionTitle, and RebuildFriends sorts by section first so
        // each group stays together.
        FriendsView.GroupDescriptions.Add(new PropertyGroupDescription("SectionTitle"));
        RequestsView = CollectionViewSource.GetDefaultView(Requests);
        RequestsView.GroupDescriptions.Add(new PropertyGroupDescription("SectionTitle"));
        // The delegates read settings on every call, so changing timestamps or notice settings
        // needs no new group chat object.
        GroupChat = new GroupChatViewModel(this, dialogs, () => ShowTimes, () => Flashes(NoticeKind.GroupChat));
        // A group chat unread change redraws the group rows from the last snapshot so their counts
        // follow.
        GroupChat.UnreadChanged += () =>
        {
            Groups.MarkDirty();
            Groups.Rebuild(_login.Last);
            OnPropertyChanged(nameof(GroupChatUnread));
        };
        // Phase changes drive LoggedIn, GameRunning and the game-feed lock; see OnPhaseChanged.
        session.PhaseChanged += OnPhaseChanged;
        Timestamps.Changed += RefreshTimes;
    }

    /// <summary>
    /// Reads the current settings on every call, so a changed notice rule applies at once.
    /// </summary>
    public bool Flashes(NoticeKind kind) => NoticeRules.Flashes(_settings.Current, kind);

    public bool ShowTimes => _settings.Current.ShowTimestamps;

    /// <summary>
    /// Raised when Timestamps changes; re-raising ShowTimes makes bound views read the setting
    /// again.
    /// </summary>
    public void RefreshTimes()
    {
        OnPropertyChanged(nameof(ShowTimes));
        GroupChat.RefreshTimes();
    }

    public SocialSearch Search { get; }
    public SocialMessages Messages { get; }
    public FriendProfileViewModel Profile { get; }
    public GroupsViewModel Groups { get; }
    public GroupChatViewModel GroupChat { get; }
    public int GroupChatUnread => GroupChat.UnreadTotal;

    public ICollectionView FriendsView { get; }
    public ICollectionView RequestsView { get; }

    /// <summary>
    /// False for incoming friend requests, group invitations and sent requests, which belong to the
    /// Requests list; every other section is listed.
    /// </summary>
    internal static bool IsListed(FriendItem f) =>
        f.Section is not (FriendSection.FriendRequests or FriendSection.GroupInvitations or FriendSection.RequestsSent);

    public bool NoRequests => Requests.Count == 0;

    public void ShowRequests() => RequestsTab = true;

    public int MyProfilePictureId { get; private set; }

    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Zero while logged out, whatever the stored counts are.
    /// </summary>
    public int NotificationCount => LoggedIn ? NotificationBadge.Count(UnreadCount, PendingAnswers) : 0;

    public bool HasPendingAnswers => PendingAnswers > 0;

    /// <summary>
    /// Needs no account block and either switch on; with PlayOn false and PatchOn true it is still
    /// true, and UpdateOnly reports that case.
    /// </summary>
    public bool CanPlay => AccountBlock == null && (_playSwitch.PlayOn || _playSwitch.PatchOn);

    // Null when the game can start.
    internal string? AccountBlock { get; private set; }
    /// <summary>
    /// Starts open and is reset to open by Start; ApplyPlaySwitch replaces it.
    /// </summary>
    private PlaySwitchState _playSwitch = PlaySwitchState.Open;

    internal bool UpdateOnly => AccountBlock == null && _playSwitch is { PlayOn: false, PatchOn: true };

    internal void ApplyPlaySwitch(PlaySwitchState state)
    {
        _playSwitch = state;
        ShowPlayBlock();
    }

    private void ShowPlayBlock()
    {
        // An account block wins; otherwise a reason is given only when PlayOn is false, so the
        // patch-only state shows a reason while CanPlay stays true.
        PlayBlockedReason = AccountBlock ??
                            (_playSwitch.PlayOn ? null : Provenance.Common.Login.PlaySwitch.Text(_playSwitch));

        // CanPlay reads _playSwitch and AccountBlock, which raise nothing themselves, so it is
        // raised here.
        OnPropertyChanged(nameof(CanPlay));
    }

    // The header's one line.
    public string Summary
    {
        get
        {
            var n = OnlineCount;
            // For example 0 gives "No friends online", 1 gives "1 friend online" and 3 gives "3
            // friends online".
            return n switch { 0 => "No friends online", 1 => "1 friend online", _ => $"{n} friends online" };
        }
    }

    /// <summary>
    /// True only while logged in with no listed row; request and invitation rows alone still count
    /// as no friends.
    /// </summary>
    public bool NoFriends => LoggedIn && !Friends.Any(IsListed);
    // A failed client reads as an empty list, so it isn't reported as one.
    public bool NoFriendsInList => NoFriends && !FriendsUnavailable;

    public bool FriendsUnavailable => OnlineFailed && LoggedIn;

    public bool LoggedIn => _session.LoggedIn;

    public SessionState Session => _session;

    public event Action<FriendItem>? OpenChatRequested;
    /// <summary>
    /// MessageReceived, NoticeReceived, FriendRequestReceived and GroupInviteReceived come from
    /// MergeChat for news not marked in-game; FriendCameOnline comes from NoticeComingOnline and
    /// SnapshotApplied from the end of ApplyCore.
    /// </summary>
    public event Action<string, string>? MessageReceived;
    public event Action<string, string>? NoticeReceived;
    public event Action<string, int>? FriendRequestReceived;
    public event Action<string, int>? GroupInviteReceived;
    public event Action<string>? FriendCameOnline;
    public event Action<PolSocialSnapshot>? SnapshotApplied;

    public void RequestChat(FriendItem friend) => OpenChatRequested?.Invoke(friend);

    [RelayCommand]
    private void ChangeProfilePicture()
    {
        // A blocked write shows its note; while a save is running, further clicks do nothing.
        if (WriteBlockedNote is { } note) { EditNote.Fail(note); return; }
        if (!ProfilePictureSaving) PickProfilePicture();
    }

    private void PickProfilePicture()
    {
        var catalog = _viewer.Pictures;
        // Without the viewer's picture catalog there is nothing to pick from, so an error dialog
        // is shown instead.
        if (catalog == null)
        {
            _dialogs.Error("Profile picture", "Provenance couldn't find the PlayOnline profile pictures in the PlayOnline Viewer folder.", false);
            return;
        }

        // A cancelled pick yields no value, and picking the current picture saves nothing.
        if (_windows.PickProfilePicture(catalog, _avatars, MyProfilePictureId) is { } picked && picked != MyProfilePictureId)
            SaveProfilePicture(picked);
    }

    /// <summary>
    /// UTC from the injected clock; every timeout and quiet period here is measured against it.
    /// </summary>
    public DateTime Now => _time.GetUtcNow().UtcDateTime;

    internal IDialogs Dialogs => _dialogs;
    internal AvatarService Avatars => _avatars;
    internal ChatStore? Chat => _login.Chat;
    internal SocialSession Login => _login;

    internal void DiscardRequest(string ext)
    {
        // Without a client process id there is no request file to discard.
        if (_pol.Pid is { } pid) HookFiles.Discard(pid, ext);
    }

    public ViewerResources Viewer => _viewer;

    public IDictionary<string, PolFfxiProfile> OwnCharacterProfiles => _login.OwnCharacterProfiles;

    /// <summary>
    /// Also used for StatusPendingText, so the pop line and the status box say the same thing.
    /// </summary>
    public static string StatusChanging(PolStatus status) =>
        "Changing your online status to " + PolStatusText.Label(status) + "...";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PopShown))]
    private string _popText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PopShown))]
    private bool _popIsError;

    [ObservableProperty] private string _statusPendingText = StatusWaiting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusEditable))]
    private bool _statusPending;

    // Before the answer lands, the boxes show what we still believe rather than the
    // handle's requested value, so a refused change doesn't look accepted.
    private bool _applyingSnapshot;

    /// <summary>
    /// The order sets the box's indexes: 0 Online, 1 Away, 2 Busy; AppearOffline isn't offered and
    /// is shown as Online wherever a status is mapped back.
    /// </summary>
    static readonly PolStatus[] StatusChoices =
        [PolStatus.Online, PolStatus.Away, PolStatus.Busy];

    /// <summary>
    /// Generated hook that runs after MyStatusIndex changes, whether by the user or by code.
    /// </summary>
    partial void OnMyStatusIndexChanged(int value)
    {
        // Ignores changes made under the snapshot fence, changes while status writes are blocked,
        // and indexes outside the list such as -1 from a cleared box.
        if (_applyingSnapshot || StatusBlockedNote != null || value < 0 || value >= StatusChoices.Length) return;
        // Only one status request runs at a time; a second pick while one is pending sends
        // nothing.
        if (StatusPending) return;

        var want = StatusChoices[value];
        // The requested status and its time are what SettleStatus compares later snapshots
        // against.
        _login.RequestedStatus = want;
        _login.RequestedAt = Now;
        StatusPending = true;
        _login.PopError = null;

        RefreshPop();

        // The chosen status is saved to settings before the request goes out, and it stays saved
        // if the send fails.
        _settings.SaveChange(s => s.PlayOnlineStatus = PolStatusText.Code(want));

        // With no client process id this returns too, leaving the request recorded for
        // SettleStatus to settle or time out.
        if (_pol.Pid is not { } pid || SocialRequests.SetStatus(pid, want))
            return;

        // The send failed: the request is dropped and an error shows in the pop line for
        // PopErrorTime.
        _login.RequestedStatus = null;
        StatusPending = false;
        PopStatusError("Provenance couldn't send the request to PlayOnline. Try again.");
        RefreshPop();

        // Puts the box back to the last snapshot's status under the fence so the reset doesn't
        // start a new request; a last status of Busy gives index 2, and AppearOffline gives 0.
        int MapBack() { var s = _login.Last.MyStatus; var l = s == PolStatus.AppearOffline ? PolStatus.Online : s; _applyingSnapshot = true; try { return MyStatusIndex = Array.IndexOf(StatusChoices, l); } finally { _applyingSnapshot = false; } };
        MapBack();
    }

    partial void OnUnreadCountChanged(int value) => RefreshUnseen();

    /// <summary>
    /// An error stays in the pop line for six seconds from the moment PopStatusError runs.
    /// </summary>
    internal static readonly TimeSpan PopErrorTime = TimeSpan.FromSeconds(6);
    private const string StatusWaiting = "Changing your online status...";

    /// <summary>
    /// Picks one line by priority: a live error, then the requested status, then going online, else
    /// empty; an error whose time has run out is cleared here.
    /// </summary>
    private void RefreshPop()
    {
        string text;
        bool popIsError = false;
        if (_login.PopError is { } pe && Now < _login.PopErrorUntil) { popIsError = true; text = pe; }
        else
        {
            _login.PopError = null;
            if (_login.RequestedStatus is { } req) text = StatusChanging(req);
            else if (_goingOnline) text = "Going online...";
            else text = "";
        }

        PopText = text;
        // With empty text the error flag keeps its previous value.
        if (text.Length > 0) PopIsError = popIsError;

        // The status box's waiting text names the requested status when there is one, else the
        // generic waiting text.
        StatusPendingText = _login.RequestedStatus is { } reqStatus ? StatusChanging(reqStatus) : StatusWaiting;
    }

    private void PopStatusError(string text)
    {
        _login.PopError = text;
        // For example an error set at 12:00:00 shows until 12:00:06, when RefreshPop next runs
        // past that time.
        _login.PopErrorUntil = Now + PopErrorTime;
    }

    /// <summary>
    /// While the game runs only a pending status request or an error is shown, so "Going online..."
    /// stays hidden in game.
    /// </summary>
    public bool PopShown => PopText.Length > 0 && LoggedIn && (GameRunning ? _login.RequestedStatus is not null || PopIsError : true);

    public bool StatusEditable => !StatusPending && StatusBlockedNote == null;

    public FriendItem? SelectedFriend
    {
        get => _selectedFriend;
        set
        {
            // A list bound here can push null when its selected item is replaced; during a rebuild
            // such nulls are ignored unless the settling step sets them.
            if (_rebuilding && !_settling && value == null) return;
            if (!SetProperty(ref _selectedFriend, value)) return;
            // Runs only when the value really changed, since SetProperty reports false otherwise.
            PaneChanged();
        }
    }

    public IReadOnlyList<PoppedConversation> PoppedOut => _popped;

    // The friend whose conversation the pane shows: the selection, unless it has its own window.
    public FriendItem? PaneFriend => SelectedFriend is { } f && PoppedFor(f) is null ? f : null;

    public bool HasPane => PaneFriend != null;

    /// <summary>
    /// Matches by Is rather than by reference, so a rebuilt row still finds its window.
    /// </summary>
    public PoppedConversation? PoppedFor(FriendItem f) => _popped.FirstOrDefault(p => p.Friend.Is(f));

    /// <summary>
    /// First tries the last friend shown in the pane, if still in Friends, returning its pop-out
    /// instead when it has one; otherwise the last used pop-out if still open, else the newest one;
    /// both can be null.
    /// </summary>
    private (FriendItem?, PoppedConversation?) MessagesTarget()
    {
        var last = _lastPaneFriend;
        if (last != null && Friends.FirstOrDefault(i => i.Is(last)) is { } friend)
            return PoppedFor(friend) is { } popped ? (null, popped) : (friend, null);

        var target = _lastPopped is { } lastPopped && _popped.Contains(lastPopped) ? lastPopped : _popped.LastOrDefault();
        return (null, target);
    }

    /// <summary>
    /// True while the pane shows a friend, or when MessagesTarget has something to show.
    /// </summary>
    public bool CanToggleMessages
    {
        get
        {
            if (HasPane) return true;
            var (friend, popped) = MessagesTarget();
            return friend != null || popped != null;
        }
    }

    public string MessagesToggleText => HasPane ? "Hide messages" : "Show messages";

    /// <summary>
    /// Hides the pane if shown; otherwise pops a popped conversation back in, or selects the
    /// remembered friend and brings up the friends window.
    /// </summary>
    public void ToggleMessages()
    {
        if (HasPane)
        {
            HidePane();
            return;
        }

        var (friend, popped) = MessagesTarget();
        if (popped != null)
        {
            PopIn(popped);
            return;
        }

        if (friend != null)
        {
            SelectedFriend = friend;
            _windows.ShowFriends(this);
        }
    }

    internal void PopOutUsed(PoppedConversation popped)
    {
        // Only conversations still open are remembered, so a closed window never becomes the
        // toggle target.
        if (_popped.Contains(popped)) _lastPopped = popped;
    }

    private void MessagesToggleChanged()
    {
        OnPropertyChanged(nameof(CanToggleMessages));
        OnPropertyChanged(nameof(MessagesToggleText));
    }

    /// <summary>
    /// The pane's conversation comes first, then each pop-out's in the order opened.
    /// </summary>
    internal IEnumerable<SocialMessages> Conversations => _popped.Select(p => p.Messages).Prepend(Messages);

    internal void RefreshConversations()
    {
        // Iterates over a copy, so a refresh that opens or closes a pop-out doesn't break the
        // enumeration.
        foreach (var c in Conversations.ToList()) c.Refresh();
    }

    public const string GameRunningNote = "That isn't available while you're in the game.";
    public const string GameFeedFaultText = "Something went wrong connecting to the in-game friend list. You cannot use Provenance to access your friend list this session.";

    /// <summary>
    /// Tracks the game-running value last raised, so its dependent properties are raised only when
    /// Changed reports a difference.
    /// </summary>
    private LastRaised _gameRunningShown;

    // The feed the hook serves while FFXI runs. Until the first complete answer
    // arrives, FFXI's own list on screen stays in charge.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FriendsLocked)), NotifyPropertyChangedFor(nameof(GameFeedFault))]
    private bool _gameFeedLive;

    // A hook that was never expected to answer neither locks the box nor is declared faulty.
    private bool _gameFeedExpected;
    /// <summary>
    /// Set when the game ends, the hook reports it is off or the feed goes stale; it locks the list
    /// in game until a new complete answer arrives.
    /// </summary>
    private bool _gameFeedLost;
    /// <summary>
    /// _gameBegan starts the grace period for a first answer; _gameFeedAt is when the last live
    /// answer arrived, for the staleness check.
    /// </summary>
    private DateTime _gameBegan, _gameFeedAt;
    /// <summary>
    /// The areas the hook reports it can write; None until a live snapshot says otherwise.
    /// </summary>
    private GameWrites _gameWrites = GameWrites.None;

    public bool GameRunning => _session.GameRunning;

    /// <summary>
    /// Locked only in the InGame phase, when the feed was expected or lost, until the hook's feed
    /// delivers a complete answer.
    /// </summary>
    public bool FriendsLocked => _session.Phase == GamePhase.InGame && !GameFeedLive && (_gameFeedExpected || _gameFeedLost);

    /// <summary>
    /// A lock with no expectation left means the feed was lost, for example after waiting past
    /// GameFeedGrace, when LoseGameFeed clears the expectation and sets the lost flag.
    /// </summary>
    public bool GameFeedFault => FriendsLocked && !_gameFeedExpected;

    public bool CanOpenEditor => LoggedIn && !GameRunning;

    public string EditProfileTip => GameRunning
        ? "You cannot edit your profile whilst FINAL FANTASY XI is running."
        : "Edit your PlayOnline profile";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyPropertyChangedFor(nameof(CanEditGroups)),
     NotifyPropertyChangedFor(nameof(StatusEditable))]
    private bool _handleSwitching;

    public const string SwitchingNote = "Wait for the handle switch to finish.";

    /// <summary>
    /// Conversations recheck their send state; the switching note is cleared only if it is still
    /// the note shown, so a different failure note stays.
    /// </summary>
    partial void OnHandleSwitchingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGroupChat));
        foreach (var c in Conversations.ToList()) c.StateChanged();
        if (!value && EditNote.Text == SwitchingNote) EditNote.Clear();
    }

    /// <summary>
    /// These three visibility flags decide which request rows RefreshUnseen marks as shown.
    /// </summary>
    private bool _friendsListVisible;
    private bool _groupsWindowVisible;
    private bool _mainWindowActive;

    /// <summary>
    /// True while RebuildFriends patches Friends; SelectedFriend and ReleaseHeld both check it.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// The viewer filter state seen at the last apply; a difference forces every list and
    /// conversation to redraw.
    /// </summary>
    private bool _filterWasOn;

    /// <summary>
    /// True from BeginEdit until ApplyEditState settles the job or WriteOrFail sees the send fail.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyPropertyChangedFor(nameof(CanEditGroups)),
     NotifyPropertyChangedFor(nameof(EditNoteShown)), NotifyPropertyChangedFor(nameof(Saving)),
     NotifyPropertyChangedFor(nameof(EditStatus)), NotifyPropertyChangedFor(nameof(EditStatusShown))]
    private bool _editBusy;

    // The picture saves the same way, sharing the status slot.
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(EditNoteShown)), NotifyPropertyChangedFor(nameof(Saving)),
     NotifyPropertyChangedFor(nameof(EditStatus)), NotifyPropertyChangedFor(nameof(EditStatusShown))]
    private bool _profilePictureSaving;

    /// <summary>
    /// Created on first use with empty arguments unless the setter supplies one.
    /// </summary>
    private CharacterNames? _characterNames;

    /// <summary>
    /// Built lazily from CharacterNames and dropped whenever CharacterNames is replaced.
    /// </summary>
    private CharacterLookups? _lookups;

    private FriendZoneSearch? _zoneSearch;

    [ObservableProperty] private bool _zoneTrouble;

    public const string ZoneTroubleText = "Provenance is currently having issues retrieving some information for your friends. Some information may be outdated.";

    // Called back on the UI thread: the fetcher announces from its own timer thread.
    internal Action<Action>? PostToUi { get; set; }

    /// <summary>
    /// Shared by the context menu here and any view that offers the same answers.
    /// </summary>
    public const string AcceptRequestText = "Accept friend request";
    public const string DeclineRequestText = "Decline friend request...";
    public const string IgnoreRequestText = "Ignore...";
    public const string AcceptInviteText = "Accept group invitation";
    public const string DeclineInviteText = "Decline group invitation";
    public const string DeleteRequestText = "Delete friend request...";

    /// <summary>
    /// Resets the feed at game start; expected decides whether a silent hook later counts as lost
    /// after GameFeedGrace.
    /// </summary>
    internal void GameBegan(bool expected)
    {
        _gameFeedExpected = expected;
        _gameFeedLost = false;
        _gameBegan = Now;
        _gameWrites = GameWrites.None;
        GameFeedLive = false;
        RaiseFriendsLocked();
        RaiseGameWrites();
    }

    private void RaiseFriendsLocked()
    {
        OnPropertyChanged(nameof(FriendsLocked));
        OnPropertyChanged(nameof(GameFeedFault));
    }

    /// <summary>
    /// Marking the feed lost locks the list only in the InGame phase, so once the game is over
    /// FriendsLocked reads false.
    /// </summary>
    internal void GameEnded() => LoseGameFeed();

    /// <summary>
    /// Clearing the expectation while setting the lost flag is what turns a lock into a reported
    /// fault (GameFeedFault).
    /// </summary>
    private void LoseGameFeed()
    {
        _gameFeedExpected = false;
        _gameFeedLost = true;
        _gameWrites = GameWrites.None;
        GameFeedLive = false;
        RaiseFriendsLocked();
        RaiseGameWrites();
    }

    /// <summary>
    /// Nothing happens outside the game.
    /// </summary>
    internal void CheckGameFeed()
    {
        if (!GameRunning)
            return;

        // A live feed is lost when its last answer is over 20 seconds old; a feed never yet live
        // is lost only if it was expected and the game began over 45 seconds ago.
        if (GameFeedLive
                ? Now - _gameFeedAt > GameFeedStale
                : _gameFeedExpected && Now - _gameBegan > GameFeedGrace)
            LoseGameFeed();
    }

    internal void ApplyGame(PolSocialSnapshot snap)
    {
        // Game snapshots outside a game run are ignored.
        if (!GameRunning) return;

        // The hook reports it is off, so the feed counts as lost at once.
        if (snap.Sampler == "off")
        {
            LoseGameFeed();
            return;
        }

        // Snapshots that aren't live, or lack a loaded friend list, change nothing, leaving the
        // game's own list in charge.
        if (snap.Sampler != "live" || !snap.FriendsLoaded)
            return;

        // Captured before the update so game-write properties are raised only when the live flag
        // or the writable areas change.
        var wasLiveWrites = (GameFeedLive, _gameWrites);
        _gameFeedAt = Now;
        _gameWrites = snap.GameWrites ?? GameWrites.None;

        // Fence the silent applies below: nothing raised from them may write back to PlayOnline.
        _applyingSnapshot = true;
        try
        {
            // Only messages with a positive id not already in the last snapshot are added; the
            // rest of the stored history is kept.
            List<PolMessage> newSends = snap.Messages.Where(m => m.Mid > 0 && !_login.Last.Messages.Any(x => x.Mid == m.Mid)).ToList();
            // Friends, status and ignore list come from the game, the comment only when the
            // snapshot reports writable areas, and messages are appended rather than replaced.
            var merged = _login.Last with
            {
                Friends = snap.Friends,
                MyStatus = snap.MyStatus,
                Blocked = snap.Blocked,
                MyComment = snap.GameWrites is null ? _login.Last.MyComment : snap.MyComment,
                Messages = newSends.Count > 0 ? _login.Last.Messages.Concat(newSends).ToList() : _login.Last.Messages,
            };

            _login.Last = merged;
            var chat = _login.Chat;
            var msgsChanged = chat != null && MergeGameSends(chat, snap);

            ApplyEditState(snap);
            Search.Apply(snap);
            // Requests answered inside the game are recorded without an ack, so no ack is sent
            // from here.
            foreach (var mid in snap.AnsweredInGame)
                if (!_login.Answered.Contains(mid)) Answered(mid, false);
            ZoneSearch?.Tick(merged.Friends);
            Lookups.Seen(merged.Friends);
            RebuildFriends(merged);

            OnlineCount = merged.Friends.Count(f => f.Online && !f.Pending);
            // A status requested from here can't be written while the game holds status, so it is
            // dropped with an error.
            if (_login.RequestedStatus is not null && !_gameWrites.Status)
            {
                _login.RequestedStatus = null;
                PopStatusError("You cannot change your online status from Provenance whilst FINAL FANTASY XI is running.");
            }
            SettleStatus(snap);
            KeepGameStatus(snap);
            RefreshPop();

            MyComment = merged.MyComment;
            UnreadCount = _login.Chat?.Unread ?? 0;
            // The ignore list is replaced only when its entries differ in content or order, so
            // bound lists don't redraw on every snapshot.
            if (!Blocked.Select(BlockedId).SequenceEqual(merged.Blocked.Select(BlockedId)))
            {
                Blocked.Clear();
                foreach (var b in merged.Blocked) Blocked.Add(b);
            }
            HasBlocked = Blocked.Count > 0;
            RefreshPending();
            RefreshUnseen();
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(NoFriends));
            OnPropertyChanged(nameof(NoFriendsInList));
            OnPropertyChanged(nameof(NoRequests));
            if (msgsChanged) RefreshConversations();
        }
        finally { _applyingSnapshot = false; }

        // Index, key and name together identify an ignore entry for the comparison above.
        string BlockedId(PolBlocked x) => $"{x.Index}/{x.Key}/{x.Name}";

        // Set after the fence ends, so the FriendsLocked and GameFeedFault notifications raised by
        // this change run outside it.
        GameFeedLive = true;
        if (wasLiveWrites != (GameFeedLive, _gameWrites))
            RaiseGameWrites();
    }

    /// <summary>
    /// Returns whether any conversation content changed, so ApplyGame knows whether to refresh
    /// conversations.
    /// </summary>
    private bool MergeGameSends(ChatStore chat, PolSocialSnapshot snap)
    {
        // Queued sends fail with the in-game state only when the game can't send; the
        // short-circuit skips FailQueued otherwise.
        var failed = !_gameWrites.Send && _login.Sends.FailQueued(chat, "failed:ingame");
        // The compound assignment always runs MergeGameSent, whatever the failure flag already
        // holds.
        failed |= ChatSync.MergeGameSent(chat, snap, snap.GameSent);
        // A snapshot carrying messages gets the full chat merge; otherwise only send states are
        // merged.
        if (snap.Messages.Count > 0)
            return MergeChat(chat, snap) || failed;

        var (changed, sendsChanged) = _login.Sync.MergeSends(chat, snap, _pol.Pid, SendBlockedNote != null);
        return changed || sendsChanged || failed;
    }

    /// <summary>
    /// Mirrors the game's status into settings when no request from here is pending and the status
    /// isn't mid-change.
    /// </summary>
    private void KeepGameStatus(PolSocialSnapshot snap)
    {
        if (_login.RequestedStatus is not null || snap.StatusBusy) return;

        // AppearOffline is saved as Online, matching how the status box shows it.
        var code = PolStatusText.Code(snap.MyStatus == PolStatus.AppearOffline ? PolStatus.Online : snap.MyStatus);
        // Saving only on a difference avoids a settings write on every snapshot.
        if (_settings.Current.PlayOnlineStatus != code)
            _settings.SaveChange(s => s.PlayOnlineStatus = code);
    }

    private void OnPhaseChanged()
    {
        OnPropertyChanged(nameof(LoggedIn));
        OnPropertyChanged(nameof(CanOpenEditor));
        OnPropertyChanged(nameof(NotificationCount));
        RefreshZoneTrouble();
        OnPropertyChanged(nameof(NoFriends));
        OnPropertyChanged(nameof(NoFriendsInList));
        OnPropertyChanged(nameof(FriendsUnavailable));
        OnPropertyChanged(nameof(NoRequests));
        OnPropertyChanged(nameof(PopShown));

        var gameRunning = _session.GameRunning;
        // Every phase change outside the game reruns GameEnded; that only marks the feed lost,
        // which locks nothing outside the InGame phase.
        if (!gameRunning) GameEnded();
        if (_gameRunningShown.Changed(gameRunning))
        {
            OnPropertyChanged(nameof(GameRunning));
            OnPropertyChanged(nameof(EditProfileTip));
            OnPropertyChanged(nameof(CanOpenEditor));
        }
        OnPropertyChanged(nameof(CanGroupChat));
        RaiseGameWrites();
        RaiseFriendsLocked();
    }

    public bool FriendsTabVisible => FriendsListVisible;

    /// <summary>
    /// Also blocked during a multi-run session, besides logged-out and blocked-write states.
    /// </summary>
    public bool CanGroupChat => LoggedIn && WriteBlockedNote == null && !_session.InMultiRun;

    public event Action<GroupsViewModel.GroupItem>? GroupChatRequested;

    [RelayCommand]
    private void OpenGroupChat(GroupsViewModel.GroupItem? g)
    {
        // A null group, one that can't chat, or a blocked state makes the command do nothing.
        if (g != null && g.CanChat && CanGroupChat) GroupChatRequested?.Invoke(g);
    }

    string ISocialSession.LeavingGroupId => Groups.LeavingGroupId;

    ICommand ISocialSession.ChangeProfilePictureCommand => ChangeProfilePictureCommand;

    /// <summary>
    /// Game running is checked first, so its note wins over the switching note; null means writes
    /// may go ahead.
    /// </summary>
    public string? WriteBlockedNote => GameRunning ? GameRunningNote : HandleSwitching ? SwitchingNote : null;

    // What a game run can write: each area the hook lacks stays locked while FFXI runs.
    private bool GameTakes(bool area) => !GameRunning || (GameFeedLive && area);

    /// <summary>
    /// In game with the feed live and the area writable, GameTakes holds, so the result is the
    /// switching note or null; in game with that area not writable, the off text is returned.
    /// </summary>
    private string? OffNote(bool area, string off) =>
        GameTakes(area) ? (HandleSwitching ? SwitchingNote : null) : off;

    internal string? SendBlockedNote =>
        OffNote(_gameWrites.Send, "You cannot send messages from Provenance whilst FINAL FANTASY XI is running.");

    internal string? StatusBlockedNote =>
        OffNote(_gameWrites.Status, "You cannot change your online status from Provenance whilst FINAL FANTASY XI is running.");

    internal string? FriendListBlockedNote =>
        OffNote(_gameWrites.Edits, "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.");

    public string StatusTip => GameTakes(_gameWrites.Status)
        ? "Change your PlayOnline status"
        : "You cannot change your online status from Provenance whilst FINAL FANTASY XI is running.";

    public string? FriendListTip => GameTakes(_gameWrites.Edits)
        ? null
        : "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.";

    /// <summary>
    /// Raises every property derived from the game state or the writable areas, and lets each
    /// conversation recheck its send state.
    /// </summary>
    private void RaiseGameWrites()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanEditGroups));
        OnPropertyChanged(nameof(StatusEditable));
        OnPropertyChanged(nameof(StatusTip));
        OnPropertyChanged(nameof(FriendListTip));
        OnPropertyChanged(nameof(PopShown));
        foreach (var c in Conversations.ToList()) c.StateChanged();
    }

    /// <summary>
    /// Ids of zero or below never match, so rows without a request id aren't waiting.
    /// </summary>
    public bool IsWaiting(int mid) => mid > 0 && Friends.Any(f => f.RequestMid == mid);

    public bool FriendsListVisible
    {
        get => _friendsListVisible;
        set
        {
            // RefreshUnseen runs even when the value is unchanged, since the requests tab may have
            // changed in between.
            var changed = _friendsListVisible != value;
            _friendsListVisible = value;
            if (changed)
            {
                OnPropertyChanged();
                OnPropertyChanged(nameof(FriendsTabVisible));
            }
            RefreshUnseen();
        }
    }

    public bool GroupsWindowVisible
    {
        get => _groupsWindowVisible;
        set
        {
            var changed = _groupsWindowVisible != value;
            _groupsWindowVisible = value;
            if (changed) OnPropertyChanged();
            RefreshUnseen();
        }
    }

    public bool MainWindowActive
    {
        get => _mainWindowActive;
        set
        {
            // Raises no change notification, since nothing binds to it; it only feeds
            // RefreshUnseen.
            _mainWindowActive = value;
            RefreshUnseen();
        }
    }

    /// <summary>
    /// Collects the request ids of every row with a positive RequestMid, marks some as shown, and
    /// counts the rest with the unread messages.
    /// </summary>
    private void RefreshUnseen()
    {
        var requests = Friends.Where(f => f.RequestMid > 0).Select(f => f.RequestMid).ToList();
        // Parsed as (friends list visible and on the requests tab) or main window active; either
        // marks every request shown, while the groups window alone marks only group invitations.
        if (_friendsListVisible && RequestsTab || _mainWindowActive)
            _login.ShownRequests.UnionWith(requests);
        else if (_groupsWindowVisible)
            _login.ShownRequests.UnionWith(Friends.Where(f => f.IsGroupInvite).Select(f => f.RequestMid));
        // For example 2 unread messages and 3 requests of which 1 was shown give 4.
        UnseenCount = UnreadCount + requests.Count(m => !_login.ShownRequests.Contains(m));
    }

    private void FlushAcks()
    {
        // Nothing to do with no pending acks or no client process id; pending acks wait for a
        // later flush.
        if (_login.AckPending.Count == 0 || _pol.Pid is not { } pid) return;
        // Ids already acked through Sync are dropped, so each is sent once.
        _login.AckPending.RemoveWhere(_login.Sync.IsAcked);
        // All remaining ids go in one call; on failure they stay pending for the next flush.
        if (_login.AckPending.Count == 0 || !SocialRequests.Ack(pid, _login.AckPending.ToList())) return;
        _login.Sync.MarkAcked(_login.AckPending);
        _login.AckPending.Clear();
    }

    // Requests answered in an earlier session that came round again are finished without showing them.
    private PolSocialSnapshot FinishRemembered(PolSocialSnapshot snap)
    {
        var remembered = _login.Remembered;
        if (remembered == null) return snap;

        // Only friend requests (kind 1) and group invitations (kind 14) with a body and a positive
        // id, not yet answered this session, and known to the remembered store qualify.
        var finished = snap.Messages.Where(m => m.HasBody && m.Mid > 0 && !_login.Answered.Contains(m.Mid)
                                                && (m.Kind is 1 or 14) && remembered.Has(m)).ToList();
        if (finished.Count == 0) return snap;

        foreach (var m in finished)
        {
            // Each is marked answered and queued for an ack, which ApplyCore's FlushAcks then
            // sends.
            _login.Answered.Add(m.Mid);
            _login.AckPending.Add(m.Mid);
        }
        Serilog.Log.Information("{Count} answered request(s) came round again and were finished without showing them", finished.Count);
        // The unchanged snapshot is returned when nothing was finished; otherwise a copy without
        // those messages.
        return snap with { Messages = snap.Messages.Except(finished).ToList() };
    }

    /// <summary>
    /// Counts request and invitation rows whose id is neither being answered nor answered.
    /// </summary>
    private void RefreshPending()
    {
        PendingAnswers = Friends.Count(f => (f.IsRequest || f.IsGroupInvite)
                                            && !_login.Answering.Contains(f.RequestMid)
                                            && !_login.Answered.Contains(f.RequestMid));
    }

    internal void AnswerStarted(int mid)
    {
        // Taking the row out of the count at once keeps the badge from showing a request already
        // being answered.
        _login.Answering.Add(mid);
        RefreshPending();
    }

    internal void AnswerFailed(int mid)
    {
        // Putting the id back makes the request count as waiting again.
        _login.Answering.Remove(mid);
        RefreshPending();
    }

    internal void Answered(int mid, bool ack)
    {
        _login.Answered.Add(mid);
        // Marks the friend rows dirty so the next rebuild drops the answered row even if nothing
        // else changed.
        _login.FriendsDirty = true;
        RefreshPending();
        // Answers reported by the game pass ack false and stop here.
        if (!ack) return;

        // Remembering the message lets FinishRemembered finish it quietly if it comes round again
        // in a later session.
        if (_login.Last.Messages.FirstOrDefault(m => m.Mid == mid) is { } message)
            _login.Remembered?.Add(message, Now);
        _login.AckPending.Add(mid);
        FlushAcks();
    }

    /// <summary>
    /// Kinds with no entry give null, so no notice text is produced for them; group texts come from
    /// the viewer with a fallback and the group name put in place of %s.
    /// </summary>
    private string? NoticeText(PolMessage m) => m.Kind switch
    {
        9 => "Accepted your friend request.",
        10 => "Declined your friend request.",
        15 => "Accepted your group invitation.",
        16 => "Declined your group invitation.",
        18 => m.Group.Length == 0
            ? "You have been removed from a friend group."
            : TextBits.OneLine(_viewer.Text(18141, "You have been removed from the group \"%s.\"")).Replace("%s", m.Group),
        19 => m.Group.Length == 0
            ? "A friend group you were in has been disbanded."
            : TextBits.OneLine(_viewer.Text(18139, "The group \"%s\" has been disbanded.")).Replace("%s", m.Group),
        _ => null,
    };

    // Friends coming online are announced only after a quiet spell, so the first list doesn't announce everyone.
    private void NoticeComingOnline(PolSocialSnapshot snap)
    {
        // Without a loaded friend list nobody is compared, and the remembered online set is kept.
        if (!snap.FriendsLoaded) return;

        var online = snap.Friends.Where(f => f.Online && !f.Pending).ToList();
        // The first call sets the quiet spell to 30 seconds from now; a list at 00:00 announces
        // nobody, while a friend coming online at 00:40 is announced.
        _login.PresenceQuietUntil ??= Now + TimeSpan.FromSeconds(30);
        if (Now >= _login.PresenceQuietUntil)
            foreach (var f in online)
                if (!_login.OnlineFriends.Contains(Id(f)))
                    FriendCameOnline?.Invoke(f.Name);

        // The online set is replaced on every loaded snapshot, including during the quiet spell,
        // so announcements compare against the latest list.
        _login.OnlineFriends = online.Select(Id).ToHashSet();

        // A friend without a key is tracked by name under an "n:" prefix.
        static string Id(PolFriend f) => f.Key.Length > 0 ? f.Key : "n:" + f.Name;
    }

    internal void StopKeeping(string profileId)
    {
        // Only the current store and its remembered answers are discarded; the group chat log is
        // discarded for the given profile in any case.
        if (_login.Chat?.ProfileId == profileId)
        {
            _login.Chat.Discard();
            _login.Remembered?.Discard();
        }
        GroupChat.DiscardLog(profileId);
    }

    public void Start(string profileId, string? storeRoot = null)
    {
        // The previous profile's store is flushed before it is replaced.
        _login.Chat?.Flush();
        var chat = new ChatStore(profileId, storeRoot);
        // Saves are announced off the UI thread, so the ack is posted back; AckKept ignores a
        // store that is no longer current.
        chat.Saved += () => PostToUi?.Invoke(() => AckKept(chat));
        _login = new SocialSession { Chat = chat, Remembered = new AnsweredRequests(profileId, storeRoot, Now) };
        GroupChat.SetLog(new GroupChatLog(profileId, storeRoot));
        // Sends still marked as sending from an earlier run are expired after three minutes.
        chat.ExpireSending(TimeSpan.FromMinutes(3), null);
        StatusPending = false;
        _lookups?.Reset();
        ZoneSearch?.Reset();
        Profile.Reset();
        Search.Reset();
        _popped.Clear();
        _lastPaneFriend = null;
        _lastPopped = null;
        Messages.Reset();
        Groups.Reset();
        EditBusy = false;
        ProfilePictureSaving = false;
        EditNote.Clear();
        // Cleared before Friends is emptied, while _rebuilding is false, so the null isn't
        // ignored.
        SelectedFriend = null;
        _login.Held.Clear();
        Friends.Clear();
        Requests.Clear();
        MessagesToggleChanged();
        Blocked.Clear();
        HasBlocked = false;
        // All three counts reset to zero; setting UnreadCount also recomputes UnseenCount.
        OnlineCount = UnreadCount = PendingAnswers = 0;
        MyComment = "";
        AccountName = "PlayOnline";
        Avatar = null;
        AccountNotice = AccountBlock = null;
        _playSwitch = PlaySwitchState.Open;
        ShowPlayBlock();
        _goingOnline = false;
        OnlineFailed = false;
        RefreshPop();
        RefreshUnseen();
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(NoFriends));
        OnPropertyChanged(nameof(NoFriendsInList));
        OnPropertyChanged(nameof(NoRequests));
        // Set last, so the RefreshUnseen it triggers sees the other cleared state.
        RequestsTab = false;
    }

    public void Apply(PolSocialSnapshot snap)
    {
        // Fences the whole apply so status box updates and other raised changes don't write back.
        _applyingSnapshot = true;
        try { ApplyCore(snap); }
        finally { _applyingSnapshot = false; }
        // The profile popup is raised after the fence so anything it triggers runs as a normal
        // change.
        Profile.RaisePopup();
    }

    internal bool ApplyingSnapshot => _applyingSnapshot;

    public PolSocialSnapshot Last => _login.Last;

    private void ApplyCore(PolSocialSnapshot snap)
    {
        // Times only the first apply of a login, while Last still equals the empty snapshot.
        var timer = _login.Last == PolSocialSnapshot.Empty
            ? new StepTimer("First friends and messages apply")
            : null;
        // A different own key means another handle is now in use, so the profile view forgets what
        // it held; an empty key on either side skips this.
        if (_login.Last.MyKey.Length > 0 && snap.MyKey.Length > 0 && _login.Last.MyKey != snap.MyKey)
            Profile.Forget();
        // Remembered answered requests are removed before the snapshot becomes Last, so they never
        // reach the chat merge or the rows.
        snap = FinishRemembered(snap);
        _login.Last = snap;
        var msgsChanged = _login.Chat != null && MergeChat(_login.Chat, snap);
        timer?.Lap("merge chat");
        // A filter switch redraws every list and conversation.
        if (_viewer.FilterOn != _filterWasOn)
        {
            _filterWasOn = _viewer.FilterOn;
            _login.FriendsDirty = true;
            Groups.MarkDirty();
            msgsChanged = true;
        }
        // Runs after the merge so acks queued by FinishRemembered or the merge go out in the same
        // apply.
        FlushAcks();

        // The jobs, profile, groups and characters are applied before the rebuilds below, since
        // rows read character names and zone data.
        ApplyEditState(snap);
        Search.Apply(snap);
        ApplyProfilePictureState(snap);
        Profile.Apply(snap);
        Groups.Apply(snap);
        ApplyCharacters(snap);
        timer?.Lap("jobs, profile and characters");

        // Groups rebuild from the same snapshot before friends, and RebuildFriends later syncs
        // invitations into them.
        Groups.Rebuild(snap);

        timer?.Lap("groups");
        RebuildFriends(snap);
        timer?.Lap("friends");

        NoticeComingOnline(snap);

        OnlineCount = snap.Friends.Count(f => f.Online && !f.Pending);
        UnreadCount = _login.Chat?.Unread ?? 0;
        // Each conversation refreshes on its own when its day changes.
        foreach (var c in Conversations.ToList())
            if (c.Friend is not null && c.DayChanged) c.Refresh();
        RefreshPending();
        RefreshUnseen();
        SettleStatus(snap);
        // Presence state is taken only when no status change is pending, so a pending request's
        // text isn't replaced by "Going online...".
        if (!_login.RequestedStatus.HasValue)
        {
            _goingOnline = snap.Presence == "starting";
            OnlineFailed = snap.Presence.StartsWith("failed", StringComparison.Ordinal);
        }

        RefreshPop();

        // A blank handle keeps the previous account name.
        if (!string.IsNullOrWhiteSpace(snap.MyHandle))
            AccountName = snap.MyHandle;
        timer?.Lap("status");
        Avatar = _avatars.ProfilePicture(snap.MyProfilePictureId);
        timer?.Lap("own picture");
        MyProfilePictureId = snap.MyProfilePictureId;

        var slot = _settings.RegionOrDefault;

        // A notice that blocks play isn't shown as a notice; AccountBlock comes from its own call
        // and reaches the play button through ShowPlayBlock.
        var note = PolAccountNotices.For(snap.Notice, slot, snap.NoticeDays);
        AccountBlock = PolAccountNotices.PlayBlockedReason(snap);
        ShowPlayBlock();
        // The bad-password text wins; otherwise a non-blocking notice shows its text with its code
        // in brackets, else nothing.
        AccountNotice = snap.BadPassword
            ? "PlayOnline passwords corresponding to the following are now invalid.\n\n- PlayOnline passwords under 8 characters\n- PlayOnline passwords using the same characters as ones PlayOnline ID"
            : note is { Blocks: false } ? note.Text + " (" + note.Code + ")" : null;

        MyComment = snap.MyComment;
        if (!Blocked.Select(BlockedId).SequenceEqual(snap.Blocked.Select(BlockedId)))
        {
            Blocked.Clear();
            foreach (var b in snap.Blocked) Blocked.Add(b);
        }
        HasBlocked = Blocked.Count > 0;

        // CanEdit and CanEditGroups read state that raises nothing itself, so they are raised once
        // per apply.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanEditGroups));

        if (msgsChanged) RefreshConversations();
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(NoFriends));
        OnPropertyChanged(nameof(NoFriendsInList));
        OnPropertyChanged(nameof(NoRequests));
        // Raised last, once all state above reflects the snapshot.
        SnapshotApplied?.Invoke(snap);

        static string BlockedId(PolBlocked x) => $"{x.Index}/{x.Key}/{x.Name}";
    }

    // Settles a requested status against what PlayOnline reports, or gives up on it.
    private void SettleStatus(PolSocialSnapshot snap)
    {
        if (_login.RequestedStatus is { } want)
        {
            // A matching status clears the request; PlayOnline reporting busy keeps it waiting.
            if (!snap.StatusBusy && snap.MyStatus == want)
                _login.RequestedStatus = null;
            else if (!snap.StatusBusy && Now - _login.RequestedAt > HookLimits.StatusRefused)
            {
                _login.RequestedStatus = null;
                PopStatusError(HookFailures.Friends.StatusRefused(PolStatusText.Label(want)));
            }
            else if (Now - _login.RequestedAt > HookLimits.Status)
            {
                _login.RequestedStatus = null;
                PopStatusError(HookFailures.Friends.StatusNoAnswer(PolStatusText.Label(want)));
            }
        }

        // The box stays pending while a request is outstanding or the service reports a status
        // change of its own.
        StatusPending = _login.RequestedStatus.HasValue || snap.StatusBusy;
        // The box follows the snapshot only when nothing is requested, so a pending choice isn't
        // overwritten.
        if (!_login.RequestedStatus.HasValue)
            MyStatusIndex = Array.IndexOf(StatusChoices, snap.MyStatus == PolStatus.AppearOffline ? PolStatus.Online : snap.MyStatus);
    }

    private bool MergeChat(ChatStore chat, PolSocialSnapshot snap)
    {
        // The (name, key) pairs of conversations on screen are passed to the merge along with the
        // notice texts and the viewer's filter.
        var open = Conversations
            .Where(c => c.ConversationVisible && c.Friend != null)
            .Select(c => (c.Friend!.Name, c.Friend.Key))
            .ToList();
        var result = _login.Sync.Merge(chat, snap, _pol.Pid, SendBlockedNote != null, open, NoticeText, _viewer.Filtered);
        // Changed send states redraw conversations at once, apart from the returned change flag.
        if (result.SendsChanged) RefreshConversations();

        // News marked in-game raises no events here.
        foreach (var n in result.News.Where(n => !n.InGame))
        {
            switch (n.Kind)
            {
                case ChatNewsKind.Notice:
                    NoticeReceived?.Invoke(n.From, n.Text);
                    break;
                case ChatNewsKind.GroupInvite:
                    GroupInviteReceived?.Invoke(n.From, n.Mid);
                    break;
                case ChatNewsKind.FriendRequest:
                    FriendRequestReceived?.Invoke(n.From, n.Mid);
                    break;
                default:
                    MessageReceived?.Invoke(n.From, n.Text);
                    break;
            }
        }

        // Acks and read flushes go out in every merge, so ids the merge reports are sent without
        // waiting for another trigger.
        Ack(result.ToAck);
        FlushReads();
        return result.Changed;
    }

    private void Ack(IReadOnlyList<int> mids)
    {
        // A failed ack call hands the ids back to Sync through Unack; with no client process id
        // nothing is sent or unmarked.
        if (mids.Count > 0 && _pol.Pid is { } pid && !SocialRequests.Ack(pid, mids.ToList()))
            _login.Sync.Unack(mids);
    }

    private void AckKept(ChatStore chat)
    {
        // A store replaced by a later Start acks nothing.
        if (_login.Chat == chat) Ack(_login.Sync.TakeKept(chat, _pol.Pid));
    }

    /// <summary>
    /// Flushing first lets the ids kept by the save be acked straight after.
    /// </summary>
    internal void SaveChat()
    {
        var chat = _login.Chat;
        if (chat == null) return;
        chat.Flush();
        AckKept(chat);
    }

    internal void FlushReads()
    {
        // Reads are taken from Sync only while writes are allowed and a client process exists; a
        // failed send requeues them.
        if (WriteBlockedNote == null && _pol.Pid is { } pid)
        {
            var take = _login.Sync.TakeRead();
            if (take.Count > 0 && !SocialRequests.Read(pid, take))
                _login.Sync.RequeueRead(take);
        }
    }

    internal void DeleteStoreFiles(IReadOnlyCollection<ChatEntry> gone)
    {
        // Store files are never deleted while the game runs or without a client process.
        if (gone.Count > 0 && !GameRunning && _pol.Pid is { } pid)
            SocialRequests.DeleteFiles(pid, gone);
    }

    /// <summary>
    /// The first pending write in this order wins; null means none is running.
    /// </summary>
    internal string? PendingWrite() =>
        Messages.Sends.Going ? "Wait for your messages to finish sending first." :
        _login.Edit.Running ? "Wait for your friend list change to finish first." :
        Search.Writing ? "Wait for your friend request to finish first." :
        Groups.Writing ? "Wait for your friend group change to finish first." :
        _login.Picture.Running ? "Wait for your profile picture to finish saving first." :
        StatusPending ? "Wait for your status change to finish first." :
        null;

    internal static readonly TimeSpan GameFeedGrace = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan GameFeedStale = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A keyed row becomes "k:" plus its key; a keyless one "n:" plus its upper-cased name, so
    /// "Bob" and "BOB" share one id.
    /// </summary>
    private static string IdOf(string key, string name)
        => key.Length > 0 ? $"k:{key}" : $"n:{name.ToUpperInvariant()}";

    /// <summary>
    /// Open means selected in the list or shown in a pop-out.
    /// </summary>
    private bool IsOpenConversation(FriendItem f)
        => SelectedFriend is { } selected && selected.Is(f) || PoppedFor(f) is not null;

    // Where a row goes: unread first; a row whose conversation is open stays held in the unread section.
    private (FriendSection, (long, long)) Place(FriendSection home, string key, string name, int unread)
    {
        var held = IdOf(key, name);
        // A sent request stays in its own section even with unread messages; with no chat store
        // the newest unread is (0, 0).
        if (unread > 0 && home != FriendSection.RequestsSent)
            return (FriendSection.Unread, _login.Chat?.NewestUnread(name, key) ?? (0, 0));
        // A held row keeps the newest unread stored when it was held, so its place in the unread
        // section doesn't jump.
        if (home is FriendSection.Online or FriendSection.Offline or FriendSection.Others
            && _login.Held.TryGetValue(held, out var newest))
            return (FriendSection.Unread, newest);
        return (home, (0, 0));
    }

    private void RebuildFriends(PolSocialSnapshot snap)
    {
        // Rows in the unread section whose conversation is open are held, so reading them doesn't
        // move them away.
        foreach (var f in Friends)
            if (f.Section == FriendSection.Unread && IsOpenConversation(f))
                _login.Held[IdOf(f.Key, f.Name)] = f.NewestUnread;
        // Holds whose conversation is no longer open are released before rows are placed.
        foreach (var id in _login.Held.Keys.ToList())
            if (!Friends.Any(f => IdOf(f.Key, f.Name) == id && IsOpenConversation(f)))
                _login.Held.Remove(id);

        var next = snap.Friends.Select(f =>
        {
            // Only online friends whose request isn't pending get a playing line.
            var playing = f.Online && !f.Pending
                ? Playing(f)
                : "";

            var unread = _login.Chat?.UnreadFrom(f.Name, f.Key) ?? 0;
            // Home section: a pending request goes to sent requests, an online friend to online,
            // anyone else to offline, before Place may move it to unread.
            var (section, newest) = Place(f.Pending ? FriendSection.RequestsSent : f.Online ? FriendSection.Online : FriendSection.Offline, f.Key, f.Name, unread);
            // Pending rows show no comment and "Friend request sent" as their status.
            return new FriendItem(f.Name, playing, f.Pending ? "" : _viewer.Filtered(f.Comment),
                f.Pending ? "Friend request sent" : f.Online ? f.StatusLabel : "Offline", f.Online && !f.Pending, f.Row,
                _avatars.ProfilePicture(f.ProfilePictureId), unread, section)
            {
                Key = f.Key,
                Status = f.Status,
                Pending = f.Pending,
                IsMe = f.IsMe,
                Party = PartyOf(f),
                InGame = f.Online && !f.Pending && f.Game is not null,
                NewestUnread = newest,
            };
        }).ToList();

        // Unanswered requests become rows with row -1: kind 14 as a group invitation, kind 1 as a
        // friend request.
        foreach (var m in snap.Messages.Where(m => m.HasBody && m.Mid > 0 && !_login.Answered.Contains(m.Mid)))
        {
            if (m.Kind == 14)
                next.Add(new FriendItem(m.From, "", m.Text.Length > 0 ? _viewer.Filtered(m.Text) : "Group invitation", "", false, -1,
                    _avatars.NoProfilePicture, 0, FriendSection.GroupInvitations)
                { Key = m.FromKey, RequestMid = m.Mid, IsGroupInvite = true });
            else if (m.Kind == 1)
                next.Add(new FriendItem(m.From, "", "Wants to be your friend", "", false, -1, _avatars.NoProfilePicture, 0, FriendSection.FriendRequests)
                { Key = m.FromKey, RequestMid = m.Mid, IsMe = m.IsMe, SenderIgnored = m.Ignored });
        }

        // People who wrote but aren't on the list get "Not on your friend list" rows in the Others
        // section.
        if (_login.Chat != null)
        {
            var friendKeys = next.Where(i => i.Key.Length > 0).Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
            var friendNames = next.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var blockedNames = next.Where(i => i.Key.Length == 0).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (_, entry, ids) in _login.Chat.Writers)
            {
                // A keyed writer is skipped when its key belongs to a row or any of its ids names
                // a row without a key; a keyless writer is skipped when its name matches any row,
                // ignoring case.
                if ((entry.PeerKey.Length > 0 ? friendKeys.Contains(entry.PeerKey) || ids.Any(blockedNames.Contains)
                        : friendNames.Contains(entry.Peer)))
                    continue;
                var unread = _login.Chat.UnreadFrom(entry.Peer, entry.PeerKey);
                var (section, newest) = Place(FriendSection.Others, entry.PeerKey, entry.Peer, unread);
                next.Add(new FriendItem(entry.Peer, "", "Not on your friend list", "", false, -1, _avatars.NoProfilePicture, unread, section)
                { Key = entry.PeerKey, NewestUnread = newest });
            }
        }

        // Sorted by section order, then newest unread first inside the unread section, then by
        // name ignoring case.
        next = next
            .OrderBy(i => i.Section)
            .ThenByDescending(i => i.Section == FriendSection.Unread ? i.NewestUnread : default)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // An unchanged list skips the patch unless something marked the rows dirty.
        if (!_login.FriendsDirty && next.SequenceEqual(Friends))
            return;
        _login.FriendsDirty = false;

        var selected = SelectedFriend;
        var goneOut = new List<PoppedConversation>();
        _rebuilding = true;
        try
        {
            // Rows are patched in place; a replaced row that was selected passes the selection to
            // its new instance.
            CollectionPatch.Patch(Friends, next, SameRow, static (a, b) => a == b, (i, item) =>
            {
                var wasSelected = ReferenceEquals(SelectedFriend, Friends[i]);
                Friends[i] = item;
                if (wasSelected) SelectedFriend = item;
            });
            // If the selected row vanished, the selection moves to the row for the same person, or
            // to null under _settling.
            if (selected != null && !Friends.Contains(SelectedFriend))
            {
                _settling = true;
                try
                {
                    SelectedFriend = Friends.FirstOrDefault(i => i.Is(selected));
                }
                finally
                {
                    _settling = false;
                }
            }

            // Pop-outs take their person's new row; those whose person is gone close only when the
            // snapshot has a loaded friend list.
            foreach (var p in _popped)
            {
                var c = Friends.FirstOrDefault(x => x.Is(p.Friend));
                if (c is not null)
                    p.Update(c);
                else
                {
                    p.Messages.StateChanged();
                    if (snap.FriendsLoaded) goneOut.Add(p);
                }
            }
        }
        finally { _rebuilding = false; }

        // Requests mirrors the unlisted rows, matched by section, request id and person.
        CollectionPatch.Patch(Requests,
            next.Where(i => !IsListed(i)).ToList(),
            static (a, b) => a.Section == b.Section && a.RequestMid == b.RequestMid && a.Is(b), static (a, b) => a == b);
        OnPropertyChanged(nameof(NoRequests));

        // Pop-outs for people no longer on the list close once the list's selection has settled.
        foreach (var p in goneOut)
        {
            _windows.ClosePopOut(p);
            PopOutClosed(p);
        }
        // Group invitations are passed on after Friends is final, then the messages toggle is
        // re-raised.
        Groups.SyncInvites(Friends);
        MessagesToggleChanged();
    }

    // A row moving between the unread, online and offline sections is the same row.
    private static bool SameRow(FriendItem a, FriendItem b)
        => a.Is(b) && (a.Section == b.Section || a.Section switch
        {
            FriendSection.Unread or FriendSection.Online or FriendSection.Offline
                => b.Section is FriendSection.Unread or FriendSection.Online or FriendSection.Offline,
            _ => false,
        });

    /// <summary>
    /// Remembers the last pane friend for the messages toggle, tells the pane conversation, and
    /// releases holds that no longer apply.
    /// </summary>
    private void PaneChanged()
    {
        OnPropertyChanged(nameof(PaneFriend));
        OnPropertyChanged(nameof(HasPane));
        if (PaneFriend is { } pane) _lastPaneFriend = pane;
        MessagesToggleChanged();
        Messages.SelectionChanged(PaneFriend);
        ReleaseHeld();
    }

    private FriendItem? _lastPaneFriend;

    // A held row goes back to its own section once its conversation is no longer open.
    private void ReleaseHeld()
    {
        // During a rebuild RebuildFriends handles holds itself, and with no holds there is nothing
        // to release.
        if (_rebuilding || _login.Held.Count == 0) return;
        // Rebuilds only when at least one held id no longer has an open conversation.
        if (!_login.Held.Keys.Any(id => !Friends.Any(f => IdOf(f.Key, f.Name) == id && IsOpenConversation(f)))) return;
        _login.FriendsDirty = true;
        RebuildFriends();
    }

    // Brings a friend's conversation on screen wherever it is: the pane or its pop-out window.
    public void OpenConversation(FriendItem friend)
    {
        // The current row instance is preferred over the one passed, which may come from an older
        // list.
        var hosted = Friends.FirstOrDefault(i => i.Is(friend)) ?? friend;
        if (PoppedFor(hosted) is { } popped)
        {
            _lastPopped = popped;
            // A popped conversation is shown in its own window rather than the pane.
            _windows.ShowPopOut(this, popped);
            return;
        }

        SelectedFriend = hosted;
        _windows.ShowFriends(this);
    }

    public void PopOut(FriendItem friend)
    {
        var hosted = Friends.FirstOrDefault(i => i.Is(friend)) ?? friend;
        if (PoppedFor(hosted) is { } existing)
        {
            _windows.ShowPopOut(this, existing);
            return;
        }

        // A new pop-out for the current row is added and becomes the last used one.
        var popped = new PoppedConversation(this, hosted);
        _popped.Add(popped);
        _lastPopped = popped;
        // Once the conversation is out, the list itself goes back to nothing selected.
        if (SelectedFriend is { } sel && sel.Is(hosted)) SelectedFriend = null;
        MessagesToggleChanged();
        // The pop-out's conversation is told its friend directly, since it doesn't read the pane.
        popped.Messages.SelectionChanged(hosted);
        _windows.ShowPopOut(this, popped);
    }

    public void PopIn(PoppedConversation popped)
    {
        // A conversation that isn't popped does nothing.
        if (!Detach(popped)) return;
        _windows.ClosePopOut(popped);
        SelectedFriend = Friends.FirstOrDefault(i => i.Is(popped.Friend)) ?? popped.Friend;
        // Raised by hand because the selection may already hold this friend, in which case setting
        // it raises nothing while the pane still changes.
        PaneChanged();
        _windows.ShowFriends(this);
    }

    /// <summary>
    /// The list selection is cleared if it still points at the closed conversation's friend, then
    /// holds are rechecked.
    /// </summary>
    public void PopOutClosed(PoppedConversation popped)
    {
        if (!Detach(popped)) return;
        if (SelectedFriend is { } sel && sel.Is(popped.Friend)) SelectedFriend = null;
        ReleaseHeld();
    }

    private bool Detach(PoppedConversation popped)
    {
        // Returns false when the conversation was not in the list, so callers stop.
        if (!_popped.Remove(popped)) return false;
        if (ReferenceEquals(_lastPopped, popped)) _lastPopped = null;
        MessagesToggleChanged();
        // The conversation is marked hidden and released once it leaves the list.
        popped.Messages.ConversationVisible = false;
        popped.Messages.Release();
        return true;
    }

    public void HidePane() => SelectedFriend = null;

    internal void MarkFriendsDirty() => _login.FriendsDirty = true;

    internal void RebuildFriends() => RebuildFriends(_login.Last);

    /// <summary>
    /// Hidden while a save runs, since EditStatus shows the saving text instead.
    /// </summary>
    public bool EditNoteShown => EditNote.Text.Length > 0 && !EditBusy && !ProfilePictureSaving;

    public bool Saving => EditBusy || ProfilePictureSaving;

    /// <summary>
    /// A friend edit wins over a picture save, which wins over the note text.
    /// </summary>
    public string EditStatus =>
        EditBusy ? "Saving the change to PlayOnline..." :
        ProfilePictureSaving ? "Saving your profile picture to PlayOnline..." :
        EditNote.Text;

    public bool EditStatusShown => Saving || !string.IsNullOrWhiteSpace(EditNote.Text);

    /// <summary>
    /// Friend edits are blocked by the hook's edit area; group edits by any game run or handle
    /// switch.
    /// </summary>
    public bool CanEdit => LoggedIn && !EditBusy && _pol.Pid.HasValue && FriendListBlockedNote == null;

    public bool CanEditGroups => LoggedIn && !EditBusy && _pol.Pid.HasValue && WriteBlockedNote == null;

    [RelayCommand]
    private void DismissEditNote() => EditNote.Clear();

    internal void WriteOrFail(bool written)
    {
        if (written) return;
        // The send failed, so the job is forgotten and the busy state ends with a retry note.
        _login.Edit.Forget();
        EditBusy = false;
        EditNote.Fail("Provenance couldn't send the request to PlayOnline. Try again.");
    }

    /// <summary>
    /// A token is made even when refused; pid is 0 without a client process, and a refusal leaves
    /// everything unchanged.
    /// </summary>
    internal bool BeginEdit(out int pid, out string token, bool followSend = false, bool group = false)
    {
        token = HookFiles.NewToken();
        pid = _pol.Pid ?? 0;
        if (!(group ? CanEditGroups : CanEdit) || pid == 0) return false;
        // With followSend the edit tracker isn't begun here; EditBusy is still set.
        if (!followSend) _login.Edit.Begin(token, HookLimits.FriendEdit, Now);
        EditBusy = true;
        EditNote.Clear();
        return true;
    }

    private void EditFriend(FriendEdit op, int row, string key, string arg = "")
    {
        if (BeginEdit(out var pid, out var token))
            WriteOrFail(SocialRequests.EditFriend(pid, op, token, row, key, arg));
    }

    public void RenameFriend(FriendItem f, string name)
    {
        // Rename needs an accepted friend with a key; the new name is trimmed.
        if (f.IsFriend && !f.Pending && f.Key.Length > 0) EditFriend(FriendEdit.Rename, f.Row, f.Key, name.Trim());
    }

    public void RemoveFriend(FriendItem f)
    {
        // Pending rows may be removed, which deletes a sent request.
        if (f.IsFriend && f.Key.Length > 0) EditFriend(FriendEdit.Delete, f.Row, f.Key);
    }

    // All handles of a person, or one handle only.
    public void IgnoreFriend(FriendItem f, bool allHandles)
    {
        if (f.IsFriend && !f.Pending && f.Key.Length > 0)
            EditFriend(FriendEdit.Ignore, f.Row, f.Key, allHandles ? "1" : "0");
    }

    /// <summary>
    /// Uses the ignore entry's own index and key rather than a friend row.
    /// </summary>
    public void Unignore(PolBlocked b) => EditFriend(FriendEdit.Unignore, b.Index, b.Key);

    public void SetComment(string text)
    {
        if (!BeginEdit(out var pid, out var token)) return;
        WriteOrFail(SocialRequests.SetComment(pid, token, text.Trim()));
    }

    private void ApplyEditState(PolSocialSnapshot snap)
    {
        if (!_login.Edit.Running) return;
        // Settle yields null while still waiting, "saved" on success, or a failure state such as
        // "timeout".
        var fail = _login.Edit.Settle(snap.EditJob.StateFor(_login.Edit.Token), "saved", Now);
        if (fail is null) return;
        EditBusy = false;
        // A successful save clears the busy state without a note.
        if (fail != "saved") EditNote.Fail(EditFailureText(fail));
    }

    private static string EditFailureText(string state) => state switch
    {
        "timeout" => "PlayOnline didn't answer the change.",
        "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
        "failed:ingame" => "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.",
        "failed:pending" => "That person hasn't accepted your friend request yet, so you can only delete it.",
        "failed:self" => "You can't ignore yourself.",
        "failed:friend list changed" or "failed:no such friend" => "Your friend list changed. Try again.",
        "failed:list changed" or "failed:no such entry" => "Your ignore list changed. Try again.",
        "failed:bad name" => "Use 1 to 15 English letters, numbers or symbols.",
        "failed:handle changing" => "Your handle was changing, so nothing was changed. Try again.",
        "failed:reloaded" => "PlayOnline had a newer friend list, so Provenance loaded it instead. Try again.",
        "failed:-7187" => "That person is already on your ignore list.",
        "failed:-516" or "failed:-7188" => "Your ignore list is full (100 people).",
        _ => HookFailures.ChangeRejected(SocialRequests.FailReason(state)),
    };

    public void SaveProfilePicture(int picId)
    {
        // A save already running, a logged-out state or no client process quietly does nothing; a
        // blocked write shows its note.
        if (ProfilePictureSaving) return;
        if (!LoggedIn || _pol.Pid is not { } pid) return;
        if (WriteBlockedNote is { } pictNote) { EditNote.Fail(pictNote); return; }

        var token = _login.Picture.Begin(HookLimits.Picture, Now);
        ProfilePictureSaving = true;
        EditNote.Clear();

        // A sent request returns here and is settled later by ApplyProfilePictureState.
        if (SocialRequests.SetProfilePicture(pid, picId, token)) return;

        _login.Picture.Forget();
        ProfilePictureSaving = false;
        EditNote.Fail("Provenance couldn't send the request to PlayOnline. Try again.");
    }

    private void ApplyProfilePictureState(PolSocialSnapshot snap)
    {
        if (!_login.Picture.Running) return;

        // The job is told whether its turn has come and whether the profile server is busy before
        // it is settled.
        _login.Picture.WaitingTurn(snap.PictureJob.Token, snap.ProfileServerBusy, Now);
        var fail = _login.Picture.Settle(snap.PictureJob.StateFor(_login.Picture.Token), "saved", Now);
        if (fail is null) return;

        // On timeout the outstanding request file is discarded.
        if (fail == "timeout") DiscardRequest("pic");
        ProfilePictureSaving = false;
        if (fail == "saved") return;

        EditNote.Fail(fail switch
        {
            "timeout" => "PlayOnline didn't answer the profile picture change.",
            "failed:handle changing" => "Your handle was changing, so the profile picture wasn't saved. Try again.",
            "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
            _ => HookFailures.Friends.PictureRejected(SocialRequests.FailReason(fail)),
        });
    }

    internal CharacterNames CharacterNames
    {
        get => _characterNames ??= new CharacterNames(null, false);
        // New names drop the lookups built on the old ones and mark the rows dirty so the playing
        // lines redraw.
        set { _characterNames = value; _lookups = null; _login.FriendsDirty = true; }
    }

    /// <summary>
    /// Anonymous characters are skipped by lookups whenever zone search says so.
    /// </summary>
    private CharacterLookups Lookups =>
        _lookups ??= new CharacterLookups(CharacterNames) { Skip = game => ZoneSearch?.IsAnon(game) ?? false };

    /// <summary>
    /// False for an empty key, with no zone search, or when the friend has no game line.
    /// </summary>
    internal bool IsAnonFriend(string friendKey) =>
        friendKey.Length > 0 && ZoneSearch is { } zones &&
        _login.Last.Friends.FirstOrDefault(f => f.Key == friendKey)?.Game is { } game && zones.IsAnon(game);

    internal FriendZoneSearch? ZoneSearch
    {
        get => _zoneSearch;
        set
        {
            // The handler is moved from the old search to the new one, so only the current search
            // triggers rebuilds.
            if (_zoneSearch != null)
                _zoneSearch.Changed -= OnZonesChanged;
            _zoneSearch = value;
            if (value != null)
                value.Changed += OnZonesChanged;
        }
    }

    internal void TickZones()
    {
        // Zones tick only while logged in, and in game only with a live feed.
        if (LoggedIn && (!GameRunning || GameFeedLive))
            ZoneSearch?.Tick(null);
        RefreshZoneTrouble();
    }

    private void RefreshZoneTrouble() => ZoneTrouble = LoggedIn && ZoneSearch?.Troubled == true;

    /// <summary>
    /// Zone changes come from another thread, so the work is posted to the UI; without PostToUi
    /// nothing happens.
    /// </summary>
    private void OnZonesChanged() => PostToUi?.Invoke(() =>
    {
        RefreshZoneTrouble();
        LearnListedNames();
        RebuildFriends();
    });

    // Every online friend's game line carries its character; the character names learn from it.
    private void LearnListedNames()
    {
        if (ZoneSearch is not { } zones) return;
        foreach (var f in _login.Last.Friends)
            if (f.Online && !f.Pending && f.Game is { } game)
                CharacterNames.Learn(game.Character.Key, zones.Name(game));
    }

    private void ApplyCharacters(PolSocialSnapshot snap)
    {
        // The friends are passed only when the snapshot has them loaded; otherwise the tick runs
        // with null.
        if (LoggedIn)
            ZoneSearch?.Tick(snap.FriendsLoaded ? snap.Friends : null);
        RefreshZoneTrouble();
        var lookups = Lookups;
        // The snapshot's character job answer and waiting state are handed to lookups before a new
        // request is chosen.
        lookups.Answer(snap.CharacterJob.Token, snap.CharacterJob.State, snap.Character);
        lookups.Waiting(snap.CharacterJob.Token, snap.ProfileServerBusy, Now);

        if (snap.FriendsLoaded)
            lookups.Seen(snap.Friends);

        // A new character request goes out only outside the game with a client process; a failed
        // send is reported back to lookups.
        if (!GameRunning && _pol.Pid is { } pid && lookups.Next(Now) is { } next &&
            !SocialRequests.RequestCharacter(pid, lookups.Token, next.Character))
            lookups.Failed();
    }

    /// <summary>
    /// Party state is known only for online, non-pending friends with a game line who aren't
    /// anonymous.
    /// </summary>
    private PartyState PartyOf(PolFriend f) =>
        f.Online && !f.Pending && f.Game is { } game && ZoneSearch is { } zones && !zones.IsAnon(game)
            ? zones.Party(game)
            : PartyState.None;

    // The "playing" line of an online friend: character, world and area, or only the world for an anonymous one.
    private string Playing(PolFriend f)
    {
        // Offline, pending or game-less friends show no playing line.
        if (!f.Online || f.Pending || f.Game is not { } game) return "";

        if (ZoneSearch?.IsAnon(game) ?? false)
            return PlayingText.For("", FfxiWorlds.Name(game.World), null).Item1;

        var name = CharacterNames.Get(game.Character.Key)?.Name ?? "";
        // The area from zone search is preferred; otherwise lookups supply the character's zone.
        var area = ZoneSearch?.Area(game) is { } areaId ? FfxiNames.Area(areaId) : null;
        return PlayingText.For(name.Length > 0 ? _viewer.Filtered(name) : "", FfxiWorlds.Name(game.World),
            area ?? Lookups.Zone(game.Character.Key)).Item1;
    }

    public void AddFriend() => _windows.AddFriend(this, null, null);

    internal void ShowProfile(FriendItem f) => _windows.ShowProfile(this, f);

    [RelayCommand]
    public void ToggleProfileEditor()
    {
        // Does nothing in the InGame phase; otherwise closes the editor if shown, else opens it.
        if (_session.Phase == GamePhase.InGame) return;
        if (!_windows.CloseIfShown(SecondWindow.ProfileEditor)) _windows.EditProfile(this);
    }

   public static string IgnoreQuestion(string name) =>
       "PlayOnline will take " + name + " off your friend list, and their messages won't reach you any more. You can stop ignoring them later, but that won't put them back on your friend list. You'd have to send them a new friend request.";

   /// <summary>
   /// The wording adds removal from the friend list when the sender is already on it.
   /// </summary>
   public static string IgnoreRequestQuestion(string name, bool onMyList) => !onMyList
       ? "Add " + name + " to your ignore list? This will decline any pending requests."
       : $"Add {name} to your ignore list? This will remove {name} off your friends list, and decline any pending requests.";

   public static string StopIgnoringQuestion(string name) =>
       "Take " + name + " off your ignore list? Their messages will reach you again. This doesn't add them to your friend list, you'd have to send them a friend request for that.";

    public void AskUnignore(PolBlocked b)
    {
        // Unignores only after the user confirms.
        if (_dialogs.Confirm("Stop ignoring " + b.Name, StopIgnoringQuestion(b.Name), ok: "STOP IGNORING")) Unignore(b);
    }
    internal bool ConfirmDestructive(string title, string body, string ok) =>
        _dialogs.Confirm(title, body, ok: ok, style: ConfirmStyle.Destructive);

    private void DeclineRequest(FriendItem f)
    {
        if (ConfirmDestructive("Decline friend request", "Decline the friend request from " + f.Name + "?", "DECLINE")) Search.AnswerRequest(f, RequestAnswer.Decline);
    }

    private void IgnoreRequest(FriendItem f)
    {
        // Decides the question's wording by whether an accepted friend with the same key is on the
        // list.
        var onList = f.Key.Length > 0 && Friends.Any(x => x.IsFriend && !x.Pending && x.Key == f.Key);
        if (ConfirmDestructive("Ignore " + f.Name, IgnoreRequestQuestion(f.Name, onList), "IGNORE")) Search.AnswerRequest(f, RequestAnswer.Ignore);
    }

    public void AnswerWith(FriendItem f, RequestChoice choice)
    {
        // A blocked state shows the matching note instead of answering.
        if (!(f.IsGroupInvite ? CanEditGroups : CanEdit))
        {
            if ((f.IsGroupInvite ? WriteBlockedNote : FriendListBlockedNote) is { } note) EditNote.Fail(note);
            return;
        }

        // Combinations with no case, such as accepting your own request, do nothing.
        switch (choice)
        {
            case RequestChoice.Accept when f.IsGroupInvite:
                Groups.AnswerInvite(f, true);
                break;
            case RequestChoice.Accept when f.IsRequest && !f.IsMe:
                Search.AnswerRequest(f, RequestAnswer.Accept);
                break;
            case RequestChoice.Decline when f.IsGroupInvite:
                Groups.AnswerInvite(f, false);
                break;
            case RequestChoice.Decline when f.IsRequest:
                DeclineRequest(f);
                break;
            case RequestChoice.Ignore when f.IsRequest && !f.IsMe:
                IgnoreRequest(f);
                break;
            case RequestChoice.Delete when f.Pending && f.IsFriend && f.Key.Length > 0:
                DeleteRequest(f);
                break;
        }
    }

    private void DeleteRequest(FriendItem f)
    {
        if (ConfirmDestructive("Delete friend request", "Delete your friend request to " + f.Name + "? This takes it off your own friend list.", "DELETE")) RemoveFriend(f);
    }

    // What a right-click offers on a friend row: a pending request or invitation is answered,
    // an existing friend gets messages, profile, invites and list edits.
    public IReadOnlyList<MenuAction> FriendMenu(FriendItem f, Action<FriendItem>? openConversation = null)
    {
        // List edits need edit rights on an accepted or pending friend with a key.
        var canEdit = CanEdit && f.IsFriend && f.Key.Length > 0;
        var editTip = FriendListTip;
        // Group invitations and friend requests get only their answer items.
        if (f.IsGroupInvite)
            return
            [
                new MenuAction(AcceptInviteText, CanEditGroups, () => Groups.AnswerInvite(f, true)),
                new MenuAction(DeclineInviteText, CanEditGroups, () => Groups.AnswerInvite(f, false)),
            ];

        if (f.IsRequest)
            return
            [
                new MenuAction(AcceptRequestText, CanEdit && !f.IsMe,
                    () => Search.AnswerRequest(f, RequestAnswer.Accept)) { Tip = editTip },
                new MenuAction(DeclineRequestText, CanEdit,
                    () => DeclineRequest(f)) { Tip = editTip },
                MenuAction.Separator,
                new MenuAction(IgnoreRequestText, CanEdit && !f.IsMe, () => IgnoreRequest(f)) { Tip = editTip },
            ];

        // Rows for people not on the list offer only adding them.
        if (!f.IsFriend && !f.Pending)
            return
            [
                new MenuAction("Add " + f.Name + " as a friend...", CanEdit,
                    () => _windows.AddFriend(this, f.Name, f.Key)) { Tip = editTip },
            ];

        var items = new List<MenuAction>
        {
            new("Send message", f.CanMessage, () =>
            {
                if (openConversation != null)
                    openConversation(f);
                else
                    OpenConversation(f);
            }),
            new("View profile", f.IsFriend && !f.Pending && !GameRunning, () => _windows.ShowProfile(this, f)) { Tip = GameRunning ? "You cannot view others' profiles whilst FINAL FANTASY XI is running." : null },
        };

        // Groups that allow inviting and don't already hold this friend by key.
        var canInvite = Groups.Items.Where(g => g.CanInvite && !g.Members.Any(m => m.Key.Length > 0 && m.Key == f.Key)).ToList();
        if (canInvite.Count > 0 && f.IsFriend && !f.Pending && !f.IsMe)
            items.Add(new MenuAction("Invite into group", CanEditGroups, null) { Items = canInvite.Select(g => new MenuAction(g.Name, CanEditGroups, () => Groups.Invite(g, f))).ToList() });

        items.Add(MenuAction.Separator);
        items.Add(new MenuAction("Rename...", canEdit && !f.Pending, () =>
        {
            // The prompt allows up to 15 characters; an unchanged or cancelled name renames
            // nothing.
            var name = _dialogs.Ask("Rename friend", "Choose a new name for " + f.Name + " on your friend list (up to 15 English letters, numbers or symbols). PlayOnline saves it with your friend list.", f.Name, 15);
            if (name is not null && name.Trim() != f.Name) RenameFriend(f, name);
        }) { Tip = editTip });

        // A request that hasn't been accepted isn't a friend, so it asks about the request instead.
        var removeBody = $"Remove {f.Name} from your PlayOnline friend list? Your saved messages with {f.Name} stay in Provenance.";

        items.Add(new MenuAction(f.Pending ? DeleteRequestText : "Remove from friends...", canEdit, () =>
        {
            if (f.Pending)
            {
                DeleteRequest(f);
                return;
            }

            if (ConfirmDestructive("Remove friend", removeBody, "REMOVE")) RemoveFriend(f);
        }) { Tip = editTip });

        items.Add(new MenuAction(IgnoreRequestText, canEdit && !f.Pending && !f.IsMe, () =>
        {
            var picked = _dialogs.Choose("Ignore " + f.Name, IgnoreQuestion(f.Name), "IGNORE",
                "Ignore this handle only", "Ignore every handle of this PlayOnline ID", style: ConfirmStyle.Destructive);
            // Index 1, the second choice, ignores every handle; a cancelled choice does nothing.
            if (picked is { } pick) IgnoreFriend(f, pick == 1);
        }) { Tip = editTip });
        return items;
    }

    /// <summary>
    /// Switching tabs can mark requests as seen.
    /// </summary>
    partial void OnRequestsTabChanged(bool value) => RefreshUnseen();

    public sealed record StatusItem(PolStatus Status, string Label)
    {
        /// <summary>
        /// The label is what a combo box shows for an item with no template.
        /// </summary>
        public override string ToString() => Label;
    }
}
