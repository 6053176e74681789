using System.Net;
using System.Net.Sockets;
using System.Text;
using Provenance.Common.Login;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Login;

/// <summary>PlaySwitch's seams are static, so its tests share one class and run one at a time.</summary>
public class PlaySwitchTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private readonly List<string> _asked = [];
    private string _answer = "";
    private DateTime _now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly Func<Uri, CancellationToken, Task<string>> _fetch = PlaySwitch.Fetch;

    public PlaySwitchTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(_root);
        _server.Start();
        _ = Task.Run(Serve);
        PlaySwitch.Forget();
        PlaySwitch.Now = () => _now;
        // The address PlaySwitch names is asked of the local server instead of wh000.pol.com.
        PlaySwitch.Fetch = async (address, ct) =>
        {
            using var http = new HttpClient();
            var answer = await http.GetAsync(new Uri(new Uri(_root), address.PathAndQuery), ct);
            answer.EnsureSuccessStatusCode();
            return await answer.Content.ReadAsStringAsync(ct);
        };
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext call;
            try { call = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            lock (_asked) _asked.Add(call.Request.Url!.AbsolutePath);
            var body = Encoding.UTF8.GetBytes(_answer);
            call.Response.StatusCode = _answer.Length == 0 ? 503 : 200;
            call.Response.OutputStream.Write(body);
            call.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Close();
        PlaySwitch.Forget();
        PlaySwitch.Now = () => DateTime.UtcNow;
        PlaySwitch.Fetch = _fetch;
    }

    private static string Pml(string play, string patch, string status) =>
        $"<pml><define name=\"$playbutton_enable\" value=\"{play}\" ><define name=\"$patch_enable\" value=\"{patch}\">"
        + $"<define name=\"$status\" value=\"{status}\"></pml>";

    [Fact]
    public async Task SwitchedOffPlayIsReadFromTheRegionsFileAndStopsPlay()
    {
        _answer = Pml("0", "1", "^01Maintenance&c=1; until 14:00 ");

        var state = await PlaySwitch.AskAsync(PolRegion.Japan, CancellationToken.None);

        Assert.Equal(new PlaySwitchState(false, true, "Maintenance until 14:00"), state);
        Assert.Equal(["/pcd/sftp/ja-JP/ff11/sfst02.pml"], _asked);
        Assert.Equal(new AccountFailure(AccountFailureKind.CantPlay, "Maintenance until 14:00"), PlaySwitch.Failure(state));
    }

    [Fact]
    public async Task AnAnswerIsKeptForAMinuteAndAFailureLetsPlayGoAhead()
    {
        _answer = Pml("1", "1", "0");
        var first = await PlaySwitch.AskAsync(PolRegion.UnitedStates, CancellationToken.None);
        _answer = "";
        _now += TimeSpan.FromSeconds(59);

        Assert.Same(first, await PlaySwitch.AskAsync(PolRegion.UnitedStates, CancellationToken.None));
        Assert.Equal(["/pcd/sftp/en-US/ff11/sfst02.pml"], _asked);
        Assert.Null(first.Status);
        Assert.Equal(PlaySwitch.CantPlay, PlaySwitch.Text(first));

        _now += TimeSpan.FromSeconds(1);
        Assert.Same(PlaySwitchState.Open, await PlaySwitch.AskAsync(PolRegion.UnitedStates, CancellationToken.None));
        Assert.Equal(2, _asked.Count);
    }
}
