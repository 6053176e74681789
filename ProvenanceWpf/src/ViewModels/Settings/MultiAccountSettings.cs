using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary> One account's row in the multi-account list. </summary>
public sealed partial class MultiAccountRow : ObservableObject
{
    /// <summary> Switching this on clears the last problem. </summary>
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _problem;

    /// <summary> The profile or boot configuration this account starts on, as the picker shows it.
    /// Only meaningful with a third-party hook. </summary>
    [ObservableProperty] private string _thirdPartyHookProfile = "";

    /// <summary> Set when the account's credentials were refused: such an account stays switched
    /// off when the list is saved. </summary>
    [ObservableProperty] private bool _credentialsRefused;

    /// <summary>
    /// Says that a switched-on account has no profile or configuration picked. Distinct from
    /// Problem, which is the last sign-in's answer. Not part of the saved list.
    /// </summary>
    [ObservableProperty] private string? _profileNeeded;
    internal Action? Changed;

    /// <summary> The account id the order and the list stored say. </summary>
    public required string ProfileId { get; init; }
    /// <summary> The account's name, for display. </summary>
    public required string Name { get; init; }

    partial void OnEnabledChanged(bool value) { if (value) Problem = null; Changed?.Invoke(); }
    partial void OnThirdPartyHookProfileChanged(string value) => Changed?.Invoke();
}

/// <summary>
/// The multiple-account start settings: the accounts' order, which are switched on, and the
/// third-party hook profile each starts on, along with the run's options.
/// </summary>
public partial class MultiAccountSettings : ObservableObject
{
    private readonly HookSettings _hook;
    private readonly ISettingsService _settings;
    private readonly SettingsContext _context;
    private bool _loadingMulti;

    internal MultiAccountSettings(HookSettings hook, ISettingsService settings, SettingsContext context)
    {
        _hook = hook;
        _settings = settings;
        _context = context;
        // The hook's lists or platform can change after the accounts were loaded.
        hook.ListsRefreshed += () => RefreshMultiChoices();
        // The event's argument becomes platformChanged. When it is true, every row is reset and
        // the stored picks are cleared.
        hook.PlatformSwitched += RefreshMultiChoices;
        hook.AccountsReload += Load;
    }

    /// <summary> The account rows, in the order the launcher tries them. </summary>
    public ObservableCollection<MultiAccountRow> MultiAccountRows { get; } = new ObservableCollection<MultiAccountRow>();

    /// <summary>
    /// The hook's profiles, or the configs it can boot: what a hook-switched account starts on,
    /// "leave as is" first.
    /// </summary>
    public ObservableCollection<string> MultiProfileChoices { get; } = new ObservableCollection<string>();

    /// <summary> The multi-account run's options, saved as they change. </summary>
    [ObservableProperty] private bool _multiContinueOnError;
    [ObservableProperty] private bool _multiCloseWhenFinished;
    [ObservableProperty] private bool _multiStartAtOpen;

    partial void OnMultiContinueOnErrorChanged(bool value) => SaveUnlessLoading(s => s.MultiContinueOnError = value);
    partial void OnMultiCloseWhenFinishedChanged(bool value) => SaveUnlessLoading(s => s.MultiCloseWhenFinished = value);
    partial void OnMultiStartAtOpenChanged(bool value) => SaveUnlessLoading(s => s.MultiStartAtOpen = value);

    /// <summary>
    /// The options, saved as they change. Off while a Load is filling the rows in:
    /// those writes would save just what was read, which isn't a change.
    /// </summary>
    private void SaveUnlessLoading(Action<LauncherSettings> change)
    {
        if (!_loadingMulti) _settings.SaveChange(change);
    }

    /// <summary> The picker's first entry, which leaves the hook's profile as it is. </summary>
    public string ProfileDefaultChoice => _hook.IsAshita ? "Select Ashita boot configuration..." : "Select Windower profile...";

    public bool MultiHasThirdPartyHook => _hook.Hook != ThirdPartyHook.None;

    /// <summary> What the rows say the launcher starts each account on. </summary>
    public string MultiProfileLabel => _hook.IsAshita ? "Ashita boot configuration" : "Windower profile";

    /// <summary> Whether a multi-account run is under way. </summary>
    public bool MultiRunGoing => _context.MultiRunning();
    public bool MultiEditable => MultiHasThirdPartyHook && !MultiRunGoing;

    /// <summary>
    /// Called when a multi-account run starts or ends: reloads the rows and the controls' state.
    /// </summary>
    public void RunChanged()
    {
        // Reloaded before the run state is raised, so the rows match the stored list when the
        // controls lock or unlock.
        Load();
        OnPropertyChanged(nameof(MultiRunGoing));
        OnPropertyChanged(nameof(MultiEditable));
    }

