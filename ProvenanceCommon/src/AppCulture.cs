/*
 * Sets the culture and UI culture, both as the process defaults and on the calling thread, so that
 * en-US is kept and every other culture becomes en-GB.
 */
namespace Provenance.Common;

using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>Keeps an <c>en-US</c> culture as it is and replaces any other culture with <c>en-GB</c>.</summary>
public static class AppCulture
{
    private static readonly CultureInfo Fallback = CultureInfo.GetCultureInfo("en-GB");

    public static void Apply()
    {
        CultureInfo culture = IsUs(CultureInfo.CurrentCulture) ? CultureInfo.CurrentCulture : Fallback;
        CultureInfo ui = IsUs(CultureInfo.CurrentUICulture) ? CultureInfo.CurrentUICulture : Fallback;
        // The defaults reach threads that have not yet set their own culture; the calling thread
        // is changed directly by the two lines after.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = ui;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = ui;
    }

    private static bool IsUs(CultureInfo c) => c.Name == "en-US";
}
