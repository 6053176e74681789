using System.Net;
using System.Net.Sockets;
using Provenance.Common.Feeds;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;

namespace Provenance.Tests.Social;

/// <summary>An HTTP server on 127.0.0.1 that answers each request with <see cref="Answer"/>.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public Func<HttpListenerRequest, (int Status, string Body, string? ETag)> Answer { get; set; } = _ => (404, "", null);
    public List<string> Asked { get; } = [];

    public LocalHttp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            lock (Asked) Asked.Add(context.Request.Url!.AbsolutePath + " " + context.Request.Headers["If-None-Match"]);
            var (status, body, etag) = Answer(context.Request);
            context.Response.StatusCode = status;
            if (etag is not null) context.Response.Headers["ETag"] = etag;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}

/// <summary>Sends every request to the local server instead of the host it names.</summary>
internal sealed class ToLocal(int port) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
        return base.SendAsync(request, ct);
    }
}

public class FeedTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-feeds").FullName;
    private readonly LocalHttp _http = new();

    public FeedTests() => FeedCache.RootOverride = _dir;

    public void Dispose()
    {
        FeedCache.RootOverride = null;
        _http.Dispose();
        Directory.Delete(_dir, true);
    }

    private const string News = """
        {"items": [{"title": "Maintenance", "url": "https://example.invalid/1", "date": "2026-02-03T04:05:06Z",
          "summary": "Servers down…", "category": "maintenance", "badge": "outage"},
          {"title": "Later", "url": "u", "category": "something new"}]}
        """;

    [Fact]
    public async Task NewsAndWorldStatusLoadFromTheWorkerTheSettingsName()
    {
        var settings = new SettingsService(Path.Combine(_dir, "settings.json"));
        settings.Current.FeedWorker = _http.Url;
        settings.Current.FeedRegion = "jp";
        _http.Answer = r => (200, r.Url!.AbsolutePath == "/worlds/jp.json" ? """{"worlds": [{"name": "Asura"}]}""" : News, null);
        var feeds = new FeedService(settings);
        var moved = 0;
        feeds.RegionChanged += (_, _) => moved++;

        var (news, status) = await feeds.LoadAsync();
        var worlds = await feeds.LoadWorldsAsync();
        feeds.NotifyRegionSettingChanged();
        settings.Current.FeedRegion = "eu";
        feeds.NotifyRegionSettingChanged();

        Assert.Equal((PolRegion.Japan, FeedKind.News, 2, FeedKind.Status), (news.Region, news.Kind, news.Items.Count, status.Kind));
        Assert.Equal("unknown", Assert.Single(worlds.Items).Status);
        Assert.Equal(["/feeds/jp/news.json ", "/feeds/jp/status.json ", "/worlds/jp.json "], _http.Asked.Order());
        Assert.Equal(1, moved);
    }

    [Fact]
    public async Task NewsIsReadFromTheWorkerAndAskedAgainByItsETag()
    {
        _http.Answer = r => r.Headers["If-None-Match"] == "\"v1\"" ? (304, "", null) : (200, News, "\"v1\"");
        var client = new FeedClient();

        var first = await client.GetAsync(PolRegion.Europe, FeedKind.News, _http.Url + "/");
        var again = await client.GetAsync(PolRegion.Europe, FeedKind.News, _http.Url);

        Assert.Equal(["/feeds/eu/news.json ", "/feeds/eu/news.json \"v1\""], _http.Asked);
        var item = first.Items[0];
        Assert.Equal(("Maintenance", InfoCategory.Maintenance, InfoBadge.Outage, "Servers down..."),
            (item.Title, item.Category, item.Badge, item.Summary));
        Assert.Equal(new DateTimeOffset(2026, 2, 3, 4, 5, 6, TimeSpan.Zero), item.Date);
        Assert.Equal(InfoCategory.None, first.Items[1].Category);
        Assert.Equal(first.Items, again.Items);
    }

    [Fact]
    public async Task AWorkerThatFailsGivesTheLastCopyMarkedStale()
    {
        _http.Answer = _ => (200, """{"worlds": [{"name": "Asura", "status": "online", "online": 1234}, {"status": "x"}]}""", null);
        var client = new FeedClient();
        var fresh = await client.GetWorldsAsync(PolRegion.Japan, _http.Url);

        _http.Answer = _ => (500, "", null);
        var stale = await client.GetWorldsAsync(PolRegion.Japan, _http.Url);

        Assert.False(fresh.Stale);
        Assert.Equal([new WorldStatus("Asura", "online", 1234)], fresh.Items);
        Assert.True(stale.Stale);
        Assert.Equal(fresh.Items, stale.Items);
    }

    [Fact]
    public void AnArticlesTimesAreShownInTheReadersZone()
    {
        string Utc(string text) => ArticleTimes.ToLocal(text, TimeZoneInfo.Utc, System.Globalization.CultureInfo.InvariantCulture);

        Assert.Equal("Sunday, 03 May 2020 13:30 to 15:00", Utc("May 3, 2020 6:30~8:00 AM (PDT)"));
        Assert.Equal("Tuesday, 12 May 2020 21:00 to 23:00", Utc("Tuesday, May 12, 2020 1:00~3:00 PM (PST)"));
    }

    [Fact]
    public async Task NoWorkerAndNoCopyIsNothing()
    {
        _http.Answer = _ => (500, "", null);
        var client = new FeedClient();

        Assert.Empty((await client.GetAsync(PolRegion.UnitedStates, FeedKind.Status, null)).Items);
        Assert.Empty((await client.GetAsync(PolRegion.UnitedStates, FeedKind.Status, _http.Url)).Items);
    }

    [Fact]
    public async Task ABannerIsFetchedOnceAndKeptOnDisk()
    {
        var was = BannerImages.ImageHttp;
        BannerImages.ImageHttp = new HttpClient(new ToLocal(_http.Port));
        BannerImages.ForgetFailures();
        try
        {
            _http.Answer = r => r.Url!.AbsolutePath == "/banner.png" ? (200, "GIF89a..", null) : (200, "<html>", null);

            var path = await BannerImages.LocalAsync("http://www.playonline.com/banner.png");
            var again = await BannerImages.LocalAsync("https://www.playonline.com/banner.png");
            var page = await BannerImages.LocalAsync("https://www.playonline.com/page.png");
            var elsewhere = await BannerImages.LocalAsync("https://example.invalid/banner.png");

            Assert.NotNull(path);
            Assert.Equal(path, again);
            Assert.Equal("GIF89a..", File.ReadAllText(path));
            Assert.Null(page);
            Assert.Null(elsewhere);
            Assert.Equal(2, _http.Asked.Count);
        }
        finally
        {
            BannerImages.ImageHttp = was;
        }
    }
}
