using Microsoft.Win32;
using Provenance.Common.Install;

namespace Provenance.Common.PolFormat;

/// <summary>Where each version of PlayOnline keeps its settings and records its install, under the 32-bit view of HKLM.</summary>
public static class PolPaths
{
    /// <summary>The version's own key, which holds <c>InstallFolder</c>: <c>SOFTWARE\PlayOnlineUS</c> and the like.</summary>
    public static string Hive(PolRegion region) => region switch
    {
        PolRegion.Japan => @"SOFTWARE\PlayOnline",
        PolRegion.Europe => @"SOFTWARE\PlayOnlineEU",
        _ => @"SOFTWARE\PlayOnlineUS",
    };

    /// <summary>The key the viewer's and the game's settings keys sit under.</summary>
    public static string VendorKey(PolRegion region) => Hive(region) + @"\SquareEnix";

    public static string FfxiKey(PolRegion region) => VendorKey(region) + @"\FinalFantasyXI";

    public static string ViewerKey(PolRegion region) => VendorKey(region) + @"\PlayOnlineViewer";

    /// <summary>The folder the product is recorded as installed in, or null when none is recorded or it can't be read.</summary>
    public static string? TryGetInstallFolder(PolRegion region, GameProduct product)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hklm.OpenSubKey(Hive(region) + @"\InstallFolder");
            return key?.GetValue(product.InstallValue) is string { Length: > 0 } folder ? folder : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The version whose recorded viewer folder holds <c>pol.exe</c>, or null when there's none.
    /// </summary>
    public static PolRegion? TryAutoDetectRegion()
    {
        foreach (var region in new[] { PolRegion.UnitedStates, PolRegion.Europe, PolRegion.Japan })
        {
            if (TryGetInstallFolder(region, GameProduct.Viewer) is { } folder
                && File.Exists(Path.Combine(folder, GameProduct.Viewer.KeyFile)))
                return region;
        }
        return null;
    }

    /// <summary>Whether Provenance logs in and plays with this version; false where there's none.</summary>
    public static bool Supported(PolRegion? region) => region is { } r && Enum.IsDefined(r);

    /// <summary>The version's name as an adjective: "the European version".</summary>
    public static string VersionName(PolRegion region) => region switch
    {
        PolRegion.Japan => "Japanese",
        PolRegion.Europe => "European",
        _ => "North American",
    };

    /// <summary>The region a version is sold in.</summary>
    public static string RegionName(PolRegion region) => region switch
    {
        PolRegion.Japan => "Japan",
        PolRegion.Europe => "Europe",
        _ => "North America",
    };
}
