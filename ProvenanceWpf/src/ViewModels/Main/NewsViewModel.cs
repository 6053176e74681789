using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Provenance.Common.Feeds;
using Provenance.Wpf.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// The Main tab's News strip: news and status from the region's PlayOnline
/// pages (see <see cref="FeedService"/>), shown as image+title news cards
/// that slide automatically, and server status.
/// </summary>
public partial class NewsViewModel : ObservableObject
{
    private readonly FeedService _feeds;
    private readonly Action<string> _openLink;
    // The clock behind the worlds refresh, the banner slide and how long
    // stats placeholders stay: a test swaps it for one it owns.
    private readonly TimeProvider _time;
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    // How long server stats sit before updating: the online count goes stale
    // inside hours and regions shuffle.
    private static readonly TimeSpan WorldsMaxAge = TimeSpan.FromMinutes(10);

    // Which news index the banner slide came from, so the UI animates each
    // move once, whether it came from a click on a dot, the auto-slide or a
    // feed reload, and never from a re-selection (-1: first one).
    private int _slideFrom = -1;
    private readonly DispatcherTimer _slideTimer;
    // Periodic check while the window is shown; it re-reads only what is
    // older than its max age.
    private readonly DispatcherTimer _worldsTimer;
    private bool _worldsLoading, _feedsLoading, _feedsAgain, _worldsAgain;
    // So the banner doesn't slide while a reader is looking at it (hovering
    // it or its dots): no point rotating today's news under their click,
    // and the full content is still one click away on the site.
    private bool _slidesHeld;

    // The news cards the banner cycles through.
    public ObservableCollection<FeedItem> NewsItems { get; } = [];
    [ObservableProperty] private FeedItem? _currentNews;
    // The banner cycling through NewsItems; also what the dots map onto.
    [ObservableProperty]
    private int _currentNewsIndex;

    // Server status lives at the bottom of the News card (fetched with the
    // news); the Worlds are its detailed grid. Grouped so the card can drop
    // them as one unit when the news region splits off.
    public ObservableCollection<WorldStatus> Worlds { get; } = [];
    [ObservableProperty] private string _worldsSummary = "Checking server status...";
    [ObservableProperty] private string _worldsState = "";
    // Freshness of the displayed numbers (checked metric), and the summed
    // player count from the status page's own row lines (no refresh needed).
    [ObservableProperty] private string _worldsCheckedText = "";
    [ObservableProperty] private string _worldsTotalText = "";

    public ObservableCollection<FeedItem> StatusItems { get; } = [];
    [ObservableProperty] private bool _feedsLoaded;
    // True when news couldn't be loaded; the strip says so and offers retry.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeedsHint))]
    private bool _feedsFailed;

    public bool ShowLoadingHint => NewsItems.Count == 0;
    public string FeedsHint => FeedsFailed ? "PlayOnline news isn't available right now."
                             : FeedsLoaded ? "No news right now."
                             : "Loading PlayOnline news...";

    [RelayCommand]
    private async Task RetryFeeds()
    {
        // Clearing the flag first shows the loading hint during the retry.
        FeedsFailed = false;
        await LoadFeedsAsync();
    }

