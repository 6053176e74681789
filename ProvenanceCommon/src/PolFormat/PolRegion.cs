namespace Provenance.Common.PolFormat;

/// <summary>The three versions of PlayOnline, in the order of their <c>POL_UCS_AREA_KBN</c> value.</summary>
public enum PolRegion
{
    Japan,
    UnitedStates,
    Europe,
}
