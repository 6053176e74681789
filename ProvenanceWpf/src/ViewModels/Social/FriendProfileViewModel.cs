using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Hook;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using static Provenance.Wpf.ViewModels.Shared.StatusLine;

namespace Provenance.Wpf.ViewModels.Social;

// A friend's profile: the same fields and captions POL's own profile page shows, each value marked with
// the privacy state POL itself had for it. It is asked for at most once every five minutes a friend.
public sealed partial class FriendProfileViewModel(SocialViewModel social) : ObservableObject
{
    private readonly SocialViewModel _social = social;

    // The status a character's answer gets when it comes back for another character than the one asked for.
    private const string NoCharacter = "failed:no character";

    public ObservableCollection<RowItem> Rows { get; } = [];
    public ObservableCollection<ProfileTab> Tabs { get; } = [];
    [ObservableProperty] private bool _hasTabs;
    // Whether the pane shows a profile picture, or the place a character profile shows instead.
    [ObservableProperty] private bool _showsPicture = true;
    // The service line beside a character's name; empty on the handle profile.
    [ObservableProperty] private string _gameLine = "";
    // Answers on the pane; the errors say why.
    public StatusLine Note { get; } = new();
    // A message to show, raised once an Apply is done.
    public event Action<string>? Popup;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TabsClickable))] private bool _loading;

    /// <summary>
    /// Tabs can't be clicked while anything is loading.
    /// </summary>
    public bool TabsClickable => !Loading;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _hid = "";
    [ObservableProperty] private string _mail = "";
    [ObservableProperty] private string _updated = "";
    [ObservableProperty] private string _privacy = "";
    [ObservableProperty] private string _away = "";
    [ObservableProperty] private string _awayFrom = "";

    // The portrait beside the name: the chosen picture, or the default picture when none is chosen.
    [ObservableProperty] private System.Windows.Media.ImageSource? _picture;

    // What one login keeps: the requests being followed, the profile shown and the profiles asked for lately.
    private PerLogin _login = new();

    // One row of the captions table: the caption, what the field says (privacy states already worded), a
    // picture when the field carries one and the emblem beside the value when there is one.
    public sealed record RowItem(string Label, string Value, System.Windows.Media.ImageSource? Picture, System.Windows.Media.ImageSource? Emblem = null);

    // Blanks the pane ahead of a new request, so a failed request never leaves the previous
    // person's profile on screen, then asks for the friend's handle profile.
    public void Request(FriendItem f)
    {
        Clear();
        ShowsPicture = true;
        // The friend is recorded even when the request is refused below, so a later handle change
        // still blanks the pane.
        _login.ProfileFor = f.Name;
        _login.ProfileRow = f.Row;
        _login.ProfileKey = f.Key;
        if (!f.IsFriend || f.Pending || _social.Session.Pid is not { } fpid) { Note.Show("You can only view your friends' profiles."); return; }
        // No profile is asked for while the game runs.
        if (_social.GameRunning) { Note.Show("You cannot view others' profiles whilst FINAL FANTASY XI is running."); return; }
        // A friend looked at within five minutes is shown from what came back then.
        if (f.Key.Length > 0 && _login.ProfileCache.TryGetValue(f.Key, out var c) && _social.Now - c.asked < TimeSpan.FromMinutes(5))
        {
            Note.Clear();
            HandleProfileArrived(c.profile);
            return;
        }
        var tok = _login.Profile.Begin(HookLimits.Profile, _social.Now);
        Loading = true;
        Note.Show("Loading the profile from PlayOnline...");
        // When the request can't be sent, the watch is dropped so Apply ignores it.
        if (!SocialRequests.RequestProfile(fpid, tok, f.Row, f.Key)) { _login.Profile.Forget(); Loading = false; Note.Fail("Provenance couldn't send the request to PlayOnline. Try again."); }
    }

    // The active handle changed: the profiles in hand are forgotten, and a pane that showed one is blanked.
    internal void Forget()
    {
        // The cache is always emptied, but the pane is blanked only when a profile was asked for
        // on it.
        _login.ProfileCache.Clear();
        if (_login.ProfileFor.Length > 0)
        {
            Clear();
            Note.Show("Your active handle changed. Open the profile again to see it from this handle.");
        }
    }

    // The pane back to its blank state, with any request stopped being followed.
    private void Clear()
    {
        Rows.Clear();
        Name = Hid = Mail = Updated = Privacy = Away = AwayFrom = "";
        GameLine = "";
        Picture = _social.Avatars.NoProfilePicture;
        Tabs.Clear(); HasTabs = false;
        _login.HandleProfile = null;
        _login.CharacterShown = null;
        // Both watches are dropped, so answers to the requests blanked away are ignored.
        _login.Profile.Forget(); _login.Ffxi.Forget(); Loading = false;
        Note.Soften();
    }

    // The words for a field that isn't shown.
    private string StateText(ProfileFieldState state) => state switch
    {
        ProfileFieldState.Private => _social.Viewer.Text(19059, "Private"),
        ProfileFieldState.UnderTen => _social.Viewer.Text(19061, "Under age ten"),
        _ => _social.Viewer.Text(19073, "Not set"),
    };

    // The text a profile picture field stands for: the picture's name, and the catalogue's category
    // name beside it when that's where it's filed.
    private string ProfilePictureText(int picId)
    {
        var pic = _social.Viewer.Pictures?.ProfilePictures.FirstOrDefault(x => x.Id == picId);
        // With no catalogue, or an id it doesn't list, the field reads as private.
        if (pic is null) return _social.Viewer.Text(19059, "Private");
        // Pictures is known to be present here, since the picture was found in it.
        var category = _social.Viewer.Pictures!.Categories.FirstOrDefault(c => c.Key == pic.CategoryKey)?.Name ?? "";
        return category.Length > 0 ? pic.Name + " (" + category + ")" : pic.Name;
    }

    // Raises the message an Apply left for after it, once.
    internal void RaisePopup()
    {
        // The message is cleared before it is raised, so a handler never sees it twice.
        var message = _login.PopupAfterApply;
        if (message is null) return;
        _login.PopupAfterApply = null;
        Popup?.Invoke(message);
    }

    /// <summary>
    /// True while either the handle request or a character request is being followed.
    /// </summary>
    internal bool Waiting => _login.Profile.Running || _login.Ffxi.Running;

    /// <summary>
    /// The handle profile is settled before the character's; each does nothing unless its own
    /// request is followed.
    /// </summary>
    internal void Apply(PolSocialSnapshot snap)
    {
        ApplyProfileState(snap);
        ApplyFfxiProfileState(snap);
    }

    // Back to the blank state of a new login.
    internal void Reset()
    {
        // A fresh PerLogin drops the cache, both watches and any pending popup together.
        _login = new();
        Note.Clear();
        Clear();
        ShowsPicture = true;
    }

    private void ApplyProfileState(PolSocialSnapshot snap)
    {
        if (!_login.Profile.Running) return;
        _login.Profile.WaitingTurn(snap.ProfileJob.Token, snap.ProfileServerBusy, _social.Now);
        // A "done" whose profile hasn't arrived yet doesn't count as finished, and neither does a
        // state for another token. Passing null keeps the watch waiting.
        var finished = snap.ProfileJob.Token == _login.Profile.Token && (snap.ProfileJob.State != "done" || snap.Profile is not null);
        // Nothing further happens until Settle gives a status.
        if (_login.Profile.Settle(finished ? snap.ProfileJob.State : null, "done", _social.Now) is not { } status) return;
        // A request that timed out is released and abandoned.
        if (status == "timeout") _social.DiscardRequest("profile");
        Loading = false;
        if (status == "done")
        {
            Note.Clear();
            // Only a keyed friend is cached, with the time of this answer.
            if (_login.ProfileKey.Length > 0) _login.ProfileCache[_login.ProfileKey] = (snap.Profile!, _social.Now);
            HandleProfileArrived(snap.Profile!);
        }
        // Otherwise the reason is told; a missing or hidden profile isn't an error.
        else Note.Set(status switch
        {
            // There is no profile to show and nothing to retry.
            "failed:no profile" => "This person doesn't have a PlayOnline profile to show.",
            // The friend's handle profile is hidden.
            "failed:-5324" => _social.Viewer.Text(19124, "Profile of %s's handle is hidden.").Replace("%s", _social.Viewer.Filtered(_login.ProfileFor)),
            _ => ProfileFailText(status),
        }, status is not "failed:no profile" and not "failed:-5324");
    }

    // The words a failed profile request came back with: known states worded here, a numeric
    // reason as not sent, any other as not asked.
    internal static string ProfileFailText(string st) => st switch
    {
        "timeout" => "PlayOnline didn't answer, so the profile couldn't be shown.",
        "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
        "failed:no such friend" or "failed:friend list changed" => "Your friend list changed. Try again.",
        "failed:pending" => "You can only view your friends' profiles.",
        "failed:no schema" => "Provenance couldn't read the profile layout from your PlayOnline install, so it can't show profiles.",
        NoCharacter => "Provenance couldn't find that character. Open the profile again from your friends list.",
        _ when int.TryParse(SocialRequests.FailReason(st), out _) => HookFailures.Profile.NotSent(SocialRequests.FailReason(st)),
        _ => HookFailures.Profile.NotAsked(SocialRequests.FailReason(st)),
    };

    private string PrivacyText(PrivacyLevel level) => level switch
    {
        PrivacyLevel.Private => _social.Viewer.Text(19069, "Private"),
        PrivacyLevel.Friends => _social.Viewer.Text(19070, "Show to friends"),
        PrivacyLevel.Public => _social.Viewer.Text(19068, "Show to all"),
        _ => "",
    };

    // The handle profile has arrived: kept, its tabs built - none for an anon friend or a handle
    // without characters - and the page shown.
    private void HandleProfileArrived(PolProfile p)
    {
        _login.HandleProfile = p;
        _login.CharacterShown = null;
        Tabs.Clear();
        // The handle's own tab first and selected, then one tab a character.
        if (p.Characters.Count > 0 && !_social.IsAnonFriend(_login.ProfileKey))
        {
            // Slot -1 and an empty key mark the handle's own tab.
            Tabs.Add(new ProfileTab(-1, "", _social.Viewer.Text(19134, "Handle Profile")) { IsSelected = true, Picture = HandlePicture(p) });
            // Nothing is fetched for the characters here.
            foreach (var c in p.Characters)
                Tabs.Add(new ProfileTab(c.Slot, c.Character.Key, TabLabel(c.Character.Key)));
        }
        HasTabs = Tabs.Count > 0;
        ShowProfile(p);
    }

    // The handle profile's portrait: the chosen picture when it's shown, the default otherwise.
    private System.Windows.Media.ImageSource? HandlePicture(PolProfile p)
    {
        var ficon = p.Rows.FirstOrDefault(r => r.Field == "z_ficon" && r.State == ProfileFieldState.Shown);
        return ficon is null ? _social.Avatars.NoProfilePicture : _social.Avatars.ProfilePicture(ficon.ProfilePictureId);
    }

    // A character tab's label: this install's last name for the key, or the service name for an
    // anon friend and a character without a known name.
    private string TabLabel(string characterKey)
    {
        // An anon friend's characters are never named, even when a name is known.
        var name = _social.IsAnonFriend(_login.ProfileKey) ? null : _social.CharacterNames.Get(characterKey)?.Name;
        return name is { Length: > 0 } ? _social.Viewer.Filtered(name) : "FINAL FANTASY XI";
    }

    // A click onto a tab: the handle's own profile is already in hand and is shown as is, a
    // character's is asked for now, the tab marked at once.
    [RelayCommand]
    private void SelectTab(ProfileTab? tab)
    {
        // Clicks are ignored while anything is loading. A tab that is no longer listed, left over
        // from before a Clear, is ignored too.
        if (tab is null || !tab.Clickable || _login.Ffxi.Running || Loading || !Tabs.Contains(tab)) return;
        // A character's page isn't offered for an anon friend.
        if (!tab.IsHandle && _social.IsAnonFriend(_login.ProfileKey)) return;
        if (tab.IsHandle)
        {
            // Without a handle profile in hand the tab does nothing.
            if (_login.HandleProfile is null) return;
            MarkSelected(tab);
            Note.Clear();
            ShowProfile(_login.HandleProfile);
            return;
        }
        // No profile is asked for while the game runs.
        if (_social.GameRunning) { Note.Show("You cannot view others' profiles whilst FINAL FANTASY XI is running."); return; }
        if (_social.Session.Pid is not { } ffpid) return;
        // A friend no longer in the loaded friend list, or pending, is refused; otherwise the
        // friend's row is taken afresh.
        if (_login.ProfileKey.Length > 0 && _social.Last.FriendsLoaded && _social.Last.Friends.FirstOrDefault(x => x.Key == _login.ProfileKey && x.Row >= 0) is not { Pending: false } f)
        {
            Note.Show("You can only view your friends' profiles.");
            return;
        }
        if (_login.ProfileKey.Length > 0 && _social.Last.FriendsLoaded)
            _login.ProfileRow = _social.Last.Friends.First(x => x.Key == _login.ProfileKey && x.Row >= 0).Row;
        // The page to fall back to: the selected tab unless it failed, otherwise the one kept from
        // the last asking.
        var from = Tabs.FirstOrDefault(t => t.IsSelected && !t.Failed) ?? _login.FfxiFrom;
        MarkSelected(tab);
        // The page is blanked at once, so the previous character isn't shown under the new tab
        // while loading.
        ShowCharacterPage(null);
        var tok = _login.Ffxi.Begin(HookLimits.FfxiProfile, _social.Now);
        _login.FfxiFor = tab;
        _login.FfxiFrom = from;
        Loading = true;
        Note.Show(_social.Viewer.Text(19074, "Retrieving profile data..."));
        // When the request can't be sent, the watch is dropped and the page from before the click
        // comes back.
        if (!SocialRequests.RequestFfxiProfile(ffpid, tok, _login.ProfileRow, _login.ProfileKey, tab.Slot)) { _login.Ffxi.Forget(); Loading = false; ShowTabAgain(from); Note.Fail("Provenance couldn't send the request to PlayOnline. Try again."); }
    }

    // The chosen tab marked, and no tab failed.
    private void MarkSelected(ProfileTab tab)
    {
        foreach (var t in Tabs)
        {
            t.IsSelected = t == tab;
            t.Failed = false;
        }
    }

    // The page that was up when the last asking went out, its tab marked selected again.
    private void ShowTabAgain(ProfileTab? tab)
    {
        if (tab is null) return;
        MarkSelected(tab);
        // The character page comes back only when the character in hand belongs to that tab's
        // slot; otherwise it is blank.
        if (tab.IsHandle && _login.HandleProfile is not null) ShowProfile(_login.HandleProfile);
        else ShowCharacterPage(_login.CharacterShown is not null && _login.CharacterShown.Slot == tab.Slot ? _login.CharacterShown : null);
    }

    private void ApplyFfxiProfileState(PolSocialSnapshot snap)
    {
        if (!_login.Ffxi.Running) return;
        _login.Ffxi.WaitingTurn(snap.FfxiProfileJob.Token, snap.ProfileServerBusy, _social.Now);
        var finished = snap.FfxiProfileJob.Token == _login.Ffxi.Token && (snap.FfxiProfileJob.State != "done" || snap.FfxiProfile is not null);
        // As with the handle profile, a "done" without the character's profile, or a state for
        // another token, keeps the watch waiting.
        if (_login.Ffxi.Settle(finished ? snap.FfxiProfileJob.State : null, "done", _social.Now) is not { } status) return;
        if (status == "timeout") _social.DiscardRequest("ffxiprofile");
        Loading = false;
        // FfxiFor is always set when this watch begins, so it isn't null while the watch runs.
        var tab = _login.FfxiFor!;
        // An answer for another character than the one asked for counts as no such character.
        if (status == "done" && snap.FfxiProfile!.Character.Key != tab.CharacterKey)
            status = NoCharacter;
        if (status == "done")
        {
            var f = snap.FfxiProfile!;
            Note.Clear();
            // A name the answer carries is remembered for the character's key.
            if (CharacterNames.FromProfile(f) is { } newName && _social.CharacterNames.Get(tab.CharacterKey) != newName)
                _social.CharacterNames.Remember(tab.CharacterKey, newName);
            // The chosen tab's label and the character's page.
            tab.Label = TabLabel(tab.CharacterKey);
            // The slot comes from the tab, so ShowTabAgain can match this page to its tab.
            _login.CharacterShown = f with { Slot = tab.Slot };
            ShowCharacterPage(_login.CharacterShown);
            return;
        }
        // The character has made their profile private.
        if (status == "failed:hidden")
        {
            ShowTabAgain(_login.FfxiFrom);
            Note.Clear();
            // Raised later by RaisePopup, not here.
            _login.PopupAfterApply = _social.Viewer.Text(19126, "Selected profile is hidden.");
            return;
        }
        if (status == NoCharacter)
            _login.ProfileCache.Remove(_login.ProfileKey);
        Note.Set(status == "failed:no profile" ? _social.Viewer.Text(19075, "No profile data found.") : ProfileFailText(status), status != "failed:no profile");
        // Only an error marks the tab failed; "No profile data found" leaves it unmarked.
        tab.Failed = Note.IsError;
    }

    // The character's page: the default portrait, the captions with their values and the emblem
    // beside a value when there is one; blank when no character is given.
    private void ShowCharacterPage(PolFfxiProfile? r)
    {
        // A character page never shows the handle picture.
        ShowsPicture = false;
        Picture = _social.Avatars.NoProfilePicture;
        Away = AwayFrom = Privacy = Updated = "";
        Rows.Clear();
        // The service line beside the name.
        GameLine = "FINAL FANTASY XI";
        // With no character, the page stays blank with an empty name, as while a character is
        // loading.
        if (r is null) { Name = ""; return; }
        Name = r.NameState == ProfileFieldState.Private
            ? StateText(ProfileFieldState.Private)
            : _social.Viewer.Filtered(r.Name);
        // Every caption with its value, and the emblem the row names beside it.
        foreach (var (label, text, picture) in FfxiProfileText.Rows(r, StateText(ProfileFieldState.Private), StateText(ProfileFieldState.NotSet), _social.Viewer.Filtered))
            Rows.Add(new RowItem(label, text, null, NationEmblems.Image(picture)));
    }

    private void ShowProfile(PolProfile p)
    {
        // The handle's page: its portrait, name, details and captions.
        ShowsPicture = true;
        GameLine = "";
        Name = p.NameState == ProfileFieldState.Private
            ? StateText(ProfileFieldState.Private)
            : _social.Viewer.Filtered(p.Name);
        Picture = HandlePicture(p);
        // An empty H-ID leaves the line blank rather than a bare prefix.
        Hid = p.Hid.Length > 0 ? "H-ID " + p.Hid : "";
        // The mail address is told only when it's shown and set.
        Mail = p.MailState == ProfileFieldState.Shown && p.Mail.Length > 0 && p.Mail != _social.Viewer.Text(19071, "No Mail address")
            ? _social.Viewer.Filtered(p.Mail) : "";
        // 253_402_300_800 is the first second of the year 10000, one past the largest value
        // DateTimeOffset.FromUnixTimeSeconds accepts, so an out-of-range date is left blank
        // instead of throwing. Zero or negative also leaves the date blank.
        Updated = p.Updated is > 0 and < 253_402_300_800
            ? "Updated " + DateTimeOffset.FromUnixTimeSeconds(p.Updated).ToLocalTime().ToString("d MMM yyyy")
            : "";
        Privacy = PrivacyText(p.Level);
        Rows.Clear();
        foreach (var row in p.Rows)
        {
            var shown = row.State == ProfileFieldState.Shown;
            if (row.Field == "z_ficon")
                Rows.Add(new RowItem(row.Label, shown ? ProfilePictureText(row.ProfilePictureId) : StateText(row.State), shown ? _social.Avatars.ProfilePicture(row.ProfilePictureId) : null));
            else
            {
                // A shown row whose lines carry nothing is told with the words for a hidden field.
                var lines = row.Lines.Where(l => l.Length > 0).Select(_social.Viewer.Filtered).ToList();
                // A shown field is told in the field's text only when at least one line isn't
                // empty.
                Rows.Add(new RowItem(row.Label, shown && lines.Count > 0 ? string.Join("\n", lines) : StateText(shown ? ProfileFieldState.NotSet : row.State), null));
            }
        }
        // The away message without its blank lines.
        Away = string.Join("\n", p.Away.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        AwayFrom = p.AwayFrom;
    }

    private sealed class PerLogin
    {
        public PolProfile? HandleProfile;
        public PolFfxiProfile? CharacterShown;
        public ProfileTab? FfxiFor;
        public ProfileTab? FfxiFrom;
        public string? PopupAfterApply;
        public readonly HookJobWatch Profile = new();
        public readonly HookJobWatch Ffxi = new();
        public string ProfileKey = "";
        public string ProfileFor = "";
        public int ProfileRow = -1;
        public readonly Dictionary<string, (PolProfile profile, DateTime asked)> ProfileCache = [];
    }
}
