using System.IO;

namespace Provenance.Common.Game;

/// <summary>Provenance's own backups folder is a link, so there's somewhere else it would write to.</summary>
/// <remarks>Catchable as <see cref="IOException"/>.</remarks>
public sealed class BackupFolderLinkedException(string folder) : IOException(folder + " is a link to somewhere else, so Provenance won't save backups in it.");

/// <summary>A file that isn't one of Provenance's backups.</summary>
public sealed class NotABackupException() : IOException("That file isn't one of Provenance's game settings backups.");

/// <summary>The restore stopped because the current settings couldn't be backed up first.</summary>
/// <param name="inner">What the backup threw.</param>
public sealed class BackupBeforeRestoreException(System.Exception inner) : IOException("The current settings couldn't be backed up first.", inner);

/// <summary>The restore stopped partway.</summary>
public sealed class RestoredPartlyException(BackupOutcome before, System.Exception inner) : IOException("Not all of the settings could be put back.", inner)
{
    /// <summary>How much of the settings the backup taken before the restore holds.</summary>
    public BackupOutcome Before { get; } = before;
}
