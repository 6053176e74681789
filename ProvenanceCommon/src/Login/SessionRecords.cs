using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>This copy's record of who is logged in, and on what: written when a game starts and
/// deleted when it closes, read by every copy so two of them never log into the same account.
/// A file that outlives the process it names (a crash, a force-quit) is ignored: the pid recycles,
/// so only the whole stamp names the same process.</summary>
public sealed class SessionRecords
{
  /// <summary>Taken by a copy for the moment it checks the session folder and writes its own claim, so
  /// two checks can't both pass before either writes. Shared across the machine, since the copies are
  /// of every user.</summary>
  const string SessionClaimLock = "session-claim";
  readonly OurPol _ourPol;
  /// <summary>The account the record names, written with the session file. Null before a
  /// login is chosen.</summary>
  internal string Profile { get; private set; }
  /// <summary>The game this copy's record names, once one is written.</summary>
  ProcessStamp? _stamp;
  /// <summary>This copy's own file, written for the game's run and deleted once it ends.</summary>
  string _sessionFile;
  /// <summary>A claim on its account, held from the login window's accept until a game start has
  /// its own record, so the choice can't go through twice at once.</summary>
  string _claimFile;

  internal SessionRecords(OurPol ourPol)
  {
    _ourPol = ourPol;
  }

  /// <summary>Whether a record names a game that has ended while the copy that wrote the record
  /// isn't running either.</summary>
  internal static bool PolEndedUnseen() =>
    SessionStore.SessionFilePaths().Any(path =>
    {
      var file = SessionStore.TryReadRecord(path);
      // Claim files carry a zero game pid, so only records naming a started game are checked.
      return file is not null
        && file.Pid > 0
        && !file.Game.IsRunning()
        && !file.Owner.MightBeRunning();
    });
  /// <summary>Writes the record for this game: its stamp and the account behind it.</summary>
  internal void Save(ProcessStamp stamp, string profileId)
  {
    Write(stamp, profileId, played: false);
  }

  /// <summary>Writes the record for a game with no account, keeping any claim this copy holds.</summary>
  internal void Park(ProcessStamp stamp)
  {
    Write(stamp, null, played: false, releaseClaim: false);
  }

  /// <summary>Records that the player has got into the game, and releases the claim the start
  /// took at launch.</summary>
  internal void MarkPlayed()
  {
    if (_stamp is { } stamp)
    {
      Write(stamp, Profile, played: true);
    }
  }

  /// <summary>Writes this copy's record for a game. releaseClaim false keeps the account's claim.</summary>
  void Write(ProcessStamp stamp, string profileId, bool played, bool releaseClaim = true)
  {
    try
    {
      // Kept even if the write fails, so MarkPlayed can still rewrite this record.
      _stamp = stamp;
      Profile = profileId;
      Directory.CreateDirectory(SessionStore.SessionDir);
      // Keyed by the game's pid, so MarkPlayed overwrites the same file rather than adding one.
      var path = Path.Combine(SessionStore.SessionDir, $"{stamp.Pid}.json");
      SessionStore.WriteRecord(path, stamp, profileId, played);
      _sessionFile = path;
      // The claim goes only after the record is on disk, so the account is never left unheld in
      // between.
      if (releaseClaim) ReleaseClaim();
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // A failed write is logged and swallowed: the game runs on, just unseen by other copies.
      Log.Warning(exception, "Could not save the session record, another copy may not see this login");
    }
  }

  /// <summary>Files a claim for an account, written from the login window's accept until the game
  /// start has its own record. The session-claim lock brackets the check and the write, so two
  /// copies asking at once can't both pass.</summary>
  /// <returns>Whether the claim was filed.</returns>
  public bool TryClaimAccount(string profileId, out string problem)
  {
    problem = null;
    try
    {
      using var locked = AdminLock.TryAcquire(SessionClaimLock, TimeSpan.FromSeconds(5));
      if (locked is null)
      {
        problem = "Another copy of Provenance is busy logging in. Try again in a moment.";
        return false;
      }
      // Checked under the lock, so no other copy can write a claim between this check and the
      // write below.
      var holder = Holder(profileId);
      if (holder is not null)
      {
        Log.Information("Account {Account} is in use: {How:l}", profileId, HeldHow(holder));
        problem = GameRunningFor(profileId)
          ? "FINAL FANTASY XI is already running on this account. Log in again once you've closed that game."
          : "You're already logged in to this account in another copy of Provenance. If its window is closed, you can reopen it from the tray icon.";
        return false;
      }
      // A copy holds at most one claim: any earlier one is dropped first.
      ReleaseClaim();
      var path = Path.Combine(SessionStore.SessionDir, $"claim-{Environment.ProcessId}.json");
      // A default stamp gives the claim a zero game pid, which is how claims are told from game
      // records.
      SessionStore.WriteRecord(path, default, profileId, played: false);
      _claimFile = path;
      return true;
    }
    catch (Exception exception)
    {
      Log.Warning(exception, "Could not claim account {Account}", profileId);
      problem = "Provenance couldn't check whether another copy of Provenance is using this account. Try again in a moment.";
      return false;
    }
  }

