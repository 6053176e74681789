using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The settings page that lists a game folder's Windower or Ashita addons and plugins, each with a switch.
/// What the rows say is worked out in <see cref="AddonsPageBuilder.Build"/>; this keeps the page's lists
/// in step with it and writes the switches.
/// </summary>
public partial class AddonsPluginsViewModel : ObservableObject
{
    /// <summary>
    /// Shown as the PlayOnline heading's warning while a plugin keyed "sandbox" is on, whatever the
    /// search hides.
    /// </summary>
    private const string SandboxText = "With sandbox on, the game only gets the game settings saved in this boot configuration. Set them on the Game page and save them there.";

    private readonly ISettingsService _settings;
    private readonly Func<AddonsTarget> _target;
    private readonly WindowerInstaller _install;

    private readonly AddonsHeading _addonsHeading = new AddonsHeading();
    private readonly AddonsHeading _pluginsHeading = new AddonsHeading();
    private readonly AddonsHeading _polHeading = new AddonsHeading(
        "Plugins Ashita loads into PlayOnline before the game starts.");
    /// <summary>
    /// Closes the run after the last row. Having its own instance lets Sync keep it in place from
    /// one run to the next.
    /// </summary>
    private readonly AddonsHeading _end = new AddonsHeading();
    private readonly List<AddonsSection> _sections;

    private AddonsTarget? _shown;
    private AddonsScan? _scan;
    private AddonsPage? _page;
    /// <summary>
    /// Each refresh takes the next number and uses its result only if no later refresh has started
    /// since.
    /// </summary>
    private int _refreshes;
    private int _tab;
    private bool _visible;
    private bool _useGlobal;

    public AddonsPluginsViewModel(ISettingsService settings, Func<AddonsTarget> target, WindowerInstaller? install = null)
    {
        _settings = settings;
        _target = target;
        // Tests can pass their own installer. Otherwise rows are fetched through WindowerUpdater.
        _install = install ?? InstallFromWindower;
        _sections = AddonsPageBuilder.Groups.All
            .Select(g => new AddonsSection(this, g)).ToList();
        // Sits ahead of every list in the flat run the template shows.
        Items.Add(this);
    }

    /// <summary>
    /// The flat run the page shows for the tab in front: the page itself, the tab's heading, each section
    /// that has visible rows followed by those rows while sections are open, the rows without a section,
    /// and an end marker.
    ///
    /// Every change keeps the instances the run already holds, so the template isn't made to build their
    /// controls all over again.
    /// </summary>
    public ObservableCollection<object> Items { get; } = new();

    /// <summary>The tabs above the list. An Ashita folder adds a third, for the plugins it loads into PlayOnline.</summary>
    public ObservableCollection<string> Tabs { get; } = new() { "Addons", "Plugins" };

    /// <summary>Which tab is in front, kept within <see cref="Tabs"/>.</summary>
    public int Tab
    {
        get => _tab;
        set
        {
            // The value is clamped before it is stored: with two tabs, 5 becomes 1 and -1 becomes
            // 0. When the clamped value equals the current tab, the title isn't raised and the
            // list isn't filtered again.
            if (!SetProperty(ref _tab, Math.Clamp(value, 0, Tabs.Count - 1)))
                return;
            OnPropertyChanged(nameof(PageTitle));
            Filter();
        }
    }

    /// <summary>The name of the tab in front, or "Addons and plugins" while there are no lists to show.</summary>
    public string PageTitle => HasLists ? Tabs[Tab] : "Addons and plugins";

    [ObservableProperty]
    private string _search = "";

    /// <summary>
    /// What the page is saying about the folder instead of showing it: the scan not having finished, or the
    /// folder not being one the page could read. When this is set the tabs and everything under them are hidden.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLists), nameof(PageTitle))]
    private string? _message = "";

    /// <summary>What the page says above its tabs about the folder it found.</summary>
    [ObservableProperty]
    private string _intro = "";

