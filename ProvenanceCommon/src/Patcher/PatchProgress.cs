namespace Provenance.Common.Patcher;

/// <summary>
/// What the patch pipeline reports while it runs: the phase it is in, the text it is
/// showing, and how far along it is.
/// </summary>
public sealed record PatchProgress(PatchPhase Phase, string Text, double Fraction);