  /// <summary>Removes the account's claim file, if this copy holds one.</summary>
  public void ReleaseClaim()
  {
    var claim = _claimFile;
    if (claim is not null) FileDelete.Try(claim);
    _claimFile = null;
  }
  /// <summary>Removes this copy's record of a game it started and ended itself, so another copy
  /// doesn't still see this one as playing. Forgets the stamp too.</summary>
  internal void Clear()
  {
    var file = _sessionFile;
    if (file is not null) FileDelete.Try(file);
    _sessionFile = null;
    _stamp = null;
  }

  /// <summary>Forgets this copy's record without deleting it: the file, the stamp and the account.</summary>
  internal void Forget()
  {
    // The file stays on disk with this copy as owner, so a later EndOrphans still sweeps it.
    _sessionFile = null;
    _stamp = null;
    Profile = null;
  }
  /// <summary>Sweeps the records of copies that are gone, and this copy's own: a record whose game
  /// isn't ours is removed, and a game of ours that was never played is ended along with its record.</summary>
  public void EndOrphans()
  {
    foreach (var path in SessionStore.SessionFilePaths())
    {
      var file = SessionStore.TryReadRecord(path);
      if (file is null) continue;
      var owner = file.Owner;
      var ownerRunning = owner.MightBeRunning();
      // Records of other running copies are theirs to manage; this copy's own and those of gone
      // copies go on.
      if (ownerRunning && file.OwnerPid != Environment.ProcessId) continue;
      // not our game: there's nothing to end, and the record just goes
      if (!_ourPol.Ours(file.Game))
      {
        // Claims have a zero pid and go without a log line.
        if (file.Pid != 0) Log.Debug(
          "Session record of pol.exe {Pid} for account {Account} removed: that pol.exe isn't running any more",
          file.Pid, file.ProfileId ?? "nobody yet");
        FileDelete.Try(path);
        continue;
      }
      // Played games are never ended; an unplayed one whose owner runs can only be this copy's.
      if (file.Played || ownerRunning) continue;
      EndOrphan(file.Game);
      FileDelete.Try(path);
    }
  }

  /// <summary>Whether the account is in use anywhere: a copy of Provenance mid-login, or a game
  /// running. Every copy's admin runs as the same account, so their writes all share the one
  /// session folder.</summary>
  internal static bool HeldByAnotherCopy(string profileId) => Holder(profileId) is not null;

  /// <summary>The record holding an account, or null. A record whose game has ended holds nothing;
  /// a played record holds it; another copy's record holds it while that copy runs.</summary>
  static SessionStore.SessionFile Holder(string profileId)
  {
    foreach (var path in SessionStore.SessionFilePaths())
    {
      var file = SessionStore.TryReadRecord(path);
      if (file is null || file.ProfileId != profileId) continue;
      // A claim has no game to have ended, so it passes this check and holds while its copy runs.
      if (file.Pid != 0 && !file.Game.IsRunning()) continue;
      // A played record holds the account even when this copy wrote it.
      if (file.Played) return file;
      // This copy's own unplayed records and claims never block it, so it can claim an account it
      // already holds.
      if (file.OwnerPid != Environment.ProcessId && file.Owner.MightBeRunning()) return file;
    }
    return null;
  }

  static string HeldHow(SessionStore.SessionFile holder) => holder.Pid == 0
    ? $"Provenance {holder.OwnerPid} is logging it in"
    : holder.Played
      ? $"pol.exe {holder.Pid} is in the game, started by Provenance {holder.OwnerPid}"
      : $"pol.exe {holder.Pid} is logged in, held by Provenance {holder.OwnerPid}";

  /// <summary>Whether a running pol.exe has a played record on this account.</summary>
  public static bool GameRunningFor(string profileId) =>
    SessionStore.SessionFilePaths().Any(path =>
    {
      var file = SessionStore.TryReadRecord(path);
      return file is not null
        && file.Played
        && file.ProfileId == profileId
        && file.Game.IsRunning();
    });

  void EndOrphan(ProcessStamp game)
  {
    if (_ourPol.End(game, afterMs: 0, graceMs: 3000))
    {
      Log.Warning(
        "Ended pol.exe {Pid}: its copy of Provenance ended before the game started", game.Pid);
    }
  }
}