    /// <summary>What the last change or install came to.</summary>
    public StatusLine Status { get; } = new();

    /// <summary>What the card above the lists is headed.</summary>
    [ObservableProperty]
    private string _cardHeading = "";

    [ObservableProperty]
    private string _cardName = "";

    /// <summary>What is wrong with the folder, unless the status line already says it. Null when nothing is.</summary>
    [ObservableProperty]
    private string? _problem;

    [ObservableProperty]
    private bool _isWindower;

    [ObservableProperty]
    private bool _isAshita;

    /// <summary>The platform the card shows, or null while the page has a message instead of lists.</summary>
    [ObservableProperty]
    private ThirdPartyHook? _cardPlatform;

    [ObservableProperty]
    private bool _canChangeUseGlobal = true;

    /// <summary>
    /// What a list says in place of its rows: the page's reason for it being empty, or that nothing in it
    /// matches the search. Null while it shows rows.
    /// </summary>
    [ObservableProperty]
    private string? _noAddons;

    [ObservableProperty]
    private string? _noPlugins;

    /// <summary>Why the list of Ashita's PlayOnline plugins shows nothing. Null when it shows rows.</summary>
    [ObservableProperty]
    private string? _noPolPlugins;

    /// <summary>
    /// Whether the Windower profile uses the list every profile shares, which the card then names as such
    /// rather than printing the profile's name.
    /// </summary>
    [ObservableProperty]
    private bool _sameListForEveryProfile;

    /// <summary>
    /// The last switch being written, together with the page being built again afterwards, so a caller can
    /// wait for it.
    /// </summary>
    internal Task Changing { get; private set; } = Task.CompletedTask;

