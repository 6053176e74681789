using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

public partial class AddonsPluginsViewModel
{
    /// <summary>Called as the page is shown or hidden; showing it reads the folder again.</summary>
    public void VisibleChanged(bool visible)
    {
        _visible = visible;
        if (visible)
            Refreshing = RefreshAsync();
    }

    /// <summary>Called when the folder the page is for may have changed; read again only while the page is shown.</summary>
    internal void TargetChanged()
    {
        if (_visible)
            Refreshing = RefreshAsync();
    }

    /// <summary>
    /// Scans the folder the page is for now and builds the page from it. A change of folder first clears what
    /// was shown. A refresh that another one overtakes leaves its result unused.
    /// </summary>
    internal async Task RefreshAsync()
    {
        // Taken before any await, so a refresh started later makes this one's result stale.
        int mine = ++_refreshes;
        var target = _target();
        if (target != _shown)
        {
            _shown = null;
            _scan = null;
            _page = null;
            Status.Clear();
            Problem = null;
            IsWindower = false;
            IsAshita = false;
            Addons.Clear();
            Plugins.Clear();
            PolPlugins.Clear();
            // A non-null message hides the tabs. The Filter below then cuts the run down to the
            // page alone.
            Message = "Looking for addons and plugins...";
            // Until the scan is in, a Windower profile's card follows what the settings say about its list.
            SameListForEveryProfile = target.Platform == ThirdPartyHook.Windower
                && _settings.Current.WindowerAddonLists?
                    .GetValueOrDefault(target.Profile) is not { UseGlobal: false };
            Filter();
        }

        AddonsScan scan;
        try
        {
            scan = await RunScanForTest(() => AddonsPageBuilder.Scan(target));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the addons and plugins in {Folder}", target.Folder);
            // A refresh that has been overtaken drops its failure as well as its result.
            if (mine != _refreshes)
                return;
            _shown = target;
            _scan = null;
            Apply(AddonsPage.Empty(ErrorText.Of(ex, "Provenance couldn't read the addons and plugins in that folder.")));
            return;
        }

        if (mine != _refreshes)
            return;
        _shown = target;
        _scan = scan;
        await ReloadAsync(mine);
    }

    /// <summary>Builds the page for what the last scan found and the lists say now, off the UI thread.</summary>
    private async Task ReloadAsync(int mine)
    {
        var target = _shown;
        // While a change is being written, it builds the page itself, and it reloads afterwards if
        // a refresh came in meanwhile.
        if (target == null || Busy)
            return;
        var scan = _scan!;
        var page = await RunPageForTest(() => new(BuildPage(target, scan), null, null));
        // Checked again because a change may have started while this page was built. That change's
        // own page is what gets shown.
        if (mine != _refreshes || Busy)
            return;
        Apply(page.Page);
    }

    private AddonsPage BuildPage(AddonsTarget target, AddonsScan scan)
    {
        try
        {
            // The shared extras are copied too, for the same reason as the lists.
            return AddonsPageBuilder.Build(target, Lists(), _settings.Current.WindowerSharedExtras?.Copy(),
                scan, AutoLogin.AcceptsLicence(_settings.Current));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the addons and plugins in {Folder}", target.Folder);
            return AddonsPage.Empty(ErrorText.Of(ex, "Provenance couldn't read the addons and plugins in that folder."));
        }
    }

    /// <summary>
    /// A copy of every profile's list. The work runs on another thread, so it must not be handed the list the settings object holds: a toggle off that thread mutating the dictionary while someone reads it is a crash.
    /// </summary>
    private Dictionary<string, WindowerAddonList> Lists() =>
        (_settings.Current.WindowerAddonLists ?? new())
            .ToDictionary(kv => kv.Key, kv => kv.Value?.Copy()!, StringComparer.Ordinal);

