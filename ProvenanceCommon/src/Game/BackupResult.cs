using System.Collections.Generic;

namespace Provenance.Common.Game;

/// <summary>Where the last backup went, and what it left out.</summary>
/// <param name="Outcome">Everything, part of it, or nothing readable at all.</param>
public sealed record BackupResult(BackupOutcome Outcome, string Zip, IReadOnlyList<string> LeftOut);
