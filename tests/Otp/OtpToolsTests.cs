using System.IO.Compression;
using Provenance.Common.Otp;
using Provenance.Common.Security;

namespace Provenance.Tests.Otp;

/// <summary>
/// The Otp tests set process-wide seams and AdminLock's folder, which other tests set too: they run alone.
/// </summary>
[CollectionDefinition("Otp tools", DisableParallelization = true)]
public class OtpToolsCollection;

/// <summary>The flows above bw and op, run against fake tools: bash scripts that answer as the real ones do.</summary>
[Collection("Otp tools")]
public class OtpToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-otp").FullName;

    public OtpToolsTests()
    {
        AdminLock.Dir = Path.Combine(_dir, "locks");
        ToolProcess.HomeRootForTest = Path.Combine(_dir, "home");
        ToolFinder.SetDirForTest(Directory.CreateDirectory(Path.Combine(_dir, "tools")).FullName);
        // The fetches start background updates: none of them may reach the tools' makers.
        ToolInstaller.SetHttpForTest(new Canned(_ => throw new HttpRequestException("No network in a test.")));
    }

    public void Dispose()
    {
        ToolFinder.FindForTest = null;
        Directory.Delete(_dir, true);
    }

    private const string FakeBw = """
        #!/bin/bash
        # A fake bw: the vault's state is the file "state" beside it, its server "server"; each call goes to "calls".
        dir=${0%/*}
        echo "$* ${BW_SESSION:-}" >> "$dir/calls"
        state=unauthenticated
        [ -f "$dir/state" ] && read -r state < "$dir/state"
        case $1 in
        status)
          [ "$state" = locked ] && [ "${BW_SESSION:-}" = KEY ] && state=unlocked
          echo "{\"status\":\"$state\"}" ;;
        unlock)
          [ "$PROVENANCE_BW_PASSWORD" = hunter2 ] || { echo "Invalid master password." >&2; exit 1; }
          echo KEY ;;
        get)
          [ "$3" = FFXI ] || { echo "Not found." >&2; exit 1; }
          echo 123456 ;;
        config) echo "$3" > "$dir/server" ;;
        login) echo locked > "$dir/state" ;;
        esac
        """;

    private const string FakeOp = """
        #!/bin/bash
        # A fake op: one item, FFXI, in account ABCDEF123; two accounts listed, one with an ID op never gives.
        if [ "$1 $2" = "account list" ]; then
          echo '[{"account_uuid":"ABCDEF123","url":"my.1password.com","email":"me@example.test"},{"account_uuid":"not an id","url":"x"}]'
        elif [ "$3" = FFXI ] && [ "$6" = ABCDEF123 ] && [ "$OP_BIOMETRIC_UNLOCK_ENABLED" = true ]; then
          echo 654321
        else
          echo "[ERROR] 2026/01/01 10:00:00 \"$3\" isn't an item. Specify the item with its ID or name." >&2; exit 1
        fi
        """;

    /// <summary>Puts a fake tool in a folder of its own and has ToolFinder find it; the folder's path.</summary>
    private string Fake(string tool, string script, string? state = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, "fake-" + tool)).FullName;
        var path = Path.Combine(dir, tool);
        File.WriteAllText(path, script.ReplaceLineEndings("\n") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (state is not null)
        {
            File.WriteAllText(Path.Combine(dir, "state"), state + "\n");
        }
        ToolFinder.FindForTest = t => t == tool ? new ToolFind(path) : new ToolFind(FindState.NotInstalled);
        return dir;
    }

    [Fact]
    public async Task BitwardenUnlocksWithTheMasterPasswordGivesTheCodeAndLocksAtExit()
    {
        var bw = Fake("bw", FakeBw, "locked");

        var r = await OtpSources.FetchAsync(OtpSources.Bitwarden, "FFXI", null, null, "hunter2", CancellationToken.None);
        await Bitwarden.LockAtExitAsync();

        Assert.Equal("123456", r.Code);
        Assert.Contains("lock --nointeraction KEY", File.ReadAllLines(Path.Combine(bw, "calls")));
    }

    [Fact]
    public async Task BitwardenAsksForThePasswordAgainAndSyncsOnceForAnItemItDoesNotHave()
    {
        var bw = Fake("bw", FakeBw, "locked");

        var wrong = await OtpSources.FetchAsync(OtpSources.Bitwarden, "FFXI", null, null, "wrong", CancellationToken.None);
        var missing = await OtpSources.FetchAsync(OtpSources.Bitwarden, "Nope", null, null, "hunter2", CancellationToken.None);
        await Bitwarden.LockAtExitAsync();

        Assert.Equal((null, OtpFix.MasterPassword), (wrong.Code, wrong.Fix));
        Assert.Equal((null, OtpFix.TypeInstead, "Bitwarden has no item called \"Nope\"."), (missing.Code, missing.Fix, missing.Problem));
        Assert.Single(File.ReadAllLines(Path.Combine(bw, "calls")), l => l.StartsWith("sync"));
    }

    [Fact]
    public async Task BitwardenLogsInToTheServerItWasGivenAndLocksAfter()
    {
        var bw = Fake("bw", FakeBw);

        Assert.Equal(BitwardenLogin.SignedIn, await Bitwarden.LogInAsync("https://vault.example.test"));

        Assert.Equal("https://vault.example.test", File.ReadAllText(Path.Combine(bw, "server")).Trim());
        Assert.Equal(["status --nointeraction ", "config server https://vault.example.test --nointeraction ", "login --quiet ",
            "lock --nointeraction ", "status --nointeraction "], File.ReadAllLines(Path.Combine(bw, "calls")));
        Assert.Null(Bitwarden.LoginRunning);
    }

    [Fact]
    public async Task OnePasswordGivesTheItemsCodeOrSaysItHasNoSuchItem()
    {
        Fake("op", FakeOp);

        var r = await OtpSources.FetchAsync(OtpSources.OnePassword, "FFXI", "ABCDEF123", null, null, CancellationToken.None);
        var missing = await OtpSources.FetchAsync(OtpSources.OnePassword, "Nope", "ABCDEF123", null, null, CancellationToken.None);

        Assert.Equal("654321", r.Code);
        Assert.Equal((null, OtpFix.TypeInstead, "1Password has no item called \"Nope\"."), (missing.Code, missing.Fix, missing.Problem));
    }

    [Fact]
    public async Task OnePasswordListsOnlyAccountsWithAnAccountId()
    {
        var op = Path.Combine(Fake("op", FakeOp), "op");

        var accounts = await OnePassword.AccountsAsync(op, CancellationToken.None);

        Assert.Equal([new OnePasswordAccount("ABCDEF123", "my.1password.com", "me@example.test")], accounts);
    }

    [Fact]
    public void AnOwnCopyThatIsNotGenuineIsDeletedOneTooOldIsKeptAndOffered()
    {
        var own = Path.Combine(ToolFinder.Dir, "op.exe");
        // Checked today, so an earlier test's background update leaves this copy and its lock alone.
        ToolNote.Write(ToolFinder.Dir, "op", new ToolNote("2.41.1", DateTime.UtcNow));
        File.WriteAllText(own, "op");

        using (var old = ToolFinder.Find("op", own, (_, _, _) => Verdict.TooOld))
        {
            Assert.Equal((null, FindState.TooOld), (old.Path, old.State));
            Assert.Equal(OtpFix.Install, ToolFix.Button(ToolFix.ViewFor(old.State), "op"));
        }
        Assert.True(File.Exists(own));
        using (var fake = ToolFinder.Find("op", own, (_, _, _) => Verdict.NotGenuine))
        {
            Assert.Equal(FindState.NotInstalled, fake.State);
        }
        Assert.False(File.Exists(own));
    }

    [Fact]
    public async Task InstallDownloadsTheLatestAndUnpacksItButInstallsNothingItCouldNotCheck()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using var exe = archive.CreateEntry("op.exe").Open();
            exe.Write("MZ not really"u8);
        }
        var web = new Canned(url => url.EndsWith(".zip") ? new ByteArrayContent(zip.ToArray()) : new StringContent("""{"version":"2.41.1"}"""));
        ToolInstaller.SetHttpForTest(web);
        var unpacked = new TaskCompletionSource();
        using var watch = new FileSystemWatcher(ToolFinder.Dir, "op-new-*.exe") { EnableRaisingEvents = true };
        watch.Created += (_, _) => unpacked.TrySetResult();
        var progress = new Last();

        var result = await ToolInstaller.InstallAsync("op", progress, CancellationToken.None);

        // The signature is wintrust's to check, which only Windows has: the copy goes no further.
        Assert.Equal(ToolInstall.DownloadFailed, result);
        await unpacked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("https://app-updates.agilebits.com/check/1/0/CLI2/en/2.0.0/N", web.Asked[0]);
        Assert.Matches(@"^https://cache\.agilebits\.com/dist/1P/op2/pkg/v2\.41\.1/op_windows_(amd64|386)_v2\.41\.1\.zip$", web.Asked[1]);
        Assert.Equal(1, progress.Value);
        Assert.Empty(Directory.GetFiles(ToolFinder.Dir));
    }

    private sealed class Last : IProgress<double>
    {
        public double Value;

        public void Report(double value) => Value = value;
    }

    /// <summary>Answers every request from here, never the network, and keeps what was asked.</summary>
    private sealed class Canned(Func<string, HttpContent> answer) : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.AbsoluteUri);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = answer(request.RequestUri.AbsoluteUri) });
        }
    }
}
