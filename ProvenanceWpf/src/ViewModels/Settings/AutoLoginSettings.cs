using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Settings;

// Per-account Auto-login: which character each account logs in as, whether it restarts itself if
// the game drops it, and whether the game's licence agreement window is accepted.
public sealed partial class AutoLoginSettings : ObservableObject
{
    public const string IntroText = "Choose a character for each account and Provenance logs in to it once the game starts.";
    public const string NoneText = "Don't log in to a character";
    public const string NoCharactersText = "This account's characters appear here after it has logged in once. Until then you can pick by slot on the game's character list.";
    public const string LicenceText = "Accepts the licence agreement window when the game shows it, for every account.";
    public const string LicenceForcedText = "Accepts the licence agreement window when the game shows it, for every account. This stays on while any account has a character chosen or logs back in automatically.";
    public const string RestartText = "Automatically log back in";
    public const string RestartHelpText = "If FINAL FANTASY XI is disconnected, Provenance closes it and starts it again on the same character. This will not attempt to log you back in for anything other than connection-related errors.";
    public const string RestartNeedsText = "Needs Windower or Ashita.";
    public const string RestartOtpText = "This account uses a one-time password. Provenance can only log it back in by itself if it can get a new code without you. Otherwise the login window waits for you.";
    public const string OthersText = "Anything that affects login in Windower/Ashita does not load and is disabled whenever Auto-login is doing its job.";

    private readonly ISettingsService _settings;
    private bool _loading;

    public ObservableCollection<AutoLoginRow> Rows { get; } = [];

    internal AutoLoginSettings(ISettingsService settings)
    {
        _settings = settings;
        TakeList = () => LobbyList.Take(settings, null);
        Load();
    }

    [ObservableProperty]
    private bool _acceptLicence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenceHelp))]
    private bool _licenceForced;

    public string LicenceHelp => LicenceForced ? LicenceForcedText : LicenceText;

    // Taken again each time the page opens, so a backup restored out from under it is picked
    // up while the page is showing. A test substitutes a list.
    internal Action TakeList { get; set; }

    internal void Load()
    {
        TakeList();
        // Held until every row is built and has its handlers, so values set while filling rows are
        // not saved back as new picks.
        _loading = true;
        var settings = _settings.Current;
        Rows.Clear();
        foreach (var profile in settings.Profiles)
        {
            var picks = ChoicesFor(profile);
            var row = new AutoLoginRow
            {
                ProfileId = profile.Id,
                Name = AccountNames.Of(settings.Profiles, profile),
                Choices = picks.Select(c => c.Text).ToList(),
                Picks = picks,
                HasCharacters = profile.Characters.Count > 0,
                Index = IndexOf(profile),
                UsesOtp = profile.UseOtp,
                Restart = profile.RestartOnDrop,
            };
            row.Changed = Picked;
            row.RestartChanged = Switched;
            Rows.Add(row);
        }
        _loading = false;
        ShowLicence();
    }

    private void ShowLicence()
    {
        // These values are computed from settings. Holding _loading stops OnAcceptLicenceChanged
        // from saving the computed value as if the user had chosen it.
        _loading = true;
        LicenceForced = AutoLogin.LicenceForced(_settings.Current);
        AcceptLicence = AutoLogin.AcceptsLicence(_settings.Current);
        _loading = false;
    }

    // Saves the restart switch, and what switching it changes beyond that.
    private void Switched(AutoLoginRow row)
    {
        if (_loading)
            return;
        _settings.SaveChange(s =>
        {
            // The account may no longer be in settings, and then nothing is changed.
            var account = s.Profiles.FirstOrDefault(p => p.Id == row.ProfileId);
            if (account is not null)
                account.RestartOnDrop = row.Restart;
        });
        // Off, the record is dropped and forgotten, so neither the menu's reconnect nor the
        // supervisor has anything left to act on.
        if (!row.Restart && HookFiles.Dir is not null)
            Restart.Forget(row.ProfileId);
        // Switching restart on or off can change whether the licence option is forced on, so both
        // values are read again.
        ShowLicence();
    }

    // The pick, where the box index is the one fixed line above the account's own choices.
    private void Picked(AutoLoginRow row)
    {
        // An index outside Picks saves nothing, and neither does any change made while rows are
        // being filled.
        if (_loading || row.Index < 0 || row.Index >= row.Picks.Count)
            return;
        var pick = row.Picks[row.Index];
        _settings.SaveChange(s =>
        {
            var account = s.Profiles.FirstOrDefault(p => p.Id == row.ProfileId);
            if (account is null)
                return;
            account.AutoLoginCharacter = pick.Character;
            account.AutoLoginWorld = pick.World;
            account.AutoLoginSlot = pick.Slot;
        });
        // Picking an account's own character clears a slot the box did not show, which can be
        // the last thing asking for the licence to be accepted.
        ShowLicence();
    }

    partial void OnAcceptLicenceChanged(bool value)
    {
        // Only changes made on the page are saved, not values set by ShowLicence.
        if (!_loading)
            _settings.SaveChange(s => s.AcceptLicenceAgreement = value);
    }

    // The box's lines: nothing first, then the names the account has logged in as, then what the
    // game's character list shows -- a character by name, or a slot still to be worked out.
    private static IEnumerable<AutoLoginChoice> Shown(Account p) =>
        p.Characters.Select(c => new AutoLoginChoice(
            c.World is null ? c.Name : c.Name + " (" + c.World + ")", c.Name, c.World, null));

    private static AutoLoginChoice Slot(int n) => new($"Slot {n}", null, null, n);

    // An account picks by slot when it names no character and holds a slot. Built where the box
    // is built, so `Picks` lines up with it whatever the account's settings across a refresh.
    private static bool BySlot(Account p) => p.AutoLoginCharacter is null && AutoLogin.IsSlot(p.AutoLoginSlot);

    private static List<AutoLoginChoice> ChoicesFor(Account p)
    {
        // With no characters the box lists None then Slots 1 to 16, so Slot n lands on line n.
        if (p.Characters.Count == 0)
            return [new(NoneText, null, null, null), .. Enumerable.Range(1, 16).Select(Slot)];
        if (!BySlot(p))
            return [new(NoneText, null, null, null), .. Shown(p)];
        // Only the account's own slot is added, and always last, which IndexOf relies on.
        return [new(NoneText, null, null, null), .. Shown(p), Slot(p.AutoLoginSlot!.Value)];
    }

    private static int IndexOf(Account p)
    {
        if (!BySlot(p))
            return Math.Max(0, p.Characters.FindIndex(c => AutoLogin.Chosen(p, c) && p.AutoLoginCharacter is not null) + 1);
        return p.Characters.Count == 0 ? p.AutoLoginSlot!.Value : p.Characters.Count + 1;
    }
}
