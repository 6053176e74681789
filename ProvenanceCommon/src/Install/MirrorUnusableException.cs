using System.Collections.Generic;

namespace Provenance.Common.Install;

/// <summary>A mirror was judged to be unusable.</summary>
public sealed class MirrorUnusableException(string message, IReadOnlyList<string>? files = null) : Exception(message)
{
    /// The files that were given along with the failure.
    public IReadOnlyList<string> Files { get; } = files ?? [];
}