    /// <summary>
    /// Runs a change off the UI thread and builds the page from what the folder then holds, then shows what
    /// the change had to say or why it failed.
    /// </summary>
    private async Task ChangeAsync(AddonsTarget target, Func<string?> change, Func<Exception, string> failure)
    {
        // Captured before the await: if a refresh lands while the change is written, the page built here is
        // for the old scan, so it is built again instead of being shown.
        int mine = _refreshes;
        var scan = _scan!;

        // Cleared first, so the status line only ever reports this change.
        Status.Clear();
        Busy = true;
        PageWork done;
        try
        {
            done = await RunPageForTest(() =>
            {
                string? note = null;
                Exception? failed = null;
                try
                {
                    note = change();
                }
                catch (Exception ex)
                {
                    failed = ex;
                }
                // Built whether or not the write went through: either way the page has to be told about the folder as it now is.
                return new(BuildPage(target, scan), note, failed);
            });
        }
        finally
        {
            // Exceptions from the change itself are caught inside the work and carried in the
            // result. This finally covers the work runner failing.
            Busy = false;
        }

        // A failure takes the place of any note.
        if (done.Failure is { } ex)
            Status.Fail(failure(ex));
        else if (done.Note is { } note)
            Status.Show(note);

        // Reference comparison: any new scan, even of the same folder, makes the built page stale.
        if (mine == _refreshes && scan == _scan)
            Apply(done.Page);
        else
            await ReloadAsync(_refreshes);
    }

    private void Apply(AddonsPage page)
    {
        _page = page;
        Message = page.Message;
        Intro = page.Intro;
        // Status is set before Apply in ChangeAsync. That means a problem whose text matches that
        // change's message isn't shown twice.
        Problem = page.Problem == Status.Text ? null : page.Problem;
        IsWindower = page.Message == null && page.Platform == ThirdPartyHook.Windower;
        IsAshita = page.Message == null && page.Platform == ThirdPartyHook.Ashita;
        SyncTabs(page);
        CardPlatform = page.Message != null ? null : page.Platform;
        SameListForEveryProfile = IsWindower && page.UseGlobal;
        CardHeading = IsAshita ? "Addons and plugins for the Ashita boot configuration"
            : SameListForEveryProfile ? "Addons and plugins for Windower"
            : "Addons and plugins for the Windower profile";
        CardName = SameListForEveryProfile ? "Every profile" : page.Display;
        // Writes the field rather than the setter, so showing the page never starts a write. The
        // notification moves the switch.
        _useGlobal = page.UseGlobal;
        OnPropertyChanged(nameof(UseGlobal));
        // Locked only when the page both uses the shared list and reports it locked.
        CanChangeUseGlobal = !page.UseGlobal || !page.ListLocked;
        Fill(Addons, page.Addons);
        Fill(Plugins, page.Plugins);
        Fill(PolPlugins, page.PolPlugins);
        Filter();
    }

    private void Fill(ObservableCollection<AddonRow> rows, List<RowData> data)
    {
        // Keys match case-insensitively. When two rows share a key, the first one kept is reused.
        var old = new Dictionary<string, AddonRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
            old.TryAdd(row.Key, row);
        var next = data.Select(d => old.TryGetValue(d.Listing.Key, out var row) ? row.Update(d) : new AddonRow(this, d)).ToList();
        // The same rows in the same order leave the collection alone and raise no change.
        if (next.SequenceEqual(rows))
            return;
        rows.Clear();
        foreach (var row in next)
            rows.Add(row);
    }

