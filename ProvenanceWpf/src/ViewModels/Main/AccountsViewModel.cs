using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Credentials;
using Provenance.Common.Login;
using Provenance.Common.Otp;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

public partial class AccountsViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly ICredentialService _credentials;
    private readonly ISettingsService _settings;
    private readonly AvatarService _avatars;
    private ObservableCollection<AccountRow>? _rows;

    // Return the character list to a profile already on screen, the one it was taken from,
    // which may no longer be the account that is logged in.
    private void LearnCharacters(string? profileId, PolSocialSnapshot snap)
    {
        if (profileId is null || Profiles.FirstOrDefault(p => p.Id == profileId) is not { } owner) return;
        if (Provenance.Common.Login.AutoLogin.Learn(owner, snap)) PersistProfileList();
    }

    public AccountsViewModel(IDialogs dialogs, ICredentialService credentials, ISettingsService settings, AvatarService avatars)
    {
        _dialogs = dialogs;
        _credentials = credentials;
        _settings = settings;
        _avatars = avatars;
        Profiles = new ObservableCollection<Account>(_settings.Current.Profiles);
        var unusable = Profiles.Count(p => !_credentials.HasUsableDetails(p.Id));
        if (unusable > 0) Log.Information("{Count} account(s) need their login details again", unusable);
        // Older settings may hold placeholder names and profiles without a home slot.
        // Both are fixed here and written to disk once.
        var names = 0; var browsed = false;
        foreach (var profile in Profiles)
        {
            // The counter follows position, not the number of renamed accounts, so a third account
            // with a placeholder name and no handle becomes "Account 3".
            names++;
            var name = profile.DisplayName;
            if (name is "New account" or "Default")
            {
                profile.DisplayName = string.IsNullOrWhiteSpace(profile.HandleName) ? $"Account {names}" : profile.HandleName;
                browsed = true;
            }
        }
        // The flag keeps any earlier rename, so one write covers both fixes.
        browsed |= HomeSlots.Assign(_settings.Current, null);
        if (browsed) PersistProfileList(false);
        avatars.Prewarm(Profiles.Select(p => p.ProfilePictureId));
        var start = ProfileAtStart(_settings.Current);
        // Set through the field so OnSelectedProfileChanged does not run: nothing is saved at
        // start-up, and the credentials state is loaded below instead. Because the selection is
        // set first, the UseOtp assignment inside LoadCredentialsForProfile matches the profile
        // and writes nothing.
        _selectedProfile = start;
        // The field is set directly so OnAutoLoginChanged does not write back the value that was
        // just read.
        _autoLogin = _settings.Current.AutoLogin;
        if (start is not null) LoadCredentialsForProfile(start);
        _startGameImmediately = _settings.Current.StartGameImmediately;
        // Collection changes can toggle CanOrder, so refresh the buttons' enabled state.
        Profiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanOrder));

        // The launch page's picker, one entry for each account. Kept in step with the collection here.
        Picks = new ObservableCollection<AccountPick>(Profiles.Select(p => new AccountPick(p, NameOf(p))));
        Profiles.CollectionChanged += OnPicksChanged;
    }

    public ObservableCollection<Account> Profiles { get; }

    // One entry per account for the launch page's picker.
    public ObservableCollection<AccountPick> Picks { get; }

    // Mirror the collection into the picks by position, then recompute every name, since one change
    // can alter how other accounts are named.
    private void OnPicksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // ObservableCollection raises one item per Add, Remove, Move or Replace, so only
                // the first item is read. The name is left blank here and filled by the loop at
                // the end.
                Picks.Insert(e.NewStartingIndex, new AccountPick((Account)e.NewItems![0]!, ""));
                break;
            case NotifyCollectionChangedAction.Remove:
                Picks.RemoveAt(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Move:
                Picks.Move(e.OldStartingIndex, e.NewStartingIndex);
                break;
            case NotifyCollectionChangedAction.Replace:
                // An account swapped in for itself, to refresh its display, keeps its pick.
                var account = (Account)e.NewItems![0]!;
                if (!ReferenceEquals(Picks[e.NewStartingIndex].Account, account))
                    Picks[e.NewStartingIndex] = new AccountPick(account, "");
                break;
            default:
                // Clear raises Reset, which lands here, so the picks are rebuilt from the
                // collection.
                Picks.Clear();
                foreach (var profile in Profiles) Picks.Add(new AccountPick(profile, ""));
                break;
        }
        foreach (var pick in Picks) pick.Name = NameOf(pick.Account);
    }

    // The profile selected at start-up: the saved active one, else the first.
    internal static Account? ProfileAtStart(LauncherSettings settings) =>
        settings.Profiles.FirstOrDefault(p => p.Id == settings.ActiveProfileId) ?? settings.Profiles.FirstOrDefault();

    internal static bool SavedDetails(ICredentialService credentials, Account profile) =>
        credentials.HasUsableDetails(profile.Id);

    // One row per account for the accounts list, built on first use and kept in step with Profiles after that.
    public ObservableCollection<AccountRow> Rows
    {
        get
        {
            if (_rows is null)
            {
                _rows = new ObservableCollection<AccountRow>(Profiles.Select(RowOf));
                // Subscribed only after the rows are built from the current list, and only once,
                // because _rows is non-null from then on.
                Profiles.CollectionChanged += OnProfilesChanged;
            }
            return _rows;
        }
    }

    internal string NameOf(Account p) => AccountNames.Of(Profiles, p);

    private AccountRow RowOf(Account p) => new(p, NameOf(p), _avatars.ProfilePicture(p.ProfilePictureId));

    // Names depend on the whole list, so any change may rename other rows; they are patched in place.
    private void RenameRows()
    {
        var rows = Rows;
        for (var i = 0; i < rows.Count; i++)
        {
            var name = NameOf(rows[i].Account);
            // Only rows whose name changed are replaced. This raises Replace on the rows, not on
            // Profiles, so it does not re-enter the handlers.
            if (name != rows[i].Name) rows[i] = rows[i] with { Name = name };
        }
        // The title shows the selected profile's name, which may have changed too.
        OnPropertyChanged(nameof(ProfileTitle));
    }

    // Mirror the collection into the rows by position, and refresh the names. A move keeps each row's avatar.
    private void OnProfilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Non-null here, because this handler is only subscribed by the Rows getter after _rows is
        // set.
        var rows = _rows!;
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                rows.Insert(e.NewStartingIndex, RowOf((Account)e.NewItems![0]!));
                break;
            case NotifyCollectionChangedAction.Remove:
                rows.RemoveAt(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Move:
                rows.Move(e.OldStartingIndex, e.NewStartingIndex);
                break;
            case NotifyCollectionChangedAction.Replace:
                var row = RowOf((Account)e.NewItems![0]!);
                // A row equal to the one shown is left in place, so replacing an account with
                // itself only touches a row whose content differs.
                if (rows[e.NewStartingIndex] != row) rows[e.NewStartingIndex] = row;
                break;
            default:
                rows.Clear();
                foreach (var profile in Profiles) rows.Add(RowOf(profile));
                break;
        }
        RenameRows();
    }

    public bool CanOrder => Profiles.Count > 1;

    // Swap with the neighbouring entry, keeping the selection: SelectedProfile is a reference, and the
    // collection reorders underneath it rather than through it. False where the move has no target,
    // so the panel's button can be disabled.
    internal bool Move(Account p, int by)
    {
        var from = Profiles.IndexOf(p);
        var to = from + by;
        // from is -1 when p is not in the list. Moving the first entry by -1 gives to = -1, and
        // moving the last by +1 gives to = Count, so both return false.
        if (from < 0 || to < 0 || to >= Profiles.Count) return false;
        Profiles.Move(from, to);
        PersistProfileList();
        return true;
    }

    public bool HasProfile => SelectedProfile is not null;

    // The selected account's name, or empty when there is none.
    public string ProfileTitle => SelectedProfile is { } p ? NameOf(p) : string.Empty;

    // The selected account's picture; with no account selected, picture 0.
    public ImageSource ProfilePicture => _avatars.ProfilePicture(SelectedProfile?.ProfilePictureId ?? 0);

    // The account the running session belongs to.
    internal string? SessionProfileId { get; set; }

    internal void LearnIdentity(PolSocialSnapshot snap) => LearnIdentity(SessionProfileId, snap);

    internal void LearnIdentity(string? profileId, PolSocialSnapshot snap)
    {
        // Runs before the handle check, so characters are learned even when the snapshot has no
        // handle.
        LearnCharacters(profileId, snap); // the character list is identity too
        if (string.IsNullOrWhiteSpace(snap.MyHandle) || profileId is null) return;
        var p = Profiles.FirstOrDefault(x => x.Id == profileId);
        if (p is null) return;
        var key = snap.Handles.FirstOrDefault(h => h.Active)?.Key;
        // Nothing is written when the snapshot matches. A negative picture id, or an empty key,
        // means the snapshot has no value for it, so it is not compared.
        if (p.DisplayName == snap.MyHandle && p.HandleName == snap.MyHandle &&
            (snap.MyProfilePictureId < 0 || p.ProfilePictureId == snap.MyProfilePictureId) &&
            (string.IsNullOrEmpty(key) || p.HandleKey == key))
            return;
        p.DisplayName = snap.MyHandle;
        p.HandleName = snap.MyHandle;
        if (snap.MyProfilePictureId >= 0) p.ProfilePictureId = snap.MyProfilePictureId;
        if (!string.IsNullOrEmpty(key)) p.HandleKey = key;
        PersistProfileList(false);
        // RefreshProfileDisplay does the same Replace and also raises the title and picture.
        if (ReferenceEquals(p, SelectedProfile))
            RefreshProfileDisplay();
        else
        {
            // Putting the object back in its own position raises a Replace, which refreshes just
            // this account's row and pick.
            var i = Profiles.IndexOf(p);
            if (i >= 0) Profiles[i] = p;
        }
    }

    // Show an account as this session's on the launch page, without saving it as the active profile.
    internal void SelectForLaunch(Account account)
    {
        _launchOnly = true;
        // The finally clears the flag even if a change handler throws, so later selections are
        // saved again.
        try { SelectedProfile = account; }
        finally { _launchOnly = false; }
    }

    // While set, selecting a profile does not save it as the active one.
    private bool _launchOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProfile))]
    [NotifyPropertyChangedFor(nameof(ProfileTitle))]
    [NotifyPropertyChangedFor(nameof(ProfilePicture))]
    private Account? _selectedProfile;

    [ObservableProperty]
    private bool _useOtp;

    [ObservableProperty]
    private bool _autoLogin;

    [ObservableProperty]
    private bool _startGameImmediately;

    partial void OnSelectedProfileChanged(Account? value)
    {
        // Clearing the selection saves nothing and leaves UseOtp and HasSavedCredentials as they
        // were.
        if (value is null) return;
        if (!_launchOnly) _settings.SaveChange(s => s.ActiveProfileId = value.Id);
        LoadCredentialsForProfile(value);
    }

    partial void OnUseOtpChanged(bool value)
    {
        // The comparison skips the write when the value comes from the profile itself, as in
        // LoadCredentialsForProfile.
        if (SelectedProfile is { } p && p.UseOtp != value)
        {
            p.UseOtp = value;
            PersistProfileList(false);
        }
    }

    partial void OnAutoLoginChanged(bool value) => _settings.SaveChange(s => s.AutoLogin = value);

    partial void OnStartGameImmediatelyChanged(bool value) => _settings.SaveChange(s => s.StartGameImmediately = value);

    public bool HasSavedCredentials { get; private set; }

    private void LoadCredentialsForProfile(Account profile)
    {
        UseOtp = profile.UseOtp;
        HasSavedCredentials = SavedDetails(_credentials, profile);
    }

    internal const string NothingChangedText =
        "You didn't change anything that affects logging in, so this account stays turned off for multi-account login.";

    internal const string RemoveFailedText =
        "Provenance couldn't remove this account's saved details.";

    // Writes the profile list. With slots, the home slots are assigned under the settings lock
    // together with the write.
    private void PersistProfileList(bool slots = false)
    {
        // Using a null resource is allowed and disposes nothing, so without slots no lock is
        // taken. With slots, the lock is held until the save returns.
        using var _ = slots ? _settings.HoldLock() : null;
        var settings = _settings.Current;
        // The copy holds the same Account objects, so slots assigned on settings.Profiles also
        // appear on the profiles in Profiles.
        settings.Profiles = Profiles.ToList();
        if (slots) HomeSlots.Assign(settings, _settings.ReadSaved());
        _settings.Save(settings);
    }

    // A profile's home slot, assigned and saved when it has none or shares one with another profile.
    internal int EnsureHomeSlot(Account p)
    {
        if (HomeSlots.Valid(p.HomeSlot) && !Profiles.Any(o => o != p && o.HomeSlot == p.HomeSlot)) return p.HomeSlot;

        // Assign updates p itself, since the saved list shares its objects, so p.HomeSlot is read
        // after the write.
        PersistProfileList(slots: true);
        return p.HomeSlot;
    }

    // The other account already saved under this PlayOnline ID, if any, compared without regard to case.
    // Two entries with the same ID cannot both be right.
    private Account? ProfileWithPolId(string polId, Account? except = null) =>
        Profiles.FirstOrDefault(p => !ReferenceEquals(p, except) &&
            string.Equals(_credentials.ReadPolId(p.Id), polId, StringComparison.OrdinalIgnoreCase));

    // Refresh the selected profile's row and display without changing the selection.
    private void RefreshProfileDisplay()
    {
        var current = SelectedProfile;
        if (current is null) return;
        var profiles = Profiles;
        var index = profiles.IndexOf(current);
        if (index >= 0) profiles[index] = current;
        // This is the same reference, so the generated setter raises nothing, and the title and
        // picture are raised below.
        SelectedProfile = current;
        OnPropertyChanged(nameof(ProfileTitle));
        OnPropertyChanged(nameof(ProfilePicture));
    }

    [RelayCommand]
    private void AddAccount() => TryAddAccount();

    // The check a new account's details must pass before they are kept. Null skips the check.
    internal AccountCheck? Check { get; set; }

    private Account NewProfile(AccountDialogResult r)
    {
        var masked = AccountRules.MaskedId(r.PolId);
        var name = masked;
        // Names are compared case-sensitively. If X and X 2 are already taken, the new account is
        // named X 3.
        for (var n = 2; Profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.Ordinal)); n++)
            name = $"{masked} {n}";
        // Home slot is assigned under the settings lock with the rest of list, so two adds cannot read
        // the same free slot before either is written.
        return new Account
        {
            DisplayName = name,
            UseOtp = r.UseOtp,
            OtpSource = r.OtpSource,
            OtpItem = r.OtpItem,
            OtpAccount = r.OtpAccount,
        };
    }

    // Returns true when an account was added. Extracted from the Add Account command so it can be driven directly.
    //
    // When the check passes, the profile it was run against is the one that gets added.
    internal bool TryAddAccount(bool check = true)
    {
        Account? tried = null;
        PolSocialSnapshot? seen = null;
        // The check's snapshot is kept so the new account learns its identity once it is added.
        var checker = check ? Check is { } verifier ? new AccountChecker(async (typed, ct) =>
        {
            // Reset on every run, so a run that does not finish clears the profile left by an
            // earlier one.
            tried = null;
            seen = null;
            // A duplicate ID skips the check and leaves tried null. The duplicate is reported
            // after the dialog closes.
            if (ProfileWithPolId(typed.PolId) is not null) return new AccountCheckAnswer(true);
            var profile = NewProfile(typed);
            var done = await verifier.RunAsync(profile, typed, ct);
            if (done.Answer.Finish) { tried = profile; seen = done.Snapshot; }
            return done.Answer;
        }) : null : null;
        var typed = _dialogs.AskAccount("", false, false, check: checker);
        if (typed is null) return false;

        // Checked again here because the checker may not have run.
        var existing = ProfileWithPolId(typed.PolId);
        if (existing is not null)
        {
            _dialogs.Info("Account already added", $"This PlayOnline ID is already saved as {NameOf(existing)}. Press Edit next to it if you want to change its details.");
            SelectedProfile = existing;
            return false;
        }

        var profile = tried ?? NewProfile(typed);
        // The PlayOnline details are saved first. If the Square Enix save throws, they are deleted
        // and the exception goes on, with Profiles untouched.
        _credentials.SavePolAccount(profile.Id, new PolAccount(typed.PolId, typed.PolPassword));
        try
        {
            _credentials.SaveSquareEnixAccount(profile.Id, new SquareEnixAccount(typed.SeaId, typed.SeaPassword));
        }
        catch
        {
            // Take back the PlayOnline details saved above, so no half-saved account is left behind.
            try { _credentials.DeletePolAccount(profile.Id); }
            catch (Exception removing) { Log.Warning(removing, "Could not remove the PlayOnline login details of account {Id} after a failed save", profile.Id); }
            throw;
        }
        // Added only after both saves succeed. Slots are then assigned under the lock with the
        // write.
        Profiles.Add(profile);
        PersistProfileList(slots: true);
        SelectedProfile = profile;
        // This runs after the Add, so LearnIdentity can find the account by its id.
        if (seen is not null) LearnIdentity(profile.Id, seen);
        Log.Information("Added account {Id}", profile.Id);
        return true;
    }

    [RelayCommand]
    private void EditAccount(Account? profile) => EditAccount(profile ?? SelectedProfile, false);

    // Returns true when the account's details were saved. Extracted from the Edit Account command so it can
    // be driven directly.
    //
    // All details are asked for when the saved ones are unusable or the account has a recorded problem.
    // When a side cannot be filled in from what is saved, the dialog opens again with the typed IDs kept.
    internal bool EditAccount(Account? p, bool requireAll, AccountDialogResult? typed = null)
    {
        if (p is null) return false;
        // OR-ed in, so a caller's true is never dropped.
        requireAll |= AccountRules.NeedsAllDetails(_credentials.HasUsableDetails(p.Id),
            _settings.Current.MultiAccounts.FirstOrDefault(e => e.ProfileId == p.Id)?.Problem);
        var result = _dialogs.AskAccount(NameOf(p), typed?.UseOtp ?? p.UseOtp,
            edit: true, typed?.OtpSource ?? p.OtpSource, typed?.OtpItem ?? p.OtpItem, requireAll,
            typed?.PolId ?? "", typed?.SeaId ?? "", typed?.OtpAccount ?? p.OtpAccount);
        if (result is null) return false;

        // A blank ID keeps the saved one, so there is nothing to compare.
        if (result.PolId.Length > 0 && ProfileWithPolId(result.PolId, except: p) is { } taken)
        {
            _dialogs.Info("Account already added", $"This PlayOnline ID is already saved as {NameOf(taken)}, so nothing was changed.");
            return false;
        }

        var polEdit = AccountRules.SideEditOf(result.PolId, result.PolPassword);
        var seaEdit = AccountRules.SideEditOf(result.SeaId, result.SeaPassword);
        var existingPol = polEdit == AccountRules.SideEdit.Fill ? _credentials.LoadPolAccount(p.Id) : null;
        var existingSea = seaEdit == AccountRules.SideEdit.Fill ? _credentials.LoadSquareEnixAccount(p.Id) : null;
        // A side whose kept details cannot be loaded cannot be filled in, so the dialog opens again with
        // every detail required and the typed IDs still shown.
        if (AccountRules.FillFailed(polEdit, existingPol, seaEdit, existingSea))
            return EditAccount(p, true, AccountRules.WithoutPasswords(result));
        // For an account whose login was refused, note whether this edit changes anything logging in uses.
        var earlier = _settings.Current.MultiAccounts.FirstOrDefault(e => e.ProfileId == p.Id && e.CredentialsRefused);
        // This must be computed before the saves and the OTP assignments below, which overwrite
        // what it compares against.
        var tried = earlier is not null && AccountRules.ChangesLogIn(result,
            _credentials.ReadIds(p.Id), useOtp: p.UseOtp, otpSource: p.OtpSource,
            otpItem: p.OtpItem, otpAccount: p.OtpAccount);
        // A blank field keeps the saved value on that side.
        if (polEdit != AccountRules.SideEdit.Keep)
            _credentials.SavePolAccount(p.Id, new PolAccount(
                result.PolId.Length > 0 ? result.PolId : existingPol!.PolId,
                result.PolPassword.Length > 0 ? result.PolPassword : existingPol!.Password));
        if (seaEdit != AccountRules.SideEdit.Keep)
            _credentials.SaveSquareEnixAccount(p.Id, new SquareEnixAccount(
                result.SeaId.Length > 0 ? result.SeaId : existingSea!.Username,
                result.SeaPassword.Length > 0 ? result.SeaPassword : existingSea!.Password));

        p.UseOtp = result.UseOtp;
        p.OtpSource = result.OtpSource;
        p.OtpItem = result.OtpItem;
        p.OtpAccount = result.OtpAccount;
        PersistProfileList(false);
        KeePassXc.ForgetIfUnused(Profiles); // this may have been the last account that read via KeePassXC
        if (earlier is not null && tried)
        {
            // Re-enable the entry as it is saved now, rather than the copy read above.
            var refused = earlier.ProfileId;
            _settings.SaveChange(s =>
            {
                // Looked up again inside the change. If the entry is gone by then, nothing is
                // written.
                var entry = s.MultiAccounts.FirstOrDefault(e => e.ProfileId == refused);
                if (entry is null) return;
                entry.CredentialsRefused = false;
                entry.Problem = null;
                entry.Enabled = true;
            });
        }
        else if (earlier is not null)
        {
            // The entry stays as it was, which the message describes.
            _dialogs.Info("Edit account", NothingChangedText);
        }
        if (ReferenceEquals(p, SelectedProfile))
        {
            LoadCredentialsForProfile(p);
            RefreshProfileDisplay();
        }
        return true;
    }

    // Folder the profile messages files live in, and the action that scrubs an account's messages from
    // the mode views before the profile vanishes. Both set by MainWindow, which owns the mode views;
    // null until then, and in tests.
    internal string? MessagesRoot { get; set; }
    internal Action<string>? MessagesEnding { get; set; }

    // The single-account "Remove" action from the profile UI.
    [RelayCommand]
    private void RemoveAccount(Account? profile)
    {
        profile ??= SelectedProfile;
        if (profile is null) return;
        if (!_dialogs.Confirm("Remove account", $"Remove {NameOf(profile)}, its saved passwords and its saved messages from this PC? Your PlayOnline account itself won't change.", "REMOVE", ConfirmStyle.Destructive)) return;

        // If the saved details cannot be removed, the account stays.
        try
        {
            // The saved details go first. On failure nothing else is touched, and the account
            // stays in the list.
            _credentials.DeleteProfile(profile.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not remove the saved details of account {Id}", profile.Id);
            _dialogs.Error("Remove account", RemoveFailedText, true);
            return;
        }
        // The views are scrubbed before the files are deleted and the profile is removed. Both
        // steps do nothing while the action is null.
        MessagesEnding?.Invoke(profile.Id);
        AccountMessages.Delete(profile.Id, MessagesRoot);
        var wasSelected = ReferenceEquals(profile, SelectedProfile);
        Profiles.Remove(profile);
        // Saved in the same write as the profile list below.
        _settings.Current.MultiAccounts.RemoveAll(e => e.ProfileId == profile.Id);
        PersistProfileList(false);
        KeePassXc.ForgetIfUnused(Profiles);
        if (wasSelected)
            SelectedProfile = Profiles.FirstOrDefault();
        Log.Information("Removed account {Id}", profile.Id);
    }

    // Ask for this account's one-time password.
    internal string AskOtp(Account profile, SquareEnixAccount squareEnix) =>
        _dialogs.AskOtp(profile.OtpSource, profile.OtpItem, "sea:" + squareEnix.Username.Trim().ToLowerInvariant(), squareEnix.Username, profile.OtpAccount);

    // Return the saved details to use for a login, or null when they cannot be had.
    // When details are missing, the account editor opens once with every detail required, and the
    // details are then read again.
    internal (PolAccount Pol, SquareEnixAccount SquareEnix)? LoadForLogIn(Account profile)
    {
        var details = AccountRules.PrepareLogIn(_credentials, profile.Id);
        if (details.Missing)
        {
            // The editor opens at most once. A second miss is reported rather than asking again.
            if (!EditAccount(profile, requireAll: true)) return null;
            details = AccountRules.PrepareLogIn(_credentials, profile.Id);
            if (details.Missing)
            {
                _dialogs.Error("Account details incomplete", AccountRules.MissingDetailsText(_credentials.HasEntries(profile.Id)));
                return null;
            }
        }
        // A problem is checked whether or not the editor was opened.
        if (details.Problem is { } problem)
        {
            _dialogs.Error("Account details incomplete", problem);
            return null;
        }
        return (details.Pol, details.SquareEnix);
    }
}