    /// <summary>The last refresh of the page, so a caller can wait for it.</summary>
    internal Task Refreshing { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Where the scan and the building of the page run, off the UI thread. Plain Task.Run, unless a test
    /// sets its own.
    /// </summary>
    internal Func<Func<AddonsScan>, Task<AddonsScan>> RunScanForTest { get; set; } = work => Task.Run(work);
    /// <summary>
    /// The page work also carries what a change had to say or the exception it threw, so they reach
    /// the UI thread together.
    /// </summary>
    internal Func<Func<PageWork>, Task<PageWork>> RunPageForTest { get; set; } = work => Task.Run(work);

    /// <summary>
    /// How a row's file or folder is shown in Explorer, with whether it is a file. A test can replace it.
    /// </summary>
    internal Action<string, bool> ShowInExplorerForTest { get; set; } = (path, isFile) =>
    {
        if (isFile)
            Explorer.ShowFile(path);
        else
            Explorer.ShowFolder(path);
    };

    /// <summary>
    /// How a row's documentation is opened, and how a readme the page reads as text is shown. Tests can replace them.
    /// </summary>
    internal Action<AddonDocs> OpenDocsForTest { get; set; } = DocsOpener.Open;
    internal Action<string, string, bool> ShowReadmeForTest { get; set; } = DocsOpener.ShowText;

    /// <summary>The rows of each list, whether or not the search hides them.</summary>
    public ObservableCollection<AddonRow> Addons { get; } = new();
    public ObservableCollection<AddonRow> Plugins { get; } = new();

    /// <summary>Plugins Ashita loads into PlayOnline, before the game starts. Only on an Ashita boot configuration.</summary>
    public ObservableCollection<AddonRow> PolPlugins { get; } = new();

    private void SyncTabs(AddonsPage page)
    {
        if (page.Message != null)
            return;
        if (IsAshita)
        {
            // The guard keeps a second refresh of an Ashita folder from adding the tab twice.
            if (Tabs.Count == 2)
                Tabs.Add("PlayOnline Plugins");
        }
        else if (Tabs.Count == 3)
        {
            // Back on Windower, which has no PlayOnline list. The first tab is put in front before the third
            // goes, so the page isn't left on a tab that no longer exists.
            Tab = 0;
            Tabs.RemoveAt(2);
        }
    }

    /// <summary>
    /// Whether the shared-list switch can be used: the page allows it, and no change is being written.
    /// </summary>
    public bool UseGlobalEnabled => CanChangeUseGlobal && !Busy;

    /// <summary>
    /// Held while a change is being written, which is what <see cref="UseGlobalEnabled"/> and the rows watch.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UseGlobalEnabled))]
    private bool _busy;

    /// <summary>Whether the page shows its lists rather than a message.</summary>
    public bool HasLists => Message == null;

    /// <summary>Which list the page is showing: this profile's, or the one every profile shares.</summary>
    public bool UseGlobal
    {
        get => _useGlobal;
        set
        {
            if (value == _useGlobal)
                return;
            // A change is refused while another is being written, when the folder isn't Windower,
            // or before a page is built. In that case the field keeps its value.
            if (!Busy && _shown is { Platform: ThirdPartyHook.Windower } target
                         && target.Folder is { } dir
                         && _page is { } page)
            {
                // Stored before the write starts, so the switch holds its new position while busy.
                // Apply later replaces it with what the rebuilt page read.
                _useGlobal = value;
                Changing = ChangeAsync(target, () =>
                {
                    AddonSwitches.SetUseGlobal(_settings, dir, page.Key, value);
                    // Null means the change has nothing for the status line.
                    return null;
                }, ex =>
                {
                    Log.Warning(ex, "Could not change whether {Profile} uses the shared list", page.Key);
                    return ErrorText.Of(ex, "Provenance couldn't save that change.");
                });
            }
            // Raised even when the change was refused, so a bound switch goes back to the value
            // actually held.
            OnPropertyChanged(nameof(UseGlobal));
        }
    }

    partial void OnSearchChanged(string value) => Filter();

    partial void OnCanChangeUseGlobalChanged(bool value) => OnPropertyChanged(nameof(UseGlobalEnabled));

    partial void OnNoAddonsChanged(string? value) => _addonsHeading.Note = value;

    partial void OnNoPluginsChanged(string? value) => _pluginsHeading.Note = value;

    partial void OnBusyChanged(bool value)
    {
        // Rows compute their own enabled state from Busy, so each is told when it flips.
        foreach (var row in Addons.Concat(Plugins).Concat(PolPlugins))
            row.OwnerBusyChanged();
    }

    /// <summary>
    /// Turns a row on or off. The list is written off the UI thread, because the file can be held by the
    /// launcher or the game. False when there is nothing to write to, or a change is already being written.
    /// </summary>
    internal bool Switch(AddonRow row, bool on)
    {
        // Only one write runs at a time, and Changing only ever holds the latest.
        if (Busy
            || _shown is not { } target || target.Folder is not { } dir || _page is not { } page)
            return false;

        // Read here, on the UI thread, rather than inside the write.
        var offered = (_scan as WindowerScan)?.Offered(row.Kind, row.Key);
        Changing = ChangeAsync(target, () =>
        {
            switch (target.Platform)
            {
                case ThirdPartyHook.Windower:
                    AddonSwitches.SwitchWindower(_settings, dir, page.Key, row.Kind, row.Key, on, offered);
                    break;
                case ThirdPartyHook.Ashita:
                    // Ashita's list belongs to the boot configuration, and writing it can have something to say.
                    return AddonSwitches.SwitchAshita(dir, target.Profile, row.Kind, row.Key, row.Name, on);
            }
            // For any other platform nothing is written, but the page is still built again.
            return null;
        }, ex =>
        {
            Log.Warning(ex, "Could not turn {Name} {State}", row.Key, on ? "on" : "off");
            return ErrorText.Of(ex, "Provenance couldn't save that change. If the file is open in another program, close it and try again.");
        });
        // True means a write was started, not that it worked. A failure shows up on the status
        // line.
        return true;
    }
}
