using System.Collections.Generic;

namespace Provenance.Common.Game;

/// <summary>Where a restore left the settings, and the backup it took on the way.</summary>
/// <param name="Restored">How many files went back into place.</param>
/// <param name="Before">The backup taken of what the restore replaces.</param>
/// <param name="LeftOut">What couldn't be put back.</param>
public sealed record RestoreResult(int Restored, BackupResult Before, IReadOnlyList<string> LeftOut);
