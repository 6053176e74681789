using System;
using System.Threading;
using System.Threading.Tasks;
using Provenance.Common;
using Provenance.Common.Credentials;
using Provenance.Common.Login;
using Provenance.Common.Progress;
using Provenance.Common.Social;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// What asking whether a new account's details were right came back with.
/// </summary>
/// <param name="Finish">The answer itself.</param>
/// <param name="Problem">Why PlayOnline said no, ready to put before someone, when that is what it said.</param>
public sealed record AccountCheckAnswer(bool Finish, string? Problem = null);

/// <summary>
/// What checking a new account's details found, on top of the answer itself.
/// </summary>
/// <param name="Answer">What it came back with.</param>
/// <param name="Snapshot">
/// The social snapshot from the run that answered it, when there was one, so the new account shows its
/// characters without another login.
/// </param>
internal sealed record AccountChecked(AccountCheckAnswer Answer, PolSocialSnapshot? Snapshot);

/// <summary>
/// Logs in to PlayOnline with a new account's own details to find out whether those details are right.
/// </summary>
/// <remarks>
/// The log-in runs with a snapshot trap. When it gets as far as reading the account's social data, its
/// characters come back with the answer and the new account shows them on arrival, without another login.<para>
/// Called only from the dialog's window thread. Running is raised when a check starts and again when it
/// ends, so the dialog can hold its own buttons while one is out.</para>
/// </remarks>
internal sealed class AccountCheck(IDialogs dialogs, PolSession session, GameLaunch launch, RefusedPasswords refused,
    Func<bool> free, Func<bool> agreed, Func<Account, SquareEnixAccount, string?> askOtp)
{
    /// <summary>
    /// The titles and the closing text of the questions the check asks.
    /// </summary>
    internal const string LockoutTitle = "Check this account";
    internal const string CouldNotTitle = "Couldn't check this account";
    internal const string AddAnywayText = "You can still add this account without the check. Its first login will check the details instead.";

    /// <summary>True while a check is out.</summary>
    internal bool Running { get; private set; }

    /// <summary>Raised when <see cref="Running"/> changes.</summary>
    internal event Action? RunningChanged;

    /// <summary>
    /// Set only while a check runs and cleared before and after it, so a snapshot left over from
    /// one check never reaches the next.
    /// </summary>
    private PolSocialSnapshot? _seen;

    /// <summary>Keeps a social snapshot seen while a check runs; false when none runs.</summary>
    internal bool Capture(PolSocialSnapshot snap)
    {
        // A snapshot that arrives between checks is turned away and not kept.
        if (!Running)
        {
            return false;
        }
        _seen = snap;
        return true;
    }

    /// <summary>
    /// Checks the details. Returns what the dialog does next: going on, going back, or adding the account
    /// either way.
    /// </summary>
    internal async Task<AccountChecked> RunAsync(Account profile, AccountDialogResult typed, CancellationToken ct)
    {
        // When either of these is false, no log-in is tried and the account is added unchecked.
        if (!free() || !agreed())
        {
            return Add;
        }

        try
        {
            return await CheckAsync(profile, typed, ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check goes back to the dialog and never adds the account.
            return Back;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Checking the details of a new account failed");
            // Any other failure still lets the user add the account unchecked, with the
            // exception's text or this fallback as the reason.
            return Offer($"{ErrorText.Of(ex, "Provenance ran into a problem while logging in to check these details.")}");
        }
    }

    private async Task<AccountChecked> CheckAsync(Account profile, AccountDialogResult typed, CancellationToken ct)
    {
        var polAccount = new PolAccount(typed.PolId, typed.PolPassword);
        var squareEnix = new SquareEnixAccount(typed.SeaId, typed.SeaPassword);
        // Null when this PlayOnline ID's past refusals call for no question; otherwise the user
        // must agree before another log-in is spent on it.
        var confirm = AccountCheckRules.LockoutQuestion(refused.Count(typed.PolId));
        if (confirm is not null && !dialogs.Confirm(LockoutTitle, confirm, "LOG IN", ConfirmStyle.Normal, "GO BACK"))
        {
            return Back;
        }

        var claim = launch.Claim(profile, () => askOtp(profile, squareEnix), null);
        // When the claim can't be had or the one-time password is cancelled, nothing is checked
        // and the account is added as it stands.
        if (claim.InUse is not null || claim.OtpCancelled)
        {
            return Add;
        }

        // Keeps the last failure or timeout detail, so PlayOnline's own reason is shown before the
        // generic text below.
        string? failure = null;
        var progress = new InlineProgress<LaunchProgress>(p =>
        {
            if (p.Kind is LaunchProgressKind.Failed)
            {
                failure = p.Detail;
            }
        });

        PolSocialSnapshot? snap = null;
        // Cleared before Running goes up, so Capture only ever stores this check's snapshot.
        _seen = null;
        Running = true;
        RunningChanged?.Invoke();
        LogInResult result;
        try
        {
            result = await launch.LogInAsync(new LaunchLogin(
                profile,
                polAccount,
                squareEnix,
                claim.Otp ?? "",
                0,
                true,
                null,
                progress,
                () => null,
                null,
                true,
                null,
                null,
                null), ct);
            if (result.Code == 0)
            {
                // Only a successful log-in yields a snapshot. When the trap saw none, the
                // session's saved snapshot file for its process is read instead, and there is none
                // without a process id.
                snap = _seen ?? (session.Pid is { } pid ? SocialSnapshotFiles.TryRead(pid) : null);
            }
        }
        finally
        {
            // Done on a pool thread, off the window thread.
            await Task.Run(() =>
            {
                // This runs even when the log-in throws or is cancelled, and Running only drops
                // after it, so the dialog's buttons stay held until the session is stopped.
                session.StopHold();
                // Closing the hold does not close the log-in's session, so the next start would answer
                // with leftovers of this one.
                session.Prestarter.Prestart(loginComing: false);
            });
            _seen = null;
            Running = false;
            RunningChanged?.Invoke();
        }

        // The refusal record is updated before cancellation is looked at, so a verdict that did
        // come back is kept even if the user has since cancelled.
        var verdict = AccountCheckRules.Judge(result.Code, result.Refusal);
        if (verdict == AccountCheckVerdict.Accepted)
        {
            refused.Clear(typed.PolId);
        }
        else if (verdict == AccountCheckVerdict.Refused)
        {
            refused.Add(typed.PolId);
        }
        else if (verdict == AccountCheckVerdict.Locked)
        {
            refused.MarkLocked(typed.PolId);
        }
        // Once cancelled, the check goes back whatever the verdict.
        if (ct.IsCancellationRequested)
        {
            return Back;
        }
        // Wrong details go back with PlayOnline's reason and no offer to add unchecked. A lock-out
        // or any other code offers adding anyway.
        return verdict switch
        {
            AccountCheckVerdict.Accepted => new(new(true), snap),
            AccountCheckVerdict.Cancelled => Back,
            AccountCheckVerdict.Refused => new(
                new(false, failure ?? "PlayOnline didn't accept your login details. Check your PlayOnline ID, passwords and one-time password."), null),
            AccountCheckVerdict.Locked => Offer(failure ?? PolAccountNotices.LogInRefused(-205, Common.PolFormat.PolRegion.UnitedStates)),
            _ => Offer(failure ?? $"Provenance couldn't log in to PlayOnline (code {result.Code})."),
        };
    }

    /// <summary>Offers adding the account without the check, or going back to correct it.</summary>
    private AccountChecked Offer(string why)
    {
        // Declining goes back to the dialog.
        if (!dialogs.Confirm(CouldNotTitle, why + "\n\n" + AddAnywayText, "ADD ACCOUNT", ConfirmStyle.Normal, "GO BACK"))
        {
            return Back;
        }
        return Add;
    }

    /// <summary>Adds the account without a snapshot.</summary>
    private static readonly AccountChecked Add = new(new(true, null), null);

    /// <summary>Goes back to the dialog.</summary>
    private static readonly AccountChecked Back = new(new(false, null), null);
}
