using Provenance.Common.Win32;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Windower/Ashita's ordering: names are compared with CompareStringEx from
/// Kernel32 under the user's default locale with flags 0x8000000. Where that
/// call fails, ordinal order is used.
/// </summary>
internal static class NlsSort
{
    private const uint LinguisticCasing = 0x08000000;

    public static readonly IComparer<string> UserDefault = Comparer<string>.Create((a, b) =>
    {
        int r = Kernel32.CompareStringEx(null, LinguisticCasing, a, a.Length, b, b.Length, 0, 0, 0);
        // CompareStringEx returns 1, 2 or 3 for less, equal or greater, and 0 on failure.
        // Subtracting 2 gives -1, 0 or 1.
        return r != 0 ? r - 2 : string.CompareOrdinal(a, b);
    });
}
