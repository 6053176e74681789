using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Security;

namespace Provenance.Common.Login;

/// <summary>The on-disk record files shared by every copy of Provenance on the machine: where they
/// live, reading and writing one, and finding them all. The record logic on top is per game
/// ownership, see <see cref="SessionRecords"/>.</summary>
internal static class SessionStore
{
  /// <summary>Where the account records live: one file per game, keyed by its pid. ProgramData,
  /// created under an administrator, so that any user's account can see them.</summary>
  static string _sessionDir;

  /// <summary>The session folder, found on first use.</summary>
  /// <returns>The session folder, under ProgramData.</returns>
  internal static string SessionDir
  {
    get
    {
      // The lock makes concurrent first uses resolve the folder once; later calls return the
      // cached path.
      lock (SessionDirGate) return _sessionDir ??= ProtectedFolders.SubDir("sessions");
    }
  }

  static readonly object SessionDirGate = new();

  /// <summary>One copy's record: its game by its stamp, the account behind it, the stamp of the
  /// copy that wrote it, and whether the player has got into the game.</summary>
  internal sealed record SessionFile(
    int Pid,
    long StartTicks,
    string ProfileId,
    int OwnerPid = 0,
    long OwnerStartTicks = 0,
    bool Played = false)
  {
    /// <summary>The game this file names, in the ownership check's own shape.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ProcessStamp Game => new(Pid, StartTicks);

    /// <summary>
    /// Ignored like Game, so a file holds only the six constructor fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ProcessStamp Owner => new(OwnerPid, OwnerStartTicks);
  }

  /// <summary>Reads one record, null when it can't be read: it's being written, gone, or garbage
  /// left by a crash.</summary>
  internal static SessionFile TryReadRecord(string path)
  {
    try
    {
      // Fields missing from the file take their defaults, so a record without an owner reads as
      // owner pid zero.
      return System.Text.Json.JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path));
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
    {
      return null;
    }
  }

  internal static void WriteRecord(string path, ProcessStamp game, string profileId, bool played = false)
  {
    // If this process's own stamp can't be read, the record still goes out with start ticks of
    // zero.
    var self = ProcessStamp.Of(Environment.ProcessId)
      ?? new ProcessStamp(Environment.ProcessId, 0);
    HookFiles.Transient(
      path,
      System.Text.Json.JsonSerializer.Serialize(
        new SessionFile(game.Pid, game.StartUtcTicks, profileId, self.Pid, self.StartUtcTicks, played)));
  }

  internal static List<string> SessionFilePaths()
  {
    var paths = new List<string>();
    try
    {
      // Claim files match the pattern too. A missing or unreadable folder gives an empty list:
      // nothing held, nothing to sweep.
      if (Directory.Exists(SessionDir)) paths.AddRange(Directory.GetFiles(SessionDir, "*.json"));
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
    }
    return paths;
  }
}
