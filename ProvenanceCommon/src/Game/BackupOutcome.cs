namespace Provenance.Common.Game;

/// <summary>What a backup attempt did.</summary>
public enum BackupOutcome
{
    /// <summary>A backup was written, replacing whatever was there.</summary>
    Made,
    /// <summary>The live file was byte-for-byte identical to the backup, so nothing was written.</summary>
    Unchanged,
    /// <summary>Nothing was backed up — there was no live file to back up.</summary>
    NothingThere,
}
