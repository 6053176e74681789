using System;
using System.Collections.Generic;

namespace Provenance.Common.Game;

/// <summary>A backup on disk, as the backups list will name it.</summary>
/// <param name="Path">The full path.</param>
/// <param name="CreatedUtc">When it was taken.</param>
/// <param name="Characters">How many characters it holds.</param>
/// <param name="Files">How many files it holds.</param>
public sealed record BackupInfo(string Path, DateTime CreatedUtc, int Characters, int Files)
{
    /// <summary>The manifest entries it holds. Empty unless set.</summary>
    internal IReadOnlyList<GameSettingsBackup.ManifestFile> Manifest { get; init; } = Array.Empty<GameSettingsBackup.ManifestFile>();

    /// <summary>
    /// Zero unless set.
    /// </summary>
    internal int Suffix { get; init; }
}
