/*
 * Edits the logged-in handle's own profile and shows its characters' profiles as cards the user
 * can pick. Each request goes out through SocialRequests with a token from a HookJobWatch, and the
 * answer comes back as a snapshot on the session's SnapshotApplied event, which OnSnapshot matches
 * by token and job state. A one-second timer calls CheckTimeout, which abandons a request that is
 * overdue or whose session has changed. Fill records the loaded values so that Dirty and
 * ChangedFields can compare edits against them. Save sends only the changed fields and, when the
 * handle name changed too, follows a confirmed save with a separate rename. Character cards keep
 * their own watch, token and process id, so a card read does not share state with a handle job.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.PolFormat;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>The handle's profile and its characters' profiles, and profile editing.</summary>
public sealed partial class EditProfileViewModel : ObservableObject, IDisposable
{
    /// <summary>What the open PlayOnline session is doing with the profile.</summary>
    private enum Job { None, Load, Save, Rename }

    private readonly ISocialSession _social;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Ticks only while a handle job runs: Start starts it, EndJob stops it, and each tick calls
    /// CheckTimeout.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HookJobWatch _watch = new();
    /// <summary>
    /// None means no handle request is pending; OnSnapshot then ignores snapshots and CheckTimeout
    /// stops the timer.
    /// </summary>
    private Job _job;
    /// <summary>
    /// The session process id captured by Start; CheckTimeout abandons the job once the session's
    /// id differs, and Abandon and Dispose use it to discard the response file, skipping the
    /// discard when it is 0.
    /// </summary>
    private int _pid;

    /// <summary>
    /// Fill replaces this with the viewer's text; a stored mail equal to it is read as empty, and
    /// clearing the mail box sends it back as the new value.
    /// </summary>
    private string _noMail = "No Mail address";
    private string _savedHandle = "";
    private PrivacyLevel _savedLevel;
    /// <summary>
    /// The key of the last loaded profile, passed to RenameHandle.
    /// </summary>
    private string _loadedKey = "";
    private string _savedMail = "";
    /// <summary>
    /// Numeric field values as last loaded or saved, keyed by field name; z_mail is kept in
    /// _savedMail instead, and a missing key reads as 0.
    /// </summary>
    private readonly Dictionary<string, long> _saved = new();
    /// <summary>True when a save that finishes should rename the handle too.</summary>
    private bool _renameAfterSave;

    public ObservableCollection<ProfileCard> Cards { get; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHandleCard), nameof(IsXiCard))]
    private ProfileCard _selectedCard;
    /// <summary>True while character profiles arrive from PlayOnline. Cards and the footer status stay available meanwhile.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSelectCard))]
    private bool _cardLoading;
    /// <summary>A card read keeps its own job, so it can finish after the handle has been saved.</summary>
    private readonly HookJobWatch _cardWatch = new();
    /// <summary>
    /// The card whose read is pending, the card to return to if that profile turns out hidden, and
    /// the process id used to discard its response on timeout or Dispose.
    /// </summary>
    private ProfileCard _cardAsking, _cardFrom;
    private int _cardPid;
    public StatusLine CardNote { get; } = new();

    /// <summary>The account-card pictures, the same downloads the top-left card uses.</summary>
    public ImageSource Avatar => _social.Avatar;
    /// <summary>True while a new account-card picture is on its way.</summary>
    public bool ProfilePictureSaving => _social.ProfilePictureSaving;
    /// <summary>Chooses and uploads an account-card picture.</summary>
    public ICommand ChangeProfilePictureCommand => _social.ChangeProfilePictureCommand;

    /// <summary>True while the handle card is selected, which shows the handle page (visibility, the handle name, Hid).</summary>
    public bool IsHandleCard => SelectedCard.IsHandle;
    /// <summary>True while a character card is selected, which shows that character's own profile.</summary>
    public bool IsXiCard => !SelectedCard.IsHandle;
    /// <summary>
    /// Both a handle job and a card read lock card selection, so only one selection change can be
    /// in flight at a time.
    /// </summary>
    public bool CanSelectCard => !Busy && !CardLoading;

    [RelayCommand]
    private void SelectCard(ProfileCard card)
    {
        // Picking the card that is already selected only retries it, and only when its last read
        // failed.
        if (card == null || !CanSelectCard || (card == SelectedCard && !card.ReadFailed)) return;
        // Switching from the handle card to a character makes the handle card the fallback;
        // retrying a failed card reuses the fallback from its earlier attempt, or the card itself
        // if none was recorded.
        var from = card != SelectedCard ? SelectedCard : _cardFrom ?? card;
        SelectedCard.IsSelected = false;
        card.IsSelected = true;
        SelectedCard = card;
        // Only an error note is cleared, so a success note such as the save confirmation stays
        // when switching cards.
        if (Note.IsError) Note.Clear();
        CardNote.Clear();
        if (card.Character != null) ShowCharacter(card, from);
    }

    /// <summary>Shows a picked character's own profile, against that character rather than the handle.</summary>
    private void ShowCharacter(ProfileCard card, ProfileCard from)
    {
        card.ReadFailed = false;
        // A profile already read in this session is shown straight from the session's cache, with
        // no request.
        if (_social.OwnCharacterProfiles.TryGetValue(card.Character!.Key, out var have))
        {
            ShowRows(card, have);
            return;
        }
        card.Rows.Clear();
        // When writes are blocked, or there is no session, the card is marked failed so clicking
        // it again retries.
        if (_social.WriteBlockedNote is { } blocked) { CardNote.Show(blocked); card.ReadFailed = true; return; }
        if (_social.Session.Pid is not { } pid) { CardNote.Fail("Your PlayOnline session ended, so the request stopped."); card.ReadFailed = true; return; }
        // The card read gets its own token from _cardWatch, separate from the handle job's _watch
        // token.
        var token = _cardWatch.Begin(HookLimits.FfxiProfile, _social.Now);
        (_cardAsking, _cardFrom, _cardPid) = (card, from, pid);
        CardLoading = true;
        CardNote.Show(_social.Viewer.Text(19074, "Retrieving profile data..."));
        // If the request cannot be sent, the read ends at once; otherwise OnCardSnapshot ends it
        // when an answer settles.
        if (!SocialRequests.RequestMyFfxiProfile(pid, token, card.Character.Key, card.Character.Slot))
        {
            EndCardRead();
            card.ReadFailed = true;
            CardNote.Fail("Provenance couldn't send the request to PlayOnline. Try again.");
        }
    }

    /// <summary>
    /// Forgetting the watch makes OnCardSnapshot ignore later snapshots; _cardFrom and _cardPid are
    /// left as they are.
    /// </summary>
    private void EndCardRead()
    {
        _cardWatch.Forget();
        _cardAsking = null;
        CardLoading = false;
    }

    /// <summary>Fills a character card's rows from its profile. Used both after loading, and when a handle that is already read shows the same character again.</summary>
    private void ShowRows(ProfileCard card, PolFfxiProfile r)
    {
        // Replaces the rows rather than appending, so re-showing a cached profile does not
        // duplicate them.
        card.Rows.Clear();
        foreach (var (label, text, flag) in FfxiProfileText.Rows(r, _social.Viewer.Text(19059, "Private"), NotSet, _social.Viewer.Filtered))
            card.Rows.Add(new FriendProfileViewModel.RowItem(label, text, null, NationEmblems.Image(flag)));
    }

    private void OnCardSnapshot(PolSocialSnapshot snap)
    {
        // Only a running card read with a pending card reacts; every other snapshot passes through
        // untouched.
        if (!_cardWatch.Running || _cardAsking is not { } awaiting) return;
        var job = snap.FfxiProfileJob;
        _cardWatch.WaitingTurn(job.Token, snap.ProfileServerBusy, _social.Now);
        // The state counts only when the token is this read's, and a "done" state counts only once
        // profile data has arrived; otherwise null is passed to Settle and the read keeps waiting,
        // e.g. token matches, state "done", FfxiProfile null gives null.
        string? mine = job.Token == _cardWatch.Token && (job.State != "done" || snap.FfxiProfile != null) ? job.State : null;
        // Cancellation is folded into the failed: form so the message switch below handles it.
        if (mine == "cancelled") mine = "failed:cancelled";
        if (_cardWatch.Settle(mine, "done", _social.Now) is not { } outcome) return;
        // A timed-out read leaves its response file behind, so it is discarded for the process id
        // the read was sent with.
        if (outcome == "timeout") HookFiles.Discard(_cardPid, "myffxiprofile");
        // The fallback card and the pending card are read before EndCardRead clears the pending
        // one.
        var from = _cardFrom;
        EndCardRead();
        // An answer for a character other than the one asked about is turned into a failure rather
        // than shown on the wrong card.
        if (outcome == "done" && snap.FfxiProfile!.Character != awaiting.Character!.Id) outcome = "failed:no character";
        if (outcome == "done")
        {
            var got = snap.FfxiProfile!;
            CardNote.Clear();
            // Cached by character key, so picking this card again uses ShowCharacter's cache path.
            _social.OwnCharacterProfiles[awaiting.Character!.Key] = got;
            // The profile's name replaces the card title only when the card had no name of its own
            // and the name is shown.
            if (awaiting.Character.Name.Length == 0 && got.NameState == ProfileFieldState.Shown && got.Name.Length > 0)
                awaiting.Title = _social.Viewer.Filtered(got.Name);
            ShowRows(awaiting, got);
            return;
        }
        // The character hid its profile. Go back to somewhere that can answer rather than a dead page.
        awaiting.ReadFailed = true;
        // A hidden profile with a fallback card puts the selection back on that card and clears
        // the failed mark, so the user is told by dialog instead of being left on an empty page.
        if (outcome == "failed:hidden" && from is not null)
        {
            awaiting.ReadFailed = false;
            awaiting.IsSelected = false;
            from.IsSelected = true;
            SelectedCard = from;
            CardNote.Clear();
            _dialogs.Info("PlayOnline profile", _social.Viewer.Text(19126, "Selected profile is hidden."));
            return;
        }
        // The second argument is false only for "failed:no profile"; every other outcome gets
        // true.
        CardNote.Set(outcome switch
        {
            "failed:no profile" => _social.Viewer.Text(19075, "No profile data found."),
            "failed:cancelled" => "Logging out or starting FINAL FANTASY XI stopped the request.",
            "failed:no character" or "failed:not loaded" => "Provenance couldn't find that character. Open your profile again.",
            _ => FriendProfileViewModel.ProfileFailText(outcome),
        }, outcome != "failed:no profile");
    }

    /// <summary>
    /// Read once in the constructor and used as the label for code 0 in every choice list and pick.
    /// </summary>
    public string NotSet { get; }

    /// <summary>
    /// A validation problem takes the footer except while busy; otherwise the footer shows Note.
    /// </summary>
    public string FooterText => !Busy && Problem.Length > 0 ? Problem : Note.Text;
    public bool FooterIsError => (!Busy && Problem.Length > 0) || Note.IsError;
    /// <summary>The fields are read-only while the profile loads, and again while a save is in flight, so nothing can clash with the response.</summary>
    public bool CanEditFields => IsLoaded && !Busy;
    /// <summary>
    /// Retry is offered only after a failed load, while idle, and before any profile has been
    /// filled.
    /// </summary>
    public bool CanRetryLoad => !Busy && Note.IsError && !IsLoaded;
    [RelayCommand]
    private void RetryLoad() => Load();

    public StatusLine Note { get; } = new();
    public IReadOnlyList<Choice<PrivacyLevel>> VisibilityChoices { get; } =
    [
        new(PrivacyLevel.Public, "Everyone on PlayOnline"),
        new(PrivacyLevel.Friends, "Friends only"),
        new(PrivacyLevel.Private, "Nobody (private)"),
    ];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VisibilityHelp))] private PrivacyLevel _level;
    [ObservableProperty] private string _handleName = "";
    [ObservableProperty] private string _hid;
    [ObservableProperty] private string _mail = "";
    [ObservableProperty] private string _ageText = "";
    [ObservableProperty] private bool _approximateAge;
    /// <summary>
    /// The choice lists start empty and are built from the loaded profile's tables in Fill.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Choice<long>> _sexChoices = [];
    [ObservableProperty] private long _sex;
    [ObservableProperty] private IReadOnlyList<Choice<long>> _jobChoices = [];
    [ObservableProperty] private long _job1;
    [ObservableProperty] private CascadePick _location;
    [ObservableProperty] private IReadOnlyList<Choice<long>> _languageChoices = [];
    [ObservableProperty] private long _lang0, _lang1, _lang2;
    [ObservableProperty] private CascadePick _interest1, _interest2, _interest3;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditFields), nameof(CanRetryLoad))]
    private bool _isLoaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditFields), nameof(FooterText), nameof(FooterIsError), nameof(CanRetryLoad), nameof(CanSelectCard)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _busy;
    /// <summary>
    /// Set only for a load, which lets Saving tell a save or rename apart from a load.
    /// </summary>
    [ObservableProperty] private bool _loadingProfile;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _hasChanges;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FooterText), nameof(FooterIsError))]
    private string _problem = "";
    /// <summary>
    /// Recomputed whenever Level changes, through NotifyPropertyChangedFor on _level.
    /// </summary>
    public string VisibilityHelp => HelpFor(Level);

    private string HelpFor(PrivacyLevel level) => level switch
    {
        PrivacyLevel.Public => _social.Viewer.Text(11359, "Show profile to all PlayOnline members."),
        PrivacyLevel.Friends => _social.Viewer.Text(11360, "Show profile to friends and group friends only."),
        PrivacyLevel.Private => _social.Viewer.Text(11361, "Hide profile from all PlayOnline members."),
        _ => "",
    };

    /// <summary>
    /// Each editable field funnels into Dirty; the location and interest picks reach it through
    /// their Changed events, wired in Fill.
    /// </summary>
    partial void OnLevelChanged(PrivacyLevel value) => Dirty();
    partial void OnHandleNameChanged(string value) => Dirty();
    partial void OnMailChanged(string value) => Dirty();
    partial void OnAgeTextChanged(string value) => Dirty();
    partial void OnApproximateAgeChanged(bool value) => Dirty();
    partial void OnSexChanged(long value) => Dirty();
    partial void OnJob1Changed(long value) => Dirty();
    partial void OnLang0Changed(long value) => Dirty();
    partial void OnLang1Changed(long value) => Dirty();
    partial void OnLang2Changed(long value) => Dirty();

    private void Dirty()
    {
        // Ignored while Fill is setting values and before any load, so filling the fields never
        // marks them changed.
        if (_loadingValues || !IsLoaded) return;
        Problem = Check();
        // The handle counts as changed when any numeric field or the mail differs, the level
        // differs, or the trimmed name differs from the saved one.
        _handleChanges = ChangedFields().Count > 0 || Level != _savedLevel || HandleChanged;
        _handleCard.HasChanges = _handleChanges;
        HasChanges = _handleChanges;
        SaveCommand.NotifyCanExecuteChanged();
        // Editing clears a success note but leaves error notes and the note of a running job.
        if (!Busy && !Note.IsError) Note.Clear();
    }

    private bool HandleChanged => HandleName.Trim() != _savedHandle;

    /// <summary>Checks a handle name, trimmed, the way POL sanitises one rather than the way the control will accept (POL-PROTOCOL.md "Sanitising a handle name").</summary>
    private string Check()
    {
        // Rules run in order and the first failure's text is returned; an empty string means
        // valid, which CanSave requires.
        var name = HandleName.Trim();
        if (name.Length == 0) return "Enter a handle name.";
        // The limit applies after trimming, so surrounding spaces do not count towards the 15.
        if (name.Length > 15) return "A handle name can be 15 characters at most.";
        // Only printable ASCII, 0x20 to 0x7E, is allowed; for example a name with "ë" is refused.
        if (name.Any(c => c < 0x20 || c > 0x7e)) return "A handle name can only use English letters, numbers and symbols.";
        var age = AgeText.Trim();
        if (age.Length > 0)
        {
            // The digit check runs first, so int.Parse cannot throw: "0" is refused, "12a" is
            // refused, "007" passes as 7, "1000" is refused for length.
            if (!age.All(char.IsAsciiDigit) || age.Length > 3 || int.Parse(age, System.Globalization.CultureInfo.InvariantCulture) < 1)
                return "Age is a number from 1 to 999.";
        }
        if (Mail.Trim().Length > 319) return "The mail address is too long.";
        // Text that still equals the saved mail passes even when it contains "***"; only a changed
        // address is refused with it.
        if (Mail.Trim() != _savedMail && Mail.Contains("***")) return "Type your whole mail address to change it.";
        // 0 is no language at all, so repeating it is fine. Anything else twice is refused.
        var languages = new[] { Lang0, Lang1, Lang2 }.Where(x => x != 0).ToList();
        // Example: languages 3, 0, 3 leave [3, 3], which has one distinct value, so it is refused;
        // 0, 0, 5 passes.
        if (languages.Count != languages.Distinct().Count()) return "Choose each language once.";
        // An area below the country level is a choice POL keeps, but its saved field is then zero and the detail is left out of
        // what it writes, so a half-chosen area is refused here rather than quietly kept as nothing.
        if (Location is { Code: null } location)
            return location.Mid != null ? "Choose the area of your location." : "Choose the country and area of your location.";
        // Each interest pick left partly chosen, with no code yet, is refused by its number.
        foreach (var (pick, number) in new[] { (Interest1, 1), (Interest2, 2), (Interest3, 3) })
            if (pick is { Code: null }) return $"Choose an item for interest {number}.";
        return "";
    }

    /// <summary>The fields that differ from what was sent. Saving sends only these, the same as the control (POL-PROTOCOL.md "Sending a save").</summary>
    private List<KeyValuePair<string, string>> ChangedFields()
    {
        // Empty or invalid age text leaves age at 0; Check refuses invalid text before a save can
        // run.
        int.TryParse(AgeText.Trim(), out var age);
        // A pick with no code, or one not created yet, gives a null Wire, and that field is
        // skipped below.
        var current = new (string Key, long? Wire)[]
        {
            ("z_age", age), ("z_age_f", ApproximateAge ? 1 : 0),
            ("z_sex", Sex), ("z_job", Job1), ("z_area", Location?.Code),
            ("z_lang0", Lang0), ("z_lang1", Lang1), ("z_lang2", Lang2),
            ("z_fav0", Interest1?.Code), ("z_fav1", Interest2?.Code), ("z_fav2", Interest3?.Code),
        };
        var changed = new List<KeyValuePair<string, string>>();
        foreach (var (key, wire) in current)
            if (wire is { } value && (_saved.GetValueOrDefault(key) != value)) changed.Add(new(key, value.ToString()));
        var mail = Mail.Trim();
        // Mail is compared trimmed, and clearing it sends the no-mail text instead of an empty
        // value.
        if (mail != _savedMail) changed.Add(new("z_mail", mail.Length == 0 ? _noMail : mail));
        return changed;
    }

    public void Load()
    {
        // Ready reports its own failure into Note, so Load just returns.
        if (!Ready(out var pid)) return;
        Start(Job.Load);
        if (!SocialRequests.RequestMyProfile(pid, _watch.Token)) Fail("Provenance couldn't send the request to PlayOnline. Try again.");
    }

    /// <summary>
    /// With gameFirst the write block is checked before the session, otherwise after it, which
    /// decides which message wins when both apply; pid is 0 whenever it returns false.
    /// </summary>
    private bool Ready(out int pid, bool gameFirst = false)
    {
        pid = 0;
        if (gameFirst && Waiting()) return false;
        if (_social.Session.Pid is not { } value) { Fail("Log in to edit your profile."); return false; }
        pid = value;
        return gameFirst || !Waiting();
    }

    /// <summary>True writes PlayOnline already owns; ending the session clears it.</summary>
    private bool Waiting()
    {
        // Fails the job with the blocking note, leaving the session's own note text to explain
        // why.
        if (_social.WriteBlockedNote is not { } blocked) return false;
        Fail(blocked);
        return true;
    }

    /// <summary>
    /// Must run before a request is sent, since the request carries the token that _watch.Begin
    /// creates; the rename has its own time limit.
    /// </summary>
    private void Start(Job job, string note = "")
    {
        _job = job;
        _watch.Begin(job == Job.Rename ? HookLimits.MyProfileRename : HookLimits.MyProfile, _social.Now);
        // Stays 0 when there is no session, and CheckTimeout then abandons at the next tick
        // because the ids differ only if a session appears.
        _pid = _social.Session.Pid.GetValueOrDefault();
        LoadingProfile = job == Job.Load;
        Busy = true;
        Note.Show(note);
        _timer.Start();
    }

    /// <summary>
    /// Resets every handle job flag; Busy going false re-enables editing, card selection and the
    /// Save command.
    /// </summary>
    private void EndJob()
    {
        _timer.Stop();
        _job = Job.None;
        _watch.Forget();
        LoadingProfile = false;
        Busy = false;
    }

    /// <summary>
    /// Clears the pending rename so a failed save never goes on to rename the handle.
    /// </summary>
    private void Fail(string text)
    {
        _renameAfterSave = false;
        EndJob();
        Note.Fail(text);
    }

    /// <summary>The job's response file extension.</summary>
    private string? JobExt => _job switch
    {
        Job.Load => "myprofile",
        Job.Save => "saveprofile",
        Job.Rename => "rename",
        _ => null,
    };

    /// <summary>
    /// Discards the response file that a late answer would leave, then fails like any other error.
    /// </summary>
    private void Abandon(string text)
    {
        // JobExt is read before Fail, since Fail resets the job to None and JobExt would then be
        // null.
        if (JobExt is { } ext && _pid != 0) HookFiles.Discard(_pid, ext);
        Fail(text);
    }

    /// <summary>Timeouts and PlayOnline ending are checked rather than simulated, the way the friend list's are (POL-PROTOCOL.md "Abandoning a request", Standard Library.md 19070).</summary>
    internal void CheckTimeout()
    {
        // The timer can tick once after a job ends, so it stops itself here.
        if (_job == Job.None) { _timer.Stop(); return; }
        // A missing session (null) also differs from the captured id and abandons the job.
        if (_social.Session.Pid != _pid) { Abandon("Your PlayOnline session ended, so the request stopped."); return; }
        if (_watch.Overdue(_social.Now)) Abandon(_job == Job.Load
            ? "PlayOnline didn't answer, so your profile couldn't be loaded."
            : "PlayOnline didn't confirm the save. Open your profile again to see what it kept.");
    }

    /// <summary>
    /// Rebuilds choice lists and picks first, then the saved values, then sets the fields under
    /// _loadingValues so Dirty stays quiet; IsLoaded and a final Dirty follow.
    /// </summary>
    private void Fill(MyProfile p)
    {
        _loadedKey = p.Key;
        _loadingValues = true;
        try
        {
            _noMail = _social.Viewer.Text(19071, "No Mail address");
            // The three pick boxes are POL's one shared list, so it is worth saying where each pick belongs.
            SexChoices = Choices("z_sex");
            JobChoices = Choices("z_job");
            LanguageChoices = Choices("z_lang0");
            Location = new CascadePick(Tables("z_area"), levels: 3, NotSet);
            Interest1 = new CascadePick(Tables("z_fav0"), levels: 2, NotSet);
            Interest2 = new CascadePick(Tables("z_fav0"), levels: 2, NotSet);
            Interest3 = new CascadePick(Tables("z_fav0"), levels: 2, NotSet);
            // New picks get new Dirty handlers on every load; the replaced picks keep theirs, but
            // Dirty ignores them while _loadingValues is set.
            foreach (var pick in new[] { Location, Interest1, Interest2, Interest3 }) pick.Changed += Dirty;
            _saved.Clear();
            // Every numeric field is recorded, including ones with no control here, so
            // ChangedFields compares against the full loaded set.
            foreach (var (key, field) in p.Fields)
                if (key != "z_mail") _saved[key] = field.Value;
            // A value with no entry in the shipped table is kept as one the control can show back, the way POL's own box would.
            Sex = Fit(SexChoices, _saved.GetValueOrDefault("z_sex"), v => SexChoices = v);
            Job1 = Fit(JobChoices, _saved.GetValueOrDefault("z_job"), v => JobChoices = v);
            Lang0 = Fit(LanguageChoices, _saved.GetValueOrDefault("z_lang0"), v => LanguageChoices = v);
            Lang1 = Fit(LanguageChoices, _saved.GetValueOrDefault("z_lang1"), v => LanguageChoices = v);
            Lang2 = Fit(LanguageChoices, _saved.GetValueOrDefault("z_lang2"), v => LanguageChoices = v);
            Location!.Set(_saved.GetValueOrDefault("z_area"));
            Interest1.Set(_saved.GetValueOrDefault("z_fav0"));
            Interest2.Set(_saved.GetValueOrDefault("z_fav1"));
            Interest3.Set(_saved.GetValueOrDefault("z_fav2"));
            // A saved age of 0 is shown as an empty box.
            AgeText = _saved.GetValueOrDefault("z_age") > 0 ? _saved!["z_age"].ToString() : "";
            ApproximateAge = _saved.GetValueOrDefault("z_age_f") != 0;
            var mail = p.Fields.TryGetValue("z_mail", out var mailField) ? mailField.Text.Trim() : "";
            // The stored no-mail text is shown as empty so it is not sent back as an address.
            _savedMail = mail == _noMail ? "" : mail;
            Mail = _savedMail;
            // A level outside Private..Public becomes None, which has no help text and matches
            // none of the visibility choices.
            Level = _savedLevel = p.Level is >= PrivacyLevel.Private and <= PrivacyLevel.Public ? p.Level : PrivacyLevel.None;
            _savedHandle = p.Handle.Trim();
            HandleName = _savedHandle;
            // Null when there is no Hid value.
            Hid = p.Hid.Length > 0 ? "H-ID " + p.Hid : null;
            _handleCard.Title = _savedHandle;
            FillCards(p.Characters);
        }
        finally { _loadingValues = false; }
        // Set after the finally block so the closing Dirty runs with loading finished and computes
        // the initial flags, normally no changes.
        IsLoaded = true;
        Dirty();

        IReadOnlyList<MyProfileChoice> Tables(string name) =>
            p.Tables.TryGetValue(name, out var table) ? table : Array.Empty<MyProfileChoice>();

        // Code 0 is always the first entry, labelled NotSet; each table row is labelled with its
        // last part, trimmed.
        List<Choice<long>> Choices(string name)
        {
            var list = new List<Choice<long>> { new(0, NotSet) };
            list.AddRange(Tables(name).Select(r => new Choice<long>(r.Code, r.Parts.LastOrDefault()?.Trim() ?? "")));
            return list;
        }

        // A saved code missing from the table is appended with the NotSet label so the box can
        // still show it; for example, a saved sex 9 with a table of 1 and 2 adds (9, NotSet).
        long Fit(IReadOnlyList<Choice<long>> list, long value, Action<IReadOnlyList<Choice<long>>> set)
        {
            if (value != 0 && list.All(c => c.Code != value))
                set(list.Append(new Choice<long>(value, NotSet)).ToList());
            return value;
        }
    }

    /// <summary>One card per character. POL sends each row, but each must be chosen by hand before its profile opens; the handle's own friend list hasn't got that far, so only the names are here.</summary>
    private void FillCards(IReadOnlyList<MyProfileCharacter> characters)
    {
        // Ends any pending card read and clears its note, since the cards it belongs to are about
        // to be replaced.
        EndCardRead();
        CardNote.Clear();
        // Only character cards are removed; the handle card stays first, and the selection moves
        // to it if a character was selected.
        foreach (var card in Cards.Where(c => !c.IsHandle).ToList()) Cards.Remove(card);
        if (!SelectedCard.IsHandle)
        {
            SelectedCard.IsSelected = false;
            _handleCard.IsSelected = true;
            SelectedCard = _handleCard;
        }
        // A character with no name gets the title "Content ID", which OnCardSnapshot may later
        // replace with the profile's name.
        foreach (var character in characters)
            Cards.Add(new ProfileCard(character) { Title = character.Name.Length > 0 ? character.Name : "Content ID", Subtitle = character.WorldName ?? "" });
    }

    /// <summary>
    /// Also the Save command's CanExecute; Busy and HasChanges notify it when they change.
    /// </summary>
    private bool CanSave() => IsLoaded && !Busy && HasChanges && Problem.Length == 0;

    /// <summary>A save or rename is under way. Loading the profile is not; its window has nothing of yours to lose.</summary>
    internal bool Saving => Busy && !LoadingProfile;
    /// <summary>
    /// True for a running save or rename or for edits not yet saved; a running load alone does not
    /// count.
    /// </summary>
    internal bool HasUnsavedWork => Saving || HasChanges;

    /// <summary>False asks first, the same way the friend window does. A load has nothing to lose.</summary>
    internal bool ConfirmClose()
    {
        if (Saving)
            return _dialogs.Confirm("Saving your profile",
                "Your changes are on their way to PlayOnline. Close anyway? The save might not finish.", "CLOSE", ConfirmStyle.Destructive);
        return !HasChanges || _dialogs.Confirm("Unsaved profile changes",
            "Close without saving your changes?", "DISCARD", ConfirmStyle.Destructive);
    }

    /// <summary>
    /// The action text appears in the message and, upper-cased, on the button; for example, "Log
    /// out" gives "LOG OUT".
    /// </summary>
    internal bool ConfirmDrop(string action) => !HasUnsavedWork || _dialogs.Confirm("Unsaved profile changes",
        $"You haven't saved your profile changes. {action} anyway? They'll be lost.", action.ToUpperInvariant(), ConfirmStyle.Destructive);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Passing true checks the write block before the session.
        if (!Ready(out var pid, true)) return;
        // A rename is confirmed first; declining it cancels the whole save, including other
        // changes.
        if (_handleChanges && HandleChanged && !_dialogs.Confirm("Rename your handle",
                $"Friends will see {HandleName.Trim()} instead of {_savedHandle} the next time their friend list loads. You can rename it again later.", "RENAME"))
            return;
        var fields = ChangedFields();
        // Remembered so that OnSnapshot can follow a confirmed save with the rename.
        _renameAfterSave = HandleChanged;
        // When only the handle name changed, the save is skipped and the rename starts at once.
        if (fields.Count == 0 && Level == _savedLevel)
        {
            StartRename(pid);
            return;
        }
        Start(Job.Save, "Saving your profile...");
        // The mail argument is the no-mail text only when the save clears the mail, otherwise
        // empty.
        var mail = fields.Any(f => f.Key == "z_mail" && f.Value == _noMail) ? _noMail : "";
        // The level is passed only when it changed, otherwise None.
        var onlyRename = Level != _savedLevel ? Level : PrivacyLevel.None;
        if (!SocialRequests.SaveMyProfile(pid, _watch.Token, onlyRename, fields, mail))
            Fail("Provenance couldn't send the request to PlayOnline. Try again.");
    }

    /// <summary>Changes the handle itself, after the rest of the profile has been answered.</summary>
    private void StartRename(int pid)
    {
        // Cleared first so a later snapshot for this rename cannot start another one.
        _renameAfterSave = false;
        Start(Job.Rename, "Renaming your handle...");
        // The rename is tied to the key of the profile that was loaded.
        if (!SocialRequests.RenameHandle(pid, _watch.Token, HandleName.Trim(), _loadedKey))
            Fail("Provenance couldn't send the request to PlayOnline. Try again.");
    }

    private void OnSnapshot(PolSocialSnapshot snap)
    {
        // Every snapshot goes to the card read first, whatever the handle job is doing.
        OnCardSnapshot(snap);
        var job = snap.MeJob;
        // WaitingTurn is fed before the guards, so the watch sees the server's busy state even for
        // snapshots it then ignores.
        _watch.WaitingTurn(job.Token, snap.ProfileServerBusy, _social.Now);
        // Snapshots for another token, or arriving after the job ended, are ignored.
        if (_job == Job.None || !_watch.Running || job.Token != _watch.Token) return;
        var state = job.State;
        if (state.StartsWith("failed", StringComparison.Ordinal) || state == "cancelled")
        {
            var was = _job;
            var text = FailText(was, state);
            Fail(text);
            // Saving keeps the window's unsaved changes, so a window that has closed by now needs the failure asking about.
            if (was is Job.Save or Job.Rename && state != "cancelled") _dialogs.Error("Not saved", text);
            return;
        }
        switch (_job)
        {
            case Job.Load when state == "ready":
            {
                // The response must carry this job's token, so a stale file from an earlier
                // request is refused.
                if (MyProfile.TryRead(_pid) is not { } profile || profile.Token != _watch.Token)
                { Fail("Provenance couldn't read the profile PlayOnline sent."); return; }
                EndJob();
                Note.Clear();
                Fill(profile);
                break;
            }
            case Job.Save when state == "saved":
                // The edits have not changed since the request, so ChangedFields still lists
                // exactly what was sent, and those values become the new saved state.
                foreach (var (key, value) in ChangedFields())
                    if (key == "z_mail") _savedMail = Mail.Trim();
                    else if (long.TryParse(value, out var n)) _saved[key] = n;
                _savedLevel = Level;
                // A rename is skipped when the game is running, and the save is still reported as
                // done.
                if (_renameAfterSave && _social.GameRunning)
                {
                    _renameAfterSave = false;
                    Done("Your profile is saved. Your handle wasn't renamed because FINAL FANTASY XI started.");
                }
                else if (_renameAfterSave) StartRename(_pid);
                else Done("Your profile is saved.");
                // A follow-up rename reuses this job's process id, and Start gives it a fresh
                // token and time limit.
                break;
            case Job.Rename when state == "saved":
                // The saved and displayed handle are updated only after the rename is confirmed.
                _savedHandle = HandleName.Trim();
                _handleCard.Title = _savedHandle;
                Done("Your profile is saved.");
                break;
        }
    }

    private void Done(string text)
    {
        EndJob();
        // Called after EndJob, so Dirty compares against the updated saved values and HasChanges
        // normally falls to false.
        Dirty();
        Note.Show(text);
    }

    /// <summary>
    /// Known states map to fixed messages; anything else gets the job's own failure text with Why's
    /// detail appended.
    /// </summary>
    private static string FailText(Job job, string state) => state switch
    {
        "cancelled" => "Logging out or starting FINAL FANTASY XI stopped the request.",
        "failed:handle changing" => job == Job.Load
            ? "Your handle was changing, so the profile wasn't loaded. Open the profile again."
            : "Your handle was changing, so the profile wasn't saved. Open the profile again.",
        "failed:no schema" => "Provenance couldn't read the profile layout from your PlayOnline install, so it can't show your profile.",
        "failed:no profile" => "PlayOnline doesn't have a profile for this handle.",
        "failed:not loaded" => "Open the profile again before saving.",
        "failed:nothing to save" => "You haven't changed anything, so there's nothing to save.",
        "failed:bad mail" => "PlayOnline doesn't accept that mail address.",
        "failed:mail too long" => "The mail address is too long.",
        "failed:bad name" => "PlayOnline doesn't accept that handle name. Use English letters, numbers and symbols.",
        "failed:word" => "That handle name has a word in it that PlayOnline doesn't allow. Choose a different name.",
        "failed:-261" or "failed:-5429" => "The entered name could not be registered. Please register with a different name.",
        "failed:reloaded" => "PlayOnline didn't keep the new handle name. Try again later.",
        "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
        "failed:unconfirmed" => "An earlier handle change wasn't confirmed, so handles can't be created, deleted or renamed until you log in again.",
        "failed:mismatch" => "PlayOnline sent a profile that isn't this handle's, so nothing was changed.",
        "failed:write" => "Provenance couldn't keep the profile PlayOnline sent. Try again.",
        "failed:timeout" => "PlayOnline didn't confirm the save. Open your profile again to see what it kept.",
        _ => job switch
        {
            Job.Load => HookFailures.ProfileEditor.LoadFailed(Why(state)),
            Job.Rename => HookFailures.ProfileEditor.RenameFailed(Why(state)),
            _ => HookFailures.ProfileEditor.SaveFailed(Why(state)),
        },
    };

    /// <summary>PlayOnline's own failure line for a result outside the documented range, the way the friend list's is (POL-PROTOCOL.md "Building a response").</summary>
    private static string Why(string state)
    {
        // Turns the reason part of a failed state into a suffix for the failure text.
        var result = SocialRequests.FailReason(state);
        // A non-numeric or non-negative reason is shown as it stands, e.g. " (busy2).".
        if (!int.TryParse(result, out var code) || code >= 0) return " (" + result + ").";
        // A negative result such as -261 becomes error number 261, formatted to at least four
        // digits as 0261.
        var number = -code;
        // 5440 is a refusal of the account that POL's error table doesn't cover.
        var text = number == 5440 ? "PlayOnline said this account isn't allowed to make that change." : PolErrors.Text(number, PolRegion.UnitedStates);
        // Error text that still holds a %d placeholder is left out and only the number is shown.
        return text != null && !text.Contains("%d", StringComparison.Ordinal) ? $" (POL-{number:0000}). {text}" : $" (POL-{number:0000}).";
    }

    public void Dispose()
    {
        // Unhooks both session events so the session no longer keeps this view model alive.
        _social.SnapshotApplied -= OnSnapshot;
        _social.PropertyChanged -= OnSocialChanged;
        _timer.Stop();
        // Discards the response file of any handle job still pending, and of a card read still
        // running.
        if (JobExt is { } ext && _pid != 0) HookFiles.Discard(_pid, ext);
        if (_cardWatch.Running) HookFiles.Discard(_cardPid, "myffxiprofile");
    }

    private readonly ProfileCard _handleCard;
    private bool _handleChanges, _loadingValues;

    /// <param name="social">The open session, the way the friend list window is given one. An editor of its own would have nothing whose responses the list couldn't also read.</param>
    internal EditProfileViewModel(ISocialSession social, IDialogs dialogs)
    {
        // The handle card is created first and selected, so SelectedCard is never null for
        // IsHandleCard and IsXiCard.
        _social = social;
        _dialogs = dialogs;
        _social.SnapshotApplied += OnSnapshot;
        _timer.Tick += (_, _) => CheckTimeout();
        NotSet = social.Viewer.Text(19073, "Not set");
        // The handle card starts with the session's account name and avatar; OnSocialChanged keeps
        // both current.
        _handleCard = new ProfileCard(null) { Title = social.AccountName, Subtitle = social.Viewer.Text(19134, "Handle Profile"), Picture = social.Avatar, IsSelected = true };
        SelectedCard = _handleCard;
        Cards.Add(_handleCard);
        _social.PropertyChanged += OnSocialChanged;
        // FooterText, FooterIsError and CanRetryLoad depend on Note, so each change in Note raises
        // them too.
        Note.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(FooterText));
            OnPropertyChanged(nameof(FooterIsError));
            OnPropertyChanged(nameof(CanRetryLoad));
        };
    }

    private void OnSocialChanged(object sender, PropertyChangedEventArgs e)
    {
        // The handle card's picture and the bound Avatar both follow the session's avatar.
        if (e.PropertyName == nameof(ISocialSession.Avatar)) { _handleCard.Picture = _social.Avatar; OnPropertyChanged(nameof(Avatar)); }
        if (e.PropertyName == nameof(ISocialSession.ProfilePictureSaving)) OnPropertyChanged(nameof(ProfilePictureSaving));
        // The account name sets the title only before load; after that, Fill and a confirmed
        // rename set it from the handle.
        if (e.PropertyName == nameof(ISocialSession.AccountName) && !IsLoaded) _handleCard.Title = _social.AccountName;
    }
}