    /// <summary> Whether each account was switched on as last loaded or saved, by account id. </summary>
    private Dictionary<string, bool> _multiEnabledAsKnown = new Dictionary<string, bool>();
    internal void Load()
    {
        // Held up so the option setters below don't save what was just read. Each row's handler is
        // attached only after the row is built, so the row's initial values don't save either.
        _loadingMulti = true;
        MultiAccountRows.Clear();
        var s = _settings.Current;
        RememberMulti(s.MultiAccounts);
        MultiContinueOnError = s.MultiContinueOnError;
        MultiCloseWhenFinished = s.MultiCloseWhenFinished;
        MultiStartAtOpen = s.MultiStartAtOpen;
        // Account ids must be unique: ToDictionary throws on a repeated one.
        var byId = s.Profiles.ToDictionary(p => p.Id);
        // The stored order first, then any accounts the list doesn't know yet.
        var ids = s.MultiAccounts.Select(e => e.ProfileId).Where(byId.ContainsKey)
            .Concat(s.Profiles.Select(p => p.Id))
            .Distinct().ToList();
        // A stored entry whose account no longer exists gets no row, so the next SaveMulti drops
        // it.
        foreach (var id in ids)
        {
            // An account with no stored entry starts switched off, with no problem and no refusal.
            var e = s.MultiAccounts.FirstOrDefault(x => x.ProfileId == id);
            var a = byId[id];
            // Problem is set after Enabled because switching on clears Problem, and the stored
            // problem must survive.
            var row = new MultiAccountRow
            {
                ProfileId = id,
                Name = AccountNames.Of(s.Profiles, a),
                Enabled = e?.Enabled ?? false,
                Problem = e?.Problem,
                CredentialsRefused = e?.CredentialsRefused ?? false,
                // A stored profile carries over; an account never given one starts as "leave as is".
                ThirdPartyHookProfile = ToChoice(e?.ThirdPartyHookProfile),
            };
            // Saved as it changes.
            row.Changed = () => { SaveMulti(); NoteUnpicked(); };
            MultiAccountRows.Add(row);
        }
        _loadingMulti = false;
        // Called after the flag is lowered, since it raises and lowers the flag itself. It also
        // turns a stored pick the list doesn't offer into "leave as is".
        RefreshMultiChoices();
    }

    /// <summary>
    /// The loaded list behind the rows' values: the Windower profiles, or the Ashita configs,
    /// whichever the run says. Null where the run has no third-party hook.
    /// </summary>
    private ObservableCollection<HookProfileItem>? ChoiceItems => _hook.Hook switch
    {
        ThirdPartyHook.Ashita => _hook.AshitaBootConfigs,
        ThirdPartyHook.Windower => _hook.WindowerProfiles,
        _ => null,
    };

    /// <summary>
    /// The stored pick as the box says it: a known profile or config by name, an unknown one as
    /// it is stored, nothing as "leave as is".
    /// </summary>
    private string ToChoice(string? stored) =>
        stored is null ? ProfileDefaultChoice : (ChoiceItems is { } items ? HookSettings.Item(items, stored)?.Display : null) ?? stored;

    /// <summary>
    /// The box as the stored value: "leave as is" stores nothing; anything else is the item's
    /// name or, for a name the list doesn't know, exactly what was typed.
    /// </summary>
    private string? FromChoice(string? choice) =>
        choice == ProfileDefaultChoice ? null : ChoiceItems?.FirstOrDefault(i => i.Display == choice)?.Name ?? choice;

    /// <summary>
    /// The choices as the run says, for each row. A platform switch resets them: a profile chosen
    /// for the other platform means nothing here.
    /// </summary>
    private void RefreshMultiChoices(bool platformChanged = false)
    {
        // Setting the rows' values below would save each row: it's only what was already loaded.
        _loadingMulti = true;
        MultiProfileChoices.Clear();
        MultiProfileChoices.Add(ProfileDefaultChoice);
        foreach (var item in ChoiceItems ?? Enumerable.Empty<HookProfileItem>()) MultiProfileChoices.Add(item.Display);
        foreach (var row in MultiAccountRows)
        {
            var stored = platformChanged ? ProfileDefaultChoice : ToChoice(_settings.Current.MultiAccounts.FirstOrDefault(e => e.ProfileId == row.ProfileId)?.ThirdPartyHookProfile);
            // A stored name the list doesn't offer shows as "leave as is". The store keeps the
            // name until the next SaveMulti, which writes null for it.
            row.ThirdPartyHookProfile = MultiProfileChoices.Contains(stored) ? stored : ProfileDefaultChoice;
        }
        _loadingMulti = false;
        // The stored picks are cleared only after the rows are reset. This goes through
        // SaveChange, which the flag doesn't hold back.
        if (platformChanged) ClearMultiProfiles();
        OnPropertyChanged(nameof(ProfileDefaultChoice));
        OnPropertyChanged(nameof(MultiHasThirdPartyHook));
        OnPropertyChanged(nameof(MultiEditable));
        OnPropertyChanged(nameof(MultiProfileLabel));
        NoteUnpicked();
    }

