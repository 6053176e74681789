using System.Globalization;

namespace Provenance.Common.PolFormat;

/// <summary>The version of PlayOnline that suits this PC's Windows language and region.</summary>
public static class PolLocale
{
    /// <summary>Countries served by the European version.</summary>
    private static readonly HashSet<string> European = new(StringComparer.OrdinalIgnoreCase)
    {
        "AD", "AT", "BE", "BG", "CH", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GB", "GR", "HR", "HU", "IE",
        "IS", "IT", "LI", "LT", "LU", "LV", "MC", "MT", "NL", "NO", "PL", "PT", "RO", "SE", "SI", "SK", "SM",
    };

    /// <summary>Japanese for a Japanese Windows, European for a European country, North American otherwise.</summary>
    public static PolRegion FromWindows()
    {
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja") return PolRegion.Japan;
        try
        {
            return European.Contains(RegionInfo.CurrentRegion.TwoLetterISORegionName) ? PolRegion.Europe : PolRegion.UnitedStates;
        }
        catch (ArgumentException)
        {
            return PolRegion.UnitedStates;
        }
    }
}
