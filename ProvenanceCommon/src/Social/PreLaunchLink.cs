using Provenance.Common.Hook;

namespace Provenance.Common.Social;

/// <summary>What deciding to launch FFXI has to say about PlayOnline's handle page - how to ask
/// it a question, and how to find the page (plan §3.3.1). Everything the step does that could go
/// wrong is handed in rather than done, so the decision is one function of functions.</summary>
public sealed class PreLaunchLink
{
    public const string Title = "Link Content ID";

    /// <summary>
    /// {0} is filled with the active Handle's Name by string.Format.
    /// </summary>
    public const string AskText =
        "There is a Content ID that is not linked to a handle.\n"
        + "Link Content ID to the current active handle \"{0}\"?";

    /// <summary>
    /// The 8 here is the same cap For uses to work out room. Change both together.
    /// </summary>
    public const string FullText =
        "The handle \"{0}\" is already linked to 8 Content IDs.\n"
        + "Display Handle List?";

    public const string ShowListText = "Display Handle List\nand link Content ID?";

    /// <summary>The wait said next to the Launch button while the page catches up; the button
    /// reads Cancel for as long as this is on it.</summary>
    public const string SavingText = "Updating Content ID list...";

    /// <summary>What's said when the page gave up mid-change. The launch is off, and says so.</summary>
    public const string PageGaveUpText =
        "Your last handle change hasn't finished, so your characters couldn't be linked. "
      + "Try again in a moment.";

    /// <summary>What a run owes PlayOnline for it: the active Handle, the Characters that can still
    /// fit on it, and whether the click to do it has been asked for. Nothing when there's nothing to
    /// do, so an empty plan can't be asked for.</summary>
    public sealed record Plan(
        PolHandle Active,
        IReadOnlyList<PolContentId> Unlinked,
        IReadOnlyList<PolContentId> Fit,
        bool Ask);

    /// <summary>Everything said before the launch is off, with that said too - so a fetch isn't
    /// spent on characters that were never going to play (plan §3.3.1).</summary>
    public static string FailedText(string failure) => failure + "\n\nFINAL FANTASY XI wasn't started.";

    /// <summary>The pending FFXI Content IDs that can fit on the active Handle, in the order they
    /// were fetched - which is what got into the file in the first place. Null when there's
    /// nothing to say: no Handle, or nothing unlinked. `snap` is the snapshot the order was
    /// checked with; whatever's read after it is a newer moment to judge.</summary>
    public static Plan? For(PolSocialSnapshot snap)
    {
        // Only the first active Handle counts. With none, there is nothing to link to.
        var active = snap.Handles.FirstOrDefault(h => h.Active);
        if (active is null) return null;
        // A negative Handle is what marks a Content ID as unlinked here, and other types are never
        // planned. Sorted by Index so Fit always takes the lowest ones.
        var unlinked = snap.ContentIds.Where(c => c.Type == ContentIdType.Ffxi && c.Handle < 0)
                                      .OrderBy(c => c.Index).ToList();
        if (unlinked.Count == 0) return null;
        // Example: an active Handle with 6 Content IDs and 3 unlinked gives room 2, so Fit is the
        // first two. At 8 or more, Max keeps room at 0 and Fit is empty.
        var room = Math.Max(0, 8 - active.ContentIds.Count);
        // Ask is true only with more than one Handle. A single Handle links without the first
        // question.
        return new Plan(active, unlinked, unlinked.Take(room).ToList(),
                        snap.Handles.Count > 1);
    }

    /// <summary>The time between reads of the job's progress, and so the most noticeably late a
    /// launch can be once the page finishes.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    /// <summary>The process to read the page in. Nothing to do with nothing there.</summary>
    public required Func<int?> Pid { get; init; }

    /// <summary>The page's progress, said while it's running (an empty need says nothing).</summary>
    public Func<string?> PageWaiting { get; init; } = () => null;

    /// <summary>What the step says true, holds a question on the screen until it's clicked through.
    /// WPF's <c>MessageBox.Show</c> spins a local message loop while it waits - the launcher's
    /// whole program runs inside it, so Yes includes the launch: by the time this returns, FFXI
    /// is already running. No while the page is running what it asked - patching goes the same
    /// way (plan §3.3.1).</summary>
    public required Func<string, bool> Ask { get; init; }

    /// <summary>Puts what was saved before the launch is off - said NOT to spend a fetch on
    /// characters that were never going to play (plan §3.3.1).</summary>
    public required Action<string> Failed { get; init; }