    /// <summary>
    /// Say, on each switched-on account, that nothing has been picked. Without a third-party hook
    /// there is nothing to pick.
    /// </summary>
    private void NoteUnpicked()
    {
        foreach (var row in MultiAccountRows)
            row.ProfileNeeded = MultiHasThirdPartyHook && row.Enabled && row.ThirdPartyHookProfile == ProfileDefaultChoice
                ? $"Choose the {MultiProfileLabel} {row.Name} starts with."
                : null;
    }

    /// <summary> Forgets the stored picks, which belong to the other platform. </summary>
    private void ClearMultiProfiles()
    {
        // With nothing to clear, nothing is written.
        if (_settings.Current.MultiAccounts.Where(e => e.ThirdPartyHookProfile != null).ToList().Count == 0) return;
        _settings.SaveChange(s =>
        {
            foreach (var e in s.MultiAccounts.Where(e => e.ThirdPartyHookProfile != null)) { e.ThirdPartyHookProfile = null; }
        });
    }

    /// <summary>
    /// Writes the rows as edited, in their order. An account whose credentials were refused, or
    /// which the stored list has switched off since it was last known switched on, stays
    /// switched off with its stored problem.
    /// </summary>
    private void SaveMulti()
    {
        // Edits made during a run aren't written. RunChanged reloads the rows from the stored list
        // when the run ends.
        if (_loadingMulti || MultiRunGoing) return;
        var stored = _settings.Current.MultiAccounts;
        var rows = new System.Collections.Generic.List<Provenance.Common.Settings.MultiAccountEntry>();
        // Raised while rows are corrected below: setting r.Enabled fires Changed, which would
        // otherwise re-enter SaveMulti.
        _loadingMulti = true;
        try
        {
            foreach (var r in MultiAccountRows)
            {
                // CredentialsRefused is never taken from the row. It stays false here unless
                // carried over from the stored entry below.
                var entry = new Provenance.Common.Settings.MultiAccountEntry
                {
                    ProfileId = r.ProfileId, Enabled = r.Enabled,
                    ThirdPartyHookProfile = FromChoice(r.ThirdPartyHookProfile),
                    Problem = r.Problem,
                };
                var last = stored.FirstOrDefault(e => e.ProfileId == r.ProfileId);
                // Stays off if the stored list refuses the credentials, or has the account off
                // though it was last known on. An account known off and switched on here passes.
                if (last != null && (last.CredentialsRefused || (!last.Enabled && _multiEnabledAsKnown.GetValueOrDefault(r.ProfileId))))
                {
                    entry.Enabled = false;
                    entry.Problem = last.Problem;
                    entry.CredentialsRefused = last.CredentialsRefused;
                    // The row shows what the list now says.
                    r.Enabled = false;
                    r.Problem = entry.Problem;
                    r.CredentialsRefused = last.CredentialsRefused;
                }
                rows.Add(entry);
            }
        }
        finally
        {
            // Lowered in finally so a throw can't leave every later save suppressed.
            _loadingMulti = false;
        }
        _settings.Current.MultiAccounts = rows;
        _settings.Save(_settings.Current);
        // The list just written becomes the known state that the next save compares against.
        RememberMulti(rows);
    }

    /// <summary>
    /// Notes which accounts the given list has switched on.
    /// </summary>
    private void RememberMulti(System.Collections.Generic.IEnumerable<Provenance.Common.Settings.MultiAccountEntry> stored)
    {
        // Grouped first so a repeated account id takes its first entry instead of making
        // ToDictionary throw.
        _multiEnabledAsKnown = stored.GroupBy(e => e.ProfileId).ToDictionary(g => g.Key, g => g.First().Enabled);
    }

    [RelayCommand]
    private void MoveMultiUp(MultiAccountRow? row) => MoveMulti(row, -1);
    [RelayCommand]
    private void MoveMultiDown(MultiAccountRow? row) => MoveMulti(row, 1);

    /// <summary> Moves a row by the given step within the list, and saves the order. </summary>
    private void MoveMulti(MultiAccountRow? row, int by)
    {
        if (row is null) return;
        var i = MultiAccountRows.IndexOf(row);
        var to = i + by;
        // A row not in the list, or a move past either end, does nothing. For example, moving the
        // first row up gives a target of -1.
        if (i < 0 || to < 0 || to >= MultiAccountRows.Count) return;
        MultiAccountRows.Move(i, to);
        SaveMulti();
    }
}