    /// <summary>Sum of the world player counts the status page shows on its
    /// own rows ("3,133 players"), formatted for the News card. Rows without
    /// a count (Characters, maintenance) are skipped; nothing counted shows
    /// nothing rather than a zero.</summary>
    public static string TotalOnlineText(IEnumerable<WorldStatus> worlds)
    {
        var counts = worlds.Where(w => w.Online is not null).Select(w => w.Online!.Value).ToList();
        if (counts.Count == 0) return "";
        // The invariant culture always groups with commas: 3133 and 1200 give "4,333".
        return counts.Sum().ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    // Signature of a list's content (all fields the cards render) so a
    // reload with the same items doesn't reset the banner and its timer.
    internal static string Signature(IEnumerable<FeedItem> items) =>
        string.Join("\n", items.Select(i => $"{i.Url}|{i.Title}|{i.Date:O}|{i.Category}|{i.Badge}"));

    public event Action<int>? Slid;
    // When the worlds status was last read (fetched).
    internal DateTime WorldsReadAt => _worldsAt;

    internal void KeepFeedsFresh()
    {
        // Marks both reads fresh for a day so neither refetches meanwhile.
        _worldsAt = _feedsAt = Now + TimeSpan.FromDays(1);
    }

    /// <summary>Informs the VM whether the host window is visible, cheap with
    /// hidden-to-tray main windows. Showing again re-reads only
    /// when the read is older than the max age.</summary>
    public void SetWindowShown(bool shown)
    {
        var wasShown = WindowShown;
        WindowShown = shown;
        RestartSlides();
        // Only the hidden-to-shown transition triggers a stale check. RestartSlides above has
        // already stopped the rotation while hidden.
        if (shown && !wasShown) _ = RefreshIfStaleAsync();
    }

    // When each part was last read: showing the window re-fetches only what
    // is older than its own max age, so old Worlds data doesn't re-render
    // just because the window opened.
    private DateTime _worldsAt = DateTime.MinValue, _feedsAt = DateTime.MinValue;
    private static readonly TimeSpan FeedsMaxAge = TimeSpan.FromMinutes(30);

    public bool WindowShown { get; private set; } = true;

    private async Task RefreshIfStaleAsync()
    {
        // Worlds are read before news and not in parallel, each only when past its own max age.
        if (Now - _worldsAt >= WorldsMaxAge) await LoadWorldsAsync();
        if (Now - _feedsAt >= FeedsMaxAge) await LoadFeedsAsync(false);
    }

    public NewsViewModel(FeedService feeds, UiThread ui, Action<string> openLink, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _feeds = feeds;
        _openLink = openLink;
        _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _slideTimer.Tick += (_, _) => AdvanceNews(1);
        _worldsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _worldsTimer.Tick += async (_, _) =>
        { // visible only: stale data refreshes when the window shows.
            // Ticks while hidden do nothing; the next show checks for stale data instead.
            if (WindowShown) await RefreshIfStaleAsync();
        };
        // The news region changed: reload the news and the worlds for it.
        _feeds.RegionChanged += (_, _) => ui.Post(async () => { await LoadFeedsAsync(true); _worldsAgain = true; await LoadWorldsAsync(); });
    }

    [RelayCommand]
    private void OpenServerStatus() => _openLink(_feeds.ServicePageUrl);

    public async Task LoadFeedsAsync(bool again = false)
    {
        // Overlapping loads don't run twice. A request with again set is remembered, and one more
        // load runs after the current one finishes.
        if (_feedsLoading) { _feedsAgain |= again; return; }
        _feedsLoading = true;
        try
        {
        var (news, status) = await _feeds.LoadAsync();
        // The read time moves only when something came back, so an empty read is retried at the
        // next stale check.
        if (news.Items.Count + status.Items.Count > 0) _feedsAt = Now;
        var items = (await _feeds.WithLocalImagesAsync(news.Items.Take(5).ToList())).ToList();
        // A failed fetch would wipe the card (and briefly show its
        // "no news" placeholder); keep what's showing instead.
        if (items.Count + status.Items.Count == 0 && FeedsLoaded) return;
        // Only replace when the content differs: a reload with the
        // same entries would reset the banner and restart its timer.
        if (Signature(items) != Signature(NewsItems))
        {
            var keepUrl = CurrentNews?.Url;
            NewsItems.Clear();
            foreach (var i in items) NewsItems.Add(i);
            // FindIndex gives -1 when the card that was showing is gone. Math.Max then falls back
            // to the first card.
            var at = keepUrl is null ? 0 : Math.Max(0, items.FindIndex(n => n.Url == keepUrl));
            CurrentNewsIndex = at;
            // Set directly because the index may not change (0 stays 0). The property then raises
            // no change, and OnCurrentNewsIndexChanged never updates CurrentNews.
            CurrentNews = NewsItems.ElementAtOrDefault(at);
        }
        var statusItems = status.Items.Take(4).ToList();
        if (Signature(statusItems) != Signature(StatusItems))
        {
            StatusItems.Clear();
            foreach (var s in statusItems) StatusItems.Add(s);
        }
        FeedsLoaded = NewsItems.Count > 0 || StatusItems.Count > 0;
        // Failed means nothing at all is showing after the read, neither news nor status.
        FeedsFailed = !FeedsLoaded;
        // ShowLoadingHint is computed from NewsItems.Count and raises no change of its own.
        OnPropertyChanged(nameof(ShowLoadingHint));
        OnPropertyChanged(nameof(FeedsHint));
        RestartSlides(); // the banner's rotation picks up the new set
        }
        catch (Exception ex) { Log.Warning(ex, "Loading news and status failed"); FeedsFailed = !FeedsLoaded; }
        finally
        {
            _feedsLoading = false;
            // The follow-up load starts only after the flag is cleared, so it runs once and is not
            // awaited here.
            if (_feedsAgain) { _feedsAgain = false; _ = LoadFeedsAsync(); }
        }
    }

    private void AdvanceNews(int delta)
    {
        if (NewsItems.Count == 0) return;
        // C#'s % keeps the sign of the left side, so the count is added back before the second
        // modulo. With 5 cards at index 0 and delta -1, (-1 % 5 + 5) % 5 is 4, the last card.
        CurrentNewsIndex = ((CurrentNewsIndex + delta) % NewsItems.Count + NewsItems.Count) % NewsItems.Count;
    }

    partial void OnCurrentNewsIndexChanged(int value)
    {
        RaiseSlid(value);
        // Guards the indexer; a cleared or out-of-range index leaves CurrentNews as it is.
        if (value < 0 || value >= NewsItems.Count) return;
        CurrentNews = NewsItems[value];
        // Any move, manual or automatic, gives the new card a full interval before the next slide.
        RestartSlides();
    }

    partial void OnFeedsLoadedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLoadingHint));
        OnPropertyChanged(nameof(FeedsHint));
    }

    // Tells the view which way to slide the poster, exactly once per move:
    // from a re-selection of the same card there is nothing to play.
    private void RaiseSlid(int now)
    {
        var count = NewsItems.Count;
        var prev = _slideFrom;
        if (now < 0) return; // cleared: nothing yet to compare against
        _slideFrom = now;
        // A previous index that is out of range after the list shrank, or equal to the new one,
        // records the position but plays no slide.
        if (count <= 1 || prev < 0 || prev >= count || prev == now) return;
        // Moves across the wrap count as one step. With 5 cards, 4 to 0 slides forward (1) and 0
        // to 4 slides back (-1). Any other jump, such as a dot click, slides by the sign of the
        // difference.
        Slid?.Invoke(now == (prev + 1) % count ? 1
                   : now == (prev - 1 + count) % count ? -1
                   : Math.Sign(now - prev));
    }

    [RelayCommand]
    private void NextNews() => AdvanceNews(1);

    [RelayCommand]
    private void PrevNews() => AdvanceNews(-1);

    [RelayCommand]
    private void OpenCurrentNews()
    {
        if (CurrentNews?.Url is { Length: > 0 } url) _openLink(url);
    }

    /// <summary>Holds or releases the banner's slide.</summary>
    public void HoldSlides(bool hold)
    {
        _slidesHeld = hold;
        RestartSlides();
    }

    private void RestartSlides()
    {
        _slideTimer.Stop();
        // Rotation needs more than one card, a shown window and no hold.
        if (!_slidesHeld && WindowShown && NewsItems.Count > 1) _slideTimer.Start();
    }

    /// <summary>Called by the view when the current banner image fails to
    /// load: drops the bad poster URL (remembered for the session) and
    /// presents the item without it, so it shows its own title card.</summary>
    public void BannerFailed()
    {
        // Only a card that still has an image URL is changed, so a second failure does nothing.
        if (CurrentNews is not { ImageUrl: { } url } item) return;
        BannerImages.Forget(url);
        var i = NewsItems.IndexOf(item);
        var updated = item with { ImageUrl = null };
        // The copy replaces the card in the list too, so cycling back to it shows the title card
        // again. The index is -1 when the card has already left the list.
        if (i >= 0) NewsItems[i] = updated;
        CurrentNews = updated;
    }


    public async Task LoadWorldsAsync()
    {
        // An overlapping caller (the timer, the window showing) just skips
        // the refresh; a region switch runs one more read after it.
        if (_worldsLoading) return;
        _worldsLoading = true;
        _worldsAgain = false;
        try
        {
        var result = await _feeds.LoadWorldsAsync();
        // The periodic check starts only after a worlds read returns without throwing.
        _worldsTimer.Start();
        var items = result.Items;
        if (items.Count == 0)
        {
            // A read that found nothing (flap, bad login): keep what's showing; only a cold
            // window says so, and the numbers leave with the read.
            if (Worlds.Count == 0) { WorldsSummary = "Server status isn't available"; WorldsState = ""; }
            for (var i = 0; i < Worlds.Count; i++)
                if (Worlds[i].Online is not null) Worlds[i] = Worlds[i] with { Online = null };
            WorldsTotalText = "";
            return;
        }
        // A stale read doesn't count as fresh.
        if (!result.Stale) _worldsAt = Now;
        // Assumes a read with items carries At. A null throws here and is logged below, leaving
        // the previous grid in place.
        WorldsCheckedText = $"Checked at {result.At!.Value.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture)}";
        Worlds.Clear();
        // A stale read shows the worlds without their player counts.
        foreach (var w in items) Worlds.Add(result.Stale ? w with { Online = null } : w);
        // total players straight from the status page's counts (the row's own
        // "N players" caption)
        WorldsTotalText = TotalOnlineText(Worlds);
        var (state, summary) = WorldsOverview.Of(items);
        WorldsState = state;
        WorldsSummary = summary;
        }
        catch (Exception ex) { Log.Warning(ex, "Loading server status failed"); }
        finally
        {
            _worldsLoading = false;
            if (_worldsAgain) { _worldsAgain = false; _ = LoadWorldsAsync(); }
        }
    }

}
