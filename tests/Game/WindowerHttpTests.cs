using System.Text;
using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class WindowerHttpTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("windower-http").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly DateTime Published = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private const string Manifest = """
        <manifest>
          <launcher><version>4.3.7.0</version></launcher>
          <hook><version>4.3.7.2</version></hook>
          <plugins>
            <plugin><name>Timestamp</name><version>3.2.0.0</version><description>Puts   the time
              in front of lines</description><required>TRUE</required></plugin>
            <plugin><name> </name><version>1.0</version></plugin>
          </plugins>
        </manifest>
        """;

    /// <summary>Serves the manifest under files/4/ the way Windower's file server does, answering 304 to a copy as new as it.</summary>
    private static void Answer(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        if (request.Url!.AbsolutePath != "/files/4/stable/manifest.xml")
        {
            response.StatusCode = 404;
            return;
        }
        if (DateTime.TryParse(request.Headers["If-Modified-Since"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var since)
            && since >= Published)
        {
            response.StatusCode = 304;
            return;
        }
        var body = Encoding.UTF8.GetBytes(Manifest);
        response.Headers["Last-Modified"] = WindowerHttp.HttpDate(Published);
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    [Fact]
    public async Task TheManifestIsFetchedFromTheServersItIsGivenAndOnlyAgainWhenNewer()
    {
        using var server = new LocalHttp(Answer);
        var servers = WindowerServers.Default with { Files = new Uri(server.Url, "files/4/") };
        using var http = new WindowerHttp();
        var cached = WindowerManifest.CachePath(_dir);
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);

        var fetch = await http.DownloadAsync(servers.Files, "stable/manifest.xml", cached, WindowerHttp.Modified(cached), default);

        Assert.True(fetch.Ok);
        Assert.Equal(Published, File.GetLastWriteTimeUtc(cached));
        var manifest = WindowerManifest.LoadCached(_dir)!;
        Assert.Equal((new Version(4, 3, 7, 0), new Version(4, 3, 7, 2)), (manifest.LauncherVersion, manifest.HookVersion));
        var plugin = Assert.Single(manifest.Plugins);
        Assert.Equal(("Timestamp", "Puts the time in front of lines", true), (plugin.Name, plugin.Description, plugin.Required));
        Assert.Same(plugin, manifest.Find("timestamp"));

        var again = Path.Combine(_dir, "again.xml");
        Assert.Equal(WindowerFetchOutcome.NotModified,
            (await http.DownloadAsync(servers.Files, "stable/manifest.xml", again, WindowerHttp.Modified(cached), default)).Outcome);
        Assert.False(File.Exists(again));
        var missing = await http.GetBytesAsync(servers.Files, "dev/manifest.xml");
        Assert.Equal((WindowerFetchOutcome.HttpError, 404, null), (missing.Fetch.Outcome, missing.Fetch.Status, missing.Body));
        Assert.Equal(["/files/4/stable/manifest.xml", "/files/4/stable/manifest.xml", "/files/4/dev/manifest.xml"], server.Asked);
    }

    [Fact]
    public async Task AHostThatDoesNotAnswerIsNotAskedAgain()
    {
        var port = new LocalHttp((_, _) => { });
        var gone = port.Url;
        port.Dispose();
        using var http = new WindowerHttp();

        Assert.Equal(WindowerFetchOutcome.Unreachable, (await http.GetBytesAsync(gone, "stable/manifest.xml")).Fetch.Outcome);
        Assert.Equal(WindowerFetchOutcome.HostOffline, (await http.GetBytesAsync(gone, "dev/manifest.xml")).Fetch.Outcome);
        Assert.Equal(["127.0.0.1"], http.OfflineHosts);
    }
}