    private void Filter()
    {
        // A null separator splits on any whitespace. An empty search gives no words.
        var words = Search.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        foreach (var row in Addons.Concat(Plugins).Concat(PolPlugins))
            row.Visible = row.Matches(words);
        NoAddons = Nothing(Addons, _page?.NoAddons);
        NoPlugins = Nothing(Plugins, _page?.NoPlugins);
        // The PlayOnline list's heading says why some of its plugins stay off, and warns what the sandbox
        // does while it is on.
        NoPolPlugins = Nothing(PolPlugins, _page?.NoPolPlugins);
        _polHeading.Note = NoPolPlugins ?? (PolPlugins.Any(r => r.Visible && r.Incompatible)
            ? "The ones marked incompatible stay off whenever Provenance starts the game. Your Ashita settings aren't changed."
            : null);
        _polHeading.Warning = PolPlugins.Any(r => string.Equals(r.Key, "sandbox", StringComparison.OrdinalIgnoreCase) && r.On)
            ? SandboxText : null;

        // The flat run the page presents. A section's open state lives in shared
        // settings, so it decides which rows the run carries rather than whether
        // the section is on screen.
        List<object> next = [this];
        if (HasLists)
        {
            // Any tab number other than 1 or 2 shows the addons.
            var (heading, rows) = Tab switch
            {
                1 => (_pluginsHeading, Plugins),
                2 => (_polHeading, PolPlugins),
                _ => (_addonsHeading, Addons),
            };
            next.Add(heading);
            var visible = rows.Where(r => r.Visible).ToList();
            foreach (var section in _sections)
            {
                var shown = visible.Where(r => r.Group == section.Group).ToList();
                // A section with no visible rows is left out, heading and all.
                if (shown.Count == 0)
                    continue;
                // Its count keeps counting while it is folded, so shutting the drawer away doesn't blank out what is in it.
                section.Count = shown.Count;
                next.Add(section);
                if (SectionsOpen)
                    next.AddRange(shown);
            }
            next.AddRange(visible.Where(r => r.Group == null));
            next.Add(_end);
        }
        Sync(Items, next);
    }

    /// <summary>
    /// Whether the sections are open. Kept in the settings, so they stay as they were left.
    /// </summary>
    internal bool SectionsOpen => !_settings.Current.AddonSectionsFolded;

    internal void FoldSections(bool folded)
    {
        if (_settings.Current.AddonSectionsFolded == folded)
            return;
        // Saved before the sections are told and the run is rebuilt, so they read the new state.
        _settings.SaveChange(s => s.AddonSectionsFolded = folded);
        foreach (var section in _sections)
            section.FoldChanged();
        Filter();
    }

    /// <summary>
    /// Brings <paramref name="items"/> in line with <paramref name="next"/> by removing, moving and inserting
    /// items rather than replacing the collection, so what is already shown keeps its controls.
    /// </summary>
    private static void Sync(ObservableCollection<object> items, List<object> next)
    {
        var keep = new HashSet<object>(next, ReferenceEqualityComparer.Instance);
        // Runs backwards so each removal doesn't shift the indexes still to be checked.
        for (int i = items.Count - 1; i >= 0; i--)
            if (!keep.Contains(items[i]))
                items.RemoveAt(i);
        for (int i = 0; i < next.Count; i++)
        {
            if (i < items.Count && ReferenceEquals(items[i], next[i]))
                continue;
            // Earlier positions already match, so an item found here can only be further on. -1
            // means it isn't there yet. For example, [page, A, B] synced to [page, B, C] drops A,
            // keeps B and inserts C at 2.
            int at = items.IndexOf(next[i]);
            if (at > i)
                items.Move(at, i);
            else
                items.Insert(i, next[i]);
        }
    }

    private static string? Nothing(ObservableCollection<AddonRow> rows, string? none) =>
        rows.Count == 0 ? none
            : rows.Any(r => r.Visible) ? null
            : "Nothing here matches your search.";

    /// <summary>
    /// What the Install button does, for when a list has named a plugin or an addon that isn't on disk.
    /// </summary>
    private static Task<WindowerInstallResult> InstallFromWindower(string dir, string branch, AddonKind kind, string name) =>
        kind == AddonKind.Plugin
            ? new WindowerUpdater(dir, branch).InstallPluginAsync(name)
            : new WindowerUpdater(dir, branch).InstallAddonAsync(name);
}