    /// <summary>The wait settings asks for while it finishes (<see cref="PreLaunchLink.SavingText"/>):
    /// picking a handle can take over a second, and blocking on it locks the screen for
    /// everything else - movement steps included, which look like a crash. Off in a test.</summary>
    public Action<string>? Saying { get; init; }

    /// <summary>Time, for the saved waits. Off for the real register, where the other side times
    /// itself.</summary>
    public Func<TimeSpan, Task> Delay { get; init; } = t => Task.Delay(t);

    /// <summary>Now, read a few times over while the page finishes; injected so the deadlines are
    /// testable.</summary>
    public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

    /// <summary>How to read a process's snapshot - the file first, the register's memory behind it
    /// where the file is missing or out of date (plan §3.3.1), since being read here marks it alive.</summary>
    public Func<int, PolSocialSnapshot?> Read { get; init; } = SocialSnapshotFiles.TryRead;

    /// <summary>Whether the process is still alive, and so still something a hook will be around
    /// to act on.</summary>
    public required Func<int, bool> Alive { get; init; }

    /// <summary>Whether the set of Characters has already been asked over (plan §3.3.1). Three ways
    /// to say no, and the register's one of them (it exits instead). Reads no PlayOnline memory at
    /// all - <see cref="PolSocialSnapshot.Handles"/> and
    /// <see cref="PolSocialSnapshot.ContentIds"/> are both the register's own reads at the
    /// register's own times.</summary>
    public async Task<PreLaunchResult> RunAsync()
    {
        // There's nothing to hook if the process was never found, and nothing to say to it if it
        // has gone. Play is also what a bad snapshot is, following the machine silence rule.
        if (Pid() is not { } pid) return PreLaunchResult.Play;

        // When PlayOnline is still running what it was asked, this waits for it rather than
        // asking over it or launching past a handle change mid-commit (plan §3.3.1). Where the
        // process isn't there to hear it, the page plays out anyway, and the asking and the
        // linking below still run - the answer doesn't depend on the process being reachable.
        {
            var page = new HookJobWatch();
            // Bounded by HandleUntaken from this moment and checked once per tick.
            page.Begin(HookLimits.HandleUntaken, Now());
            while (PageWaiting() is { } waiting)
            {
                // The process going away ends the wait as Play, not Stop.
                if (!Alive(pid)) return PreLaunchResult.Play;
                if (page.Reached(Now()))
                {
                    // Read again on the way out: the page may have finished at the last moment -
                    // a plan left over from before is wrong to say Stop over, since the click
                    // it would be saying Stop instead of launching is one PlayOnline made, not
                    // this one (plan §3.3.1).
                    var now = Read(pid);
                    // No snapshot, or nothing left to link, means the page's change got through.
                    // Only a plan still standing is a Stop.
                    if (now is null || For(now) is null) return PreLaunchResult.Play;
                    Failed(FailedText(PageGaveUpText));
                    return PreLaunchResult.Stop;
                }
                // The page's own text is passed on at each tick, so the wording follows its
                // progress.
                Saying?.Invoke(waiting);
                await Delay(Tick);
            }
        }

        // Read only now, when everything above has passed. After the wait rather than before it:
        // what's in PlayOnline while it was busy isn't what's asked over - an early result would
        // launch with the wrong plan, or say Stop because the links it made since "weren't
        // asked" (plan §3.3.1).
        var fresh = Read(pid);
        if (fresh is null || For(fresh) is not { } plan) return PreLaunchResult.Play;

        // With one Handle this is skipped and the save runs straight away. No to the first
        // question leads to the list question, where Yes is ShowList and No is Stop.
        if (plan.Ask && !Ask(string.Format(PreLaunchLink.AskText, plan.Active.Name)))
            return Ask(PreLaunchLink.ShowListText) ? PreLaunchResult.ShowList : PreLaunchResult.Stop;

        // Saved before anything beyond the click is changed or launches, because what was asked
        // can have gone by while it was open - and the make has to say so rather than act on what
        // the register still refers to (plan §3.3.1).
        if (plan.Fit.Count > 0)
        {
            // Saved true means the process went away, so play. A Failure stops. Neither means the
            // row was saved, and the full check below still runs.
            var made = await SaveAsync(pid, plan);
            if (made.Saved) return PreLaunchResult.Play;
            if (made.Failure is { } failure)
            {
                Failed(FailedText(failure));
                return PreLaunchResult.Stop;
            }
        }

        // Asked again after the save: when it didn't fit everything there was, the page shows
        // that and offers the list - and what it shows the save was made with. The count is what
        // was asked over, and the snapshot was read just before the click, so nothing changed
        // in between. No here means the launch is off, as it does for the first ask.
        if (plan.Fit.Count < plan.Unlinked.Count && Alive(pid))
            return Ask(string.Format(FullText, plan.Active.Name))
                ? PreLaunchResult.ShowList : PreLaunchResult.Stop;

        return PreLaunchResult.Play;
    }

