using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Linq;
using Provenance.Common.PolFormat;
using System.Text.Json;
using System.Globalization;

namespace Provenance.Common.Feeds;

/// <summary>
/// Which feed to read. Each selected source has a news feed and a status feed intrinsically — they move
/// together, so they are fetched together (Concept §2).
/// </summary>
public enum FeedKind
{
    News,
    Status,
}

/// <summary>Feed reading. Polling a feed is never a game-protocol action; the readonly constraint (Concept §5) binds the game, not this.</summary>
public sealed class FeedClient
{
    /// <summary>
    /// The largest feed response this client will buffer. A page of news items is a few kilobytes, so this is
    /// orders of magnitude above any real feed while still bounding what an HTTPS endpoint — a shared URL can
    /// point it at anything — can make the application allocate per refresh.
    /// </summary>
    internal const int MaxReplyBytes = 2 * 1024 * 1024;

    private const int MaxItems = 50;
    private readonly HttpClient _http;

    public FeedClient(HttpClient? http = null)
    {
        // The 15-second timeout applies only to a client built here. An injected client keeps its
        // own timeout, which also bounds the body read below.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The Worker may rate-limit or block a client that sends no User-Agent.
        HttpAgent.Set(_http);
    }

    /// <summary>
    /// Any region other than Japan or Europe, including one added later, reads the "na" feeds.
    /// </summary>
    internal static string Code(PolRegion r) => r switch { PolRegion.Japan => "jp", PolRegion.Europe => "eu", _ => "na" };

    /// <summary>One feed of one region from the Worker; a missing Worker or a failed read yields an unavailable result.</summary>
    public async Task<FeedResult> GetAsync(
        PolRegion region, FeedKind kind, string? workerBaseUrl, CancellationToken ct = default)
    {
        // For example, Europe news gives "feeds/eu/news.json".
        var path = $"feeds/{Code(region)}/{(kind == FeedKind.News ? "news" : "status")}.json";
        var fetch = await FromWorkerAsync(workerBaseUrl, path, ParseWorker, ct).ConfigureAwait(false);
        return new FeedResult(region, kind, fetch.Items);
    }

    /// <summary>
    /// World-list statuses for the Header Status control, region-keyed to match news, status, and the bridge
    /// (so every source can show a number for the same region). Every error maps to "unavailable": the control
    /// stays up with its last fetched text and the app keeps running — zero count, last-update display, launch.
    /// </summary>
    public Task<FeedFetch<WorldStatus>> GetWorldsAsync(
        PolRegion region, string? workerBaseUrl, CancellationToken ct = default)
        => FromWorkerAsync(workerBaseUrl, $"worlds/{Code(region)}.json", ParseWorkerWorlds, ct);

