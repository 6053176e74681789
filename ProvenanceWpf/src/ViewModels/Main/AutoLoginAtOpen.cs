using Provenance.Common.Credentials;
using Provenance.Common.Settings;
using Serilog;
using System;

namespace Provenance.Wpf.ViewModels.Main;

internal static class AutoLoginAtOpen
{
    // One place to turn both off. Holding Shift turns them off, rather than only the next start.
    // Saved at once, like the box in Settings.
    internal static void TurnOffForShift(ISettingsService settings)
    {
        settings.SaveChange(s =>
        {
            s.AutoLogin = false;
            s.MultiStartAtOpen = false;
        });
    }

    // Shift at the moment Provenance opens. A shortcut may open Provenance already holding Shift,
    // which counts the same as Shift held once it's running.
    internal static bool ShiftAtStart(bool heldAtStart, Func<bool> shiftDown, ISettingsService settings)
    {
        // heldAtStart short-circuits the check, so shiftDown is only asked when Shift wasn't
        // already held at open.
        bool shift = heldAtStart || shiftDown();
        if (shift) TurnOffForShift(settings);
        return shift;
    }

    // The same switch, asked at a later point by the one that read it at the start instead of
    // reading it itself again, so the answer both points give can't be two different ones.
    internal static bool ShiftLater(bool shift, Func<bool> shiftDown, ISettingsService settings)
    {
        // Once shift is true it stays true and nothing is saved again. Only a fresh press after
        // start turns the settings off.
        if (shift || !shiftDown()) return shift;
        TurnOffForShift(settings);
        return true;
    }

    // The account an automatic login at open would sign into, without starting it.
    internal static Account? Coming(ISettingsService settings, ICredentialService credentials, bool suppressed)
    {
        try
        {
            LauncherSettings startup = settings.Current;
            // When several accounts start at open, no single account is the one coming.
            if (MultiAccountRules.StartsAtOpen(startup, suppressed)) return null;
            Account? account = AccountsViewModel.ProfileAtStart(startup);
            // Null when there's no profile, the login wouldn't run, or the setup card would wait
            // first.
            if (account is null
                || !MainViewModel.LoginAtStart(startup.AutoLogin, suppressed,
                    AccountsViewModel.SavedDetails(credentials, account))
                || MainViewModel.SetupCardWaits(startup.SetupPending, MainViewModel.GameInstalledIn(settings.DetectedRegion), true))
            {
                return null;
            }
            return account;
        }
        catch (Exception ex)
        {
            // Any failure counts as no login coming, so a wrong guess never stops Provenance from
            // opening.
            Log.Warning(ex, "Could not tell whether an automatic login's coming");
            return null;
        }
    }

    // The login behind the one about to start goes ahead while that one waits. A session of that
    // account held by another copy is left to that copy.
    internal static void StartAhead(Provenance.Common.Login.PolSession pol, Account? account)
    {
        if (account is null) return;
        if (Provenance.Common.Login.PolSession.HeldByAnotherCopy(account.Id)) return;
        try
        {
            pol.StartAhead(account.Id, new Provenance.Common.Login.SessionOptions());
        }
        catch (Exception ex)
        {
            // The failure is only logged, and the login goes on without the early start.
            Log.Warning(ex, "The login's early start failed, it starts with the login instead");
        }
    }
}
