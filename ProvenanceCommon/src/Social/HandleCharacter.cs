using Provenance.Common.PolFormat;

namespace Provenance.Common.Social;

/// <summary>One character in the handle picker.</summary>
public sealed record HandleCharacter(PolContentId Record, string Label)
{
    /// <summary>
    /// Init-only; false unless set when created.
    /// </summary>
    public bool Orphan { get; init; }

    /// <summary>True when PlayOnline named this character.</summary>
    public bool Named => !string.IsNullOrWhiteSpace(Record.Name);
}