    /// <summary>FFXI's number for why the row wasn't saved (plan §3.3.1): the one Step offers a
    /// fix for gets the account out of the click; anything else is the one Step exists to
    /// name, plus anything a caller didn't write down.</summary>
    private static string Failure(string state) => state == "failed:-7168"
        ? "Not saved: one of the characters is already linked to a handle."
        : HandleList.Failed(HandleChange.Link, state);

    /// <summary>Links `fit` to the active Handle (plan §3.3.1), and waits for the row to be
    /// saved. `true` means there's nothing more to do, because the process has gone. Otherwise a
    /// Failure is the real problem as a Step message, and none means the row was saved.
    /// `plan` is the one the question was asked over - the save makes the count in it, nothing
    /// else.</summary>
    private async Task<(bool Saved, string? Failure)> SaveAsync(int pid, PreLaunchLink.Plan plan)
    {
        // Where the process isn't there to make the click - the page plays out by itself
        // (plan §3.3.1), and where nobody can give it a token: nothing said, nothing watched.
        if (!Alive(pid)) return (true, null);
        // A fresh token per save, so only a job carrying it is read as this save's result.
        var token = HookFiles.NewToken();
        // False here means the request never reached PlayOnline, so nothing is watched.
        if (!SocialRequests.LinkAll(pid, token, plan.Active, plan.Fit))
            return (false, "Provenance couldn't pass the change to PlayOnline.");

        // The page changes while it does this, and the whole screen waits on it: FFXI doesn't
        // start until a result is known, so a freeze here is a freeze of the login itself.
        Saying?.Invoke(PreLaunchLink.SavingText);

        // Two deadlines, which is the distinction the answers to this make (plan §3.3.1, §10):
        // the register may not have read the file yet - either because FFXI only asked it to
        // look a moment ago, or because the hook file didn't reach it - and once it has it
        // gets HandleWorking for the change itself. Neither ever ends in the click happening
        // a second time: once the file is cleared nothing is watching the token.
        var untaken = new HookJobWatch();
        untaken.Begin(token, HookLimits.HandleUntaken, Now());
        // Null until the job is first seen working. The untaken deadline applies only while it is
        // null.
        DateTime? taken = null;
        while (true)
        {
            // The delay comes before the first read, so the register gets a tick before it is
            // checked.
            await Delay(PreLaunchLink.Tick);
            // The register may have gone while waiting - including as the change was being
            // asked for, before there's any token this could wait on. Nothing says the change
            // failed: a button that hangs on the way out says so even though it worked.
            if (Pid() is not { } now || now != pid || !Alive(pid)) return (true, null);

            var snap = Read(pid);
            // A job under another token reads as empty, the same as one not yet taken.
            var state = snap is not null && snap.HandleJob.Token == token
                ? snap.HandleJob.State : "";
            // Saved is (false, null), because Saved true is kept for the process being gone.
            if (state == "saved") return (false, null);
            if (state.StartsWith("failed", StringComparison.Ordinal))
                return (false, Failure(state));
            // ??= keeps the first time, so HandleWorking counts from when work began, not from the
            // latest tick.
            if (state == "working") taken ??= Now();

            if (taken is { } since)
            {
                if (Now() - since >= HookLimits.HandleWorking) return (false, Failure("timeout"));
                // Skips the untaken check: once taken, only HandleWorking or a result can end the
                // wait.
                continue;
            }

            // Withdraw the click before the deadline lands, so it can't act once nothing
            // will ask about it (plan §3.3.1). The clock below says the post is in.
            if (untaken.Reached(Now()))
            {
                // A zero result fails as a timeout at once. Any other result starts the
                // HandleWorking clock as if the job were taken, so the loop still ends within that
                // limit.
                if ((int)HookFiles.Withdraw(pid, "handle") == 0) return (false, Failure("timeout"));
                taken = Now();
            }
        }
    }
}
