using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Serilog;
using System.Runtime.InteropServices;

namespace Provenance.Common.Feeds;

/// <summary>
/// Feed and world-status refresh for the launcher window. Must not stall the UI
/// thread: the network fetch runs on whatever thread awaits it.
///
/// <para>The feed is fetched from a worker (<see cref="Worker"/> below) that serves
/// the Square Enix feed. The region is resolved from settings when each load begins
/// rather than latched at construction.</para>
/// </summary>
public sealed class FeedService
{
    private ISettingsService settings;

    /// <summary>
    /// The worker Provenance fetches the Square Enix feed from, unless
    /// <see cref="LauncherSettings.FeedWorker"/> names another.
    /// </summary>
    public const string Worker = "https://news.launcher-feed.example";

    /// <summary>The worker a load reads from.</summary>
    private string Source => settings.Current.FeedWorker is { Length: > 0 } own ? own : Worker;

    private readonly FeedClient _client;

    /// <summary>
    /// The region a load actually used.
    /// </summary>
    private PolRegion? _loadedRegion;

    /// <summary>
    /// With no client given, a new FeedClient is made, so each service owns its own client.
    /// </summary>
    public FeedService(ISettingsService settings, FeedClient? client = null)
    {
        this.settings = settings;
        _client = client ?? new FeedClient();
    }

    /// <summary>
    /// Raised when a settings change moves the news region away from the one last loaded.
    /// </summary>
    public event EventHandler? RegionChanged;

    /// <summary>
    /// What the news load region will be: the chosen setting, or for <c>auto</c> the
    /// profile's installed <see cref="PolRegion"/>, defaulting to the United States.
    /// </summary>
    public PolRegion Region => Resolve(settings.Current.FeedRegion, settings.DetectedRegion);

    /// <summary>
    /// Maps a <c>feedRegion</c> setting value to a region, defaulting to the installed
    /// region and then to the United States.
    /// </summary>
    public static PolRegion Resolve(string choice, PolRegion? installed)
        => (choice ?? "auto").Trim().ToLowerInvariant() switch
        {
            "na" => PolRegion.UnitedStates,
            "eu" => PolRegion.Europe,
            "jp" => PolRegion.Japan,
            _    => installed ?? PolRegion.UnitedStates
        };

    /// <summary>
    /// Called once settings have been changed by the user so the next load re-reads
    /// <see cref="Region"/> instead of reusing a stale latched value.
    /// </summary>
    public void NotifyRegionSettingChanged()
    {
        // Before any load _loadedRegion is null, so any region differs and the event fires. This
        // method never records the region. Only the next LoadAsync does, so each call until then
        // raises the event again.
        var region = Region;
        if (_loadedRegion == region)
            return;

        Log.Information("News region changed to {Region}", FeedClient.Code(region).ToUpperInvariant());
        RegionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<(FeedResult News, FeedResult Status)> LoadAsync(CancellationToken ct = default)
    {
        // Region is read once, so both fetches and the recorded region agree even if the setting
        // changes mid-load. It is recorded before fetching, so a failed load still counts as
        // loaded.
        var region = Region;
        _loadedRegion = region;
        Log.Information("Loading news and status for {Region} from {Source}", FeedClient.Code(region).ToUpperInvariant(), Source);

        // Both fetches start before either is awaited, so they run at once. WhenAll rethrows if
        // either faults.
        var news = _client.GetAsync(region, FeedKind.News, Source, ct);
        var status = _client.GetAsync(region, FeedKind.Status, Source, ct);
        await Task.WhenAll(news, status);
        // Both tasks have completed here, so Result returns at once without blocking.
        return (news.Result, status.Result);
    }

    /// <summary>
    /// Loads every world's live status for the current region: every world, with its
    /// <see cref="WorldStatus"/> and who is on.
    /// </summary>
    public Task<FeedFetch<WorldStatus>> LoadWorldsAsync(CancellationToken ct = default)
        => _client.GetWorldsAsync(Region, Source, ct);

    /// <summary>
    /// Puts <see cref="BannerImages"/>' local copy behind each item's banner URL.
    /// An item without a banner URL is returned as it is.
    /// </summary>
    public async Task<IReadOnlyList<FeedItem>> WithLocalImagesAsync(IReadOnlyList<FeedItem> items)
        => await Task.WhenAll(items.Select(async it =>
        {
            // A null or empty URL returns the same record untouched, with no lookup.
            if (string.IsNullOrEmpty(it.ImageUrl)) return it;
            // ConfigureAwait(false) keeps the continuation off the UI thread. WhenAll keeps the
            // results in the input order.
            var local = await BannerImages.LocalAsync(it.ImageUrl).ConfigureAwait(false);
            return it with { ImageUrl = local };
        })).ConfigureAwait(false);

    /// <summary>
    /// The profile's regional service page, which holds the world statuses.
    /// </summary>
    public string ServicePageUrl => PlayOnlineSite.ServicePage(Region);
}
