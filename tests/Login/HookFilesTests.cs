using Provenance.Common.Hook;
using Provenance.Common.Login;

namespace Provenance.Tests.Login;

/// <summary>
/// HookFiles.Dir, ProcessStamp.Look and the settings file's lock are one for the whole process: the tests that use
/// them run in this collection, alone.
/// </summary>
[CollectionDefinition("Process-wide", DisableParallelization = true)]
public class ProcessWideCollection;

[Collection("Process-wide")]
public class HookFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-hook").FullName;
    private readonly string? _was = HookFiles.Dir;

    public HookFilesTests() => HookFiles.Dir = _dir;

    public void Dispose()
    {
        HookFiles.Dir = _was;
        Directory.Delete(_dir, true);
    }

    private string File_(int pid, string name) => Path.Combine(_dir, $"pol_hook.{pid}.{name}");

    [Fact]
    public void ARequestIsWrittenWholeAndTakenBackOnlyBeforeTheHookHasIt()
    {
        Assert.True(HookFiles.WriteRequest(77, "search", "two\r\nlines\u0007", HookFiles.Body("kept\nbreak"), 1.5, 42));

        Assert.Equal("two lines \nkept\nbreak\n1.5\n42", File.ReadAllText(File_(77, "search")));
        Assert.True(HookFiles.Any("search"));
        Assert.Equal(Withdrawal.Withdrawn, HookFiles.Withdraw(77, "search"));
        Assert.Equal(0, (int)Withdrawal.Withdrawn);
        Assert.Empty(Directory.GetFiles(_dir));

        // The hook takes a request by renaming it to its reading marker.
        HookFiles.WriteRequest(77, "send", "hello");
        File.Move(File_(77, "send"), File_(77, "send.taking"));
        Assert.Equal(Withdrawal.Taken, HookFiles.Withdraw(77, "send"));
        HookFiles.Discard(77, "send");
        Assert.False(HookFiles.Any("send"));
    }

    [Fact]
    public void TheSwitchFilesAreThereWhileTheirThingIsOff()
    {
        HookFiles.SetGameSound(false);
        HookFiles.SetGameFriendLines(false);
        Assert.True(File.Exists(Path.Combine(_dir, "provenance.quiet")));

        HookFiles.SetGameSound(true);
        Assert.False(File.Exists(Path.Combine(_dir, "provenance.quiet")));
        Assert.True(File.Exists(Path.Combine(_dir, "provenance.nofriendlines")));
    }

    [Fact]
    public void ASweepTakesOldFilesOfEndedGamesAndLeavesARestartThatWaitsOnItsDrop()
    {
        var now = DateTime.UtcNow;
        void Old(string path, TimeSpan age)
        {
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, now - age);
        }
        Old(File_(10, "social.json"), TimeSpan.FromMinutes(11));   // ended game, old: goes
        Old(File_(11, "social.json"), TimeSpan.FromMinutes(11));   // game still running: stays
        Old(File_(12, "social.json"), TimeSpan.FromMinutes(5));    // too young: stays
        Old(File_(13, "log"), TimeSpan.FromDays(3));               // a log goes by age alone
        Old(File_(14, "relayed"), TimeSpan.Zero);                  // its log is gone: goes
        Old(File_(15, "restart"), TimeSpan.FromDays(3));           // waits for its drop: stays
        Old(File_(15, "dropped"), TimeSpan.FromMinutes(1));
        Old(Path.Combine(_dir, "pol_hook.x1.log"), TimeSpan.FromDays(3));

        var removed = HookFiles.Sweep(_dir, pid => pid == 11, TimeSpan.FromDays(2), now);

        Assert.Equal(3, removed);
        Assert.Equal(
            ["pol_hook.11.social.json", "pol_hook.12.social.json", "pol_hook.15.dropped", "pol_hook.15.restart", "pol_hook.x1.log"],
            Directory.GetFiles(_dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void TheLogOfThisRunIsFollowedLineByLineIntoTheLogInsProgress()
    {
        var path = File_(20, "log");
        File.WriteAllText(path, "[1] pol_hook: highest user address 7ffe\n[2] login: refused reason=-202\n"
            + "[3] pol_hook: highest user address 7ffe\n[4] viewer_init: lang=2\n[5] login: logging in\n[6] login: sta");
        var log = HookLog.OfThisRun(path);
        var progress = new HookProgress();

        var first = log.ReadNewLines();
        File.AppendAllText(path, "te=23\n[7] login: state=23\n[8] hold: PlayOnline session held\n[9] login: stop requested");
        var rest = log.ReadNewLines();
        var events = first.Concat(rest).Select(HookLog.Parse).ToList();

        Assert.Equal(["[3] pol_hook: highest user address 7ffe", "[4] viewer_init: lang=2", "[5] login: logging in"], first);
        Assert.Equal([new ViewerStarted("[4] viewer_init: lang=2", 2), new AuthStateChanged("[6] login: state=23", 23)],
            events.OfType<HookEvent>().Where(e => e is ViewerStarted or AuthStateChanged).Take(2));
        Assert.Equal(
            ["Starting PlayOnline...", "Connecting to PlayOnline...", "Checking your PlayOnline ID and password...", "Going online..."],
            events.OfType<HookEvent>().Select(progress.Step).OfType<LaunchProgress>().Select(p => p.Detail));
        Assert.Equal(["[9] login: stop requested"], log.ReadRemainingLines());
        Assert.Equal([new AuthRefused("[2] login: refused reason=-202", -202)],
            File.ReadAllLines(path).Take(2).Select(HookLog.Parse).OfType<AuthRefused>());

        // A log begun anew drops the old unfinished line.
        File.AppendAllText(path, "[10] login: sta");
        Assert.Empty(log.ReadNewLines());
        File.WriteAllText(path, "[1] x\n");
        Assert.Equal(["[1] x"], log.ReadNewLines());
    }

    [Fact]
    public void AWaitSettlesOnItsOwnTokensStateOrRunsOut()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var watch = new HookJobWatch();
        var token = watch.Begin(TimeSpan.FromSeconds(10), now);
        var answer = HookJob.Read(System.Text.Json.JsonDocument.Parse($"{{\"token\":\"{token}\",\"state\":\"failed:busy\"}}").RootElement);

        Assert.Null(new HookJob("other", "done").StateFor(token));
        Assert.Null(watch.Settle("queued", "done", now.AddSeconds(10)));
        Assert.Equal("failed:busy", watch.Settle(answer.StateFor(token), "done", now.AddSeconds(1)));
        Assert.False(watch.Running);

        watch.Begin("t2", TimeSpan.FromSeconds(10), now);
        watch.WaitingTurn("someone else", hookBusy: true, now.AddSeconds(8));
        Assert.Null(watch.Settle("queued", "done", now.AddSeconds(17)));
        Assert.Equal("timeout", watch.Settle("queued", "done", now.AddSeconds(19)));
    }

    [Fact]
    public void TheHooksLogReachesTheAppLogOnceMaskedAndEndedGamesAreCaughtUp()
    {
        var copied = new List<(int, string)>();
        File.WriteAllText(File_(30, "log"), "[1] friends: search \"Secret Name\"\n[2] chat rooms: entering Our Room (password)\n[3] half");

        Assert.Equal(2, HookLogRelay.RelayNew(_dir, 30, (pid, line) => copied.Add((pid, line))));
        Assert.Equal(0, HookLogRelay.RelayNew(_dir, 30, (pid, line) => copied.Add((pid, line))));
        File.AppendAllText(File_(30, "log"), " done \u00e9\n");
        Assert.Equal(1, HookLogRelay.CatchUp(_dir, (_, _) => false, (pid, line) => copied.Add((pid, line))));

        Assert.Equal(
            [(30, "[1] friends: search \"<hidden>\""), (30, "[2] chat rooms: entering <hidden> (password)"), (30, "[3] half done ??")],
            copied);
        Assert.Equal(0, HookLogRelay.CatchUp(_dir, (_, _) => false, (pid, line) => copied.Add((pid, line))));
    }
}