    private async Task<FeedFetch<T>> FromWorkerAsync<T>(
        string? workerBaseUrl, string path, Func<string, IReadOnlyList<T>> parse, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(workerBaseUrl))
            return FeedFetch<T>.None;   // no Worker is a config gap, not a wire-format defect
        try
        {
            // Trimming first means a base URL ending in '/' does not produce a double slash before
            // the path.
            var url = workerBaseUrl.TrimEnd('/') + "/" + path;
            return await FetchAsync(url, parse, ct).ConfigureAwait(false);
        }
        catch when (!ct.IsCancellationRequested) { return FeedFetch<T>.None; }
    }

    /// <summary>
    /// The Worker's stable feed JSON. The Worker inlines and sanitizes the upstream description in Rust, so the
    /// panel consumes the same sanitized payloads expected here (Concept §6, Decisions Log 2026-05-30).
    /// </summary>
    internal static IReadOnlyList<FeedItem> ParseWorker(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<FeedItem>();
        // GetProperty throws if a key is missing. Check membership so an absent list reads as an empty feed
        // rather than a wire-format failure.
        if (!doc.RootElement.TryGetProperty("items", out var items))
            return list;
        // Items beyond the first 50 are dropped. An "items" value that is not an array makes
        // EnumerateArray throw, and the caller treats that as a failed read.
        foreach (var i in items.EnumerateArray().Take(MaxItems))
        {
            // A missing or unparseable date gives null. A date without an offset is taken as UTC.
            DateTimeOffset? date = DateTimeOffset.TryParse(
                JsonFields.Str(i, "date"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            list.Add(new FeedItem(
                JsonFields.Str(i, "title"), JsonFields.Str(i, "url"), date,
                i.TryGetProperty("image", out var image) && image.ValueKind == JsonValueKind.String ? image.GetString() : null,
                JsonFields.Str(i, "summary").Replace("…", "..."),
                CategoryFromKey(JsonFields.Str(i, "category")), BadgeFromKey(JsonFields.Str(i, "badge"))));
        }
        return list;
    }

    /// <summary>
    /// An unknown or empty key maps to None rather than failing the read, so a key the Worker adds
    /// later shows no label.
    /// </summary>
    private static InfoCategory CategoryFromKey(string key) => key switch
    {
        "important" => InfoCategory.Important,
        "maintenance" => InfoCategory.Maintenance,
        "general" => InfoCategory.General,
        "events" => InfoCategory.Events,
        "updates" => InfoCategory.Updates,
        _ => InfoCategory.None,
    };

    private static InfoBadge BadgeFromKey(string key) => key switch
    {
        "outage" => InfoBadge.Outage,
        "maintenance" => InfoBadge.Maintenance,
        "recovery" => InfoBadge.Recovery,
        "followup" => InfoBadge.FollowUp,
        _ => InfoBadge.None,
    };

    /// <summary>The Worker's `{"worlds": [{name, status, online}, ...]}`; entries without a name are skipped, an empty list stays a valid read.</summary>
    internal static IReadOnlyList<WorldStatus> ParseWorkerWorlds(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<WorldStatus>();
        // A missing or non-array "worlds" value reads as an empty list, not as an error.
        if (doc.RootElement.TryGetProperty("worlds", out var worlds) && worlds.ValueKind == JsonValueKind.Array)
            foreach (var w in worlds.EnumerateArray())
                if (w.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                    list.Add(new WorldStatus(name.GetString() ?? "",
                        w.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "unknown" : "unknown",
                        OnlineCount(w)));
        return list;
    }

    /// <summary>
    /// A negative, fractional or out-of-range count gives null, so the count shows as unknown
    /// rather than as zero.
    /// </summary>
    private static int? OnlineCount(JsonElement world)
        => world.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.Number
           && o.TryGetInt32(out var n) && n >= 0 ? n : null;

    private async Task<FeedFetch<T>> FetchAsync<T>(
        string url, Func<string, IReadOnlyList<T>> parse, CancellationToken ct)
    {
        // The cache is read outside the try so the catch below can fall back to it.
        var cached = await FeedCache.ReadAsync(url, ct).ConfigureAwait(false);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // A specific feed has a known ETag, so a repeat GET costs a header comparison and no body.
            var etag = cached?.ETag;
            if (etag is { Length: > 0 }) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
            var lastMod = cached?.LastModified;
            if (lastMod is { Length: > 0 }) req.Headers.TryAddWithoutValidation("If-Modified-Since", lastMod);

            // ResponseHeadersRead returns once the headers arrive, so the body is only buffered below, under the reply cap.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // A 304 with no cached copy falls through to EnsureSuccessStatusCode, which throws
            // because 304 is not a success code. With no cache, the catch filter then lets that
            // propagate.
            if (resp.StatusCode == HttpStatusCode.NotModified && cached is not null)
            {
                // Parsing comes before Touch, so a cached body that no longer parses does not get
                // its timestamp refreshed.
                var items = parse(cached.Body);
                FeedCache.Touch(url);   // a 304 is a server round trip: the Refresh throttle must be able to see it
                return new FeedFetch<T>(items, DateTime.UtcNow, false);
            }
            resp.EnsureSuccessStatusCode();

            // HttpClient.MaxResponseContentBufferSize defaults to 2 GB, so the body is buffered with an explicit cap.
            // The linked source bounds the read by the client's timeout.
            using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                read.CancelAfter(_http.Timeout);
                // A body over MaxReplyBytes throws here. When a cached copy exists, that copy is
                // returned as stale.
                await resp.Content.LoadIntoBufferAsync(MaxReplyBytes, read.Token).ConfigureAwait(false);
            }
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Parsing comes before Write, so a body that fails to parse is never cached and the
            // last good copy stays available for the stale fallback.
            var parsed = parse(body);
            // ToString("R") stores the RFC 1123 form that is sent back as If-Modified-Since. The
            // ETag string keeps its quotes, as If-None-Match expects.
            FeedCache.Write(url, body, resp.Headers.ETag?.ToString(), resp.Content.Headers.LastModified?.ToString("R"));
            return new FeedFetch<T>(parsed, DateTime.UtcNow, false);
        }
        catch when (cached is not null && !ct.IsCancellationRequested)
        {
            // Stale-while-offline: the last good body displays, flagged as not fetched right now.
            return new FeedFetch<T>(parse(cached.Body), cached.SavedAt, true);
        }
    }
}

/// <summary>
/// One parsed feed item. <see cref="Category"/> is the publisher-drawn label and <see cref="Badge"/> the
/// incident banner — both pass through from the Worker's stable JSON rather than being derived from title text.
/// </summary>
/// <remarks>Records, not classes (AGENTS.md) — immutable data crossing to the UI.</remarks>
public sealed record FeedItem(
    string Title, string Url, DateTimeOffset? Date, string? ImageUrl, string Summary,
    InfoCategory Category = InfoCategory.None, InfoBadge Badge = InfoBadge.None)
{
    /// <summary>The popup label; empty for <see cref="InfoCategory.None"/>, which the item block omits.</summary>
    public string CategoryLabel => Category switch
    {
        InfoCategory.Important => "Important",
        InfoCategory.Maintenance => "Maintenance",
        InfoCategory.General => "General",
        InfoCategory.Events => "Event",
        InfoCategory.Updates => "Update",
        _ => "",
    };

    /// <summary>True when the block should spend a label row on <see cref="CategoryLabel"/>.</summary>
    public bool HasCategory => Category != InfoCategory.None;

    /// <summary>The popup badge label; empty for <see cref="InfoBadge.None"/>, which the panel omits.</summary>
    public string BadgeLabel => Badge switch
    {
        InfoBadge.Outage => "Difficulties",
        InfoBadge.Maintenance => "Maintenance",
        InfoBadge.Recovery => "Recovery",
        InfoBadge.FollowUp => "Follow-up",
        _ => "",
    };
}

/// <summary>One polled feed outcome for a region and feed kind.</summary>
public sealed record FeedResult(
    PolRegion Region,
    FeedKind Kind,
    IReadOnlyList<FeedItem> Items);
