using Provenance.Common.PolFormat;

namespace Provenance.Common.Install;

/// <summary>
/// One of the two products an install holds: the PlayOnline Viewer, and the game it
/// runs. What differs between them is collected here rather than branched on.
/// </summary>
public sealed record GameProduct
{
    /// <summary>Short identifier for the product, as used to pick it by name.</summary>
    public required string Slug { get; init; }
    /// <summary>The name an install is presented under.</summary>
    public required string Name { get; init; }
    /// <summary>A shorter form of <see cref="Name"/>.</summary>
    public required string ShortName { get; init; }
    /// <summary>The product's directory name.</summary>
    public required string FolderName { get; init; }
    /// <summary>The file whose presence in an install's directory marks the product as installed.</summary>
    public required string KeyFile { get; init; }
    /// <summary>The product's numeric identifier; see <see cref="InstallValue"/>.</summary>
    public required int PatchId { get; init; }
    /// <summary>The product's package, relative to the tree root.</summary>
    public required string Package { get; init; }
    /// <summary>The installer property that controls this product's shortcut.</summary>
    public required string ShortcutProperty { get; init; }
    /// <summary>The uninstaller's file name.</summary>
    public required string Uninstaller { get; init; }
    /// <summary>The product's log file name.</summary>
    public required string LogFile { get; init; }
    /// <summary>One code per (product, region). See <see cref="ProductCode"/>.</summary>
    public required IReadOnlyList<(PolRegion, string)> ProductCodes { get; init; }
    /// <summary>The settings key for this product in a given region.</summary>
    public required Func<PolRegion, string> SettingsKey { get; init; }
    /// <summary>
    /// Installs checks only this list, so a region added here counts as installed even if Game has
    /// no code for it. Game.ProductCode would then throw for that region, so the two lists should
    /// hold the same regions. PatchId 1000 gives an InstallValue of "1000".
    /// </summary>
    public static readonly GameProduct Viewer = new()
    {
        Slug = "viewer",
        Name = "PlayOnline Viewer",
        ShortName = "PlayOnline",
        FolderName = "PlayOnlineViewer",
        KeyFile = "pol.exe",
        PatchId = 1000,
        Package = @"PlayOnline\PlayOnlineViewer.msi",
        ShortcutProperty = "MAKEPOLSHORTCUT",
        Uninstaller = "Provenance - PlayOnline Uninstall.exe",
        LogFile = "playonline.log",
        SettingsKey = PolPaths.ViewerKey,
        ProductCodes =
        [
            (PolRegion.UnitedStates, "{81784E3A-1BDA-4743-B5F8-04E59DC7E031}"),
            (PolRegion.Europe, "{F65CC5FB-3089-483C-8504-14EA5F58DD1D}"),
            (PolRegion.Japan, "{E58BCEA5-A722-4FCA-89D5-C89E18B4E3FE}"),
        ],
    };

    /// <summary>
    /// PatchId 1 is padded to an InstallValue of "0001". The slug "ffxi" is a key in RepairPlan's
    /// Work and Indexes and in RepairedFiles, so renaming it changes those keys.
    /// </summary>
    public static readonly GameProduct Game = new()
    {
        Slug = "ffxi",
        Name = "FINAL FANTASY XI",
        ShortName = "FINAL FANTASY XI",
        FolderName = "FINAL FANTASY XI",
        KeyFile = "FFXiMain.dll",
        PatchId = 1,
        Package = @"FINAL_FANTASY_XI\FINAL_FANTASY_XI.msi",
        ShortcutProperty = "MAKEFFXISHORTCUT",
        Uninstaller = "Provenance - FINAL FANTASY XI Uninstall.exe",
        LogFile = "ffxi.log",
        SettingsKey = PolPaths.FfxiKey,
        ProductCodes =
        [
            (PolRegion.UnitedStates, "{07EB4C8B-3869-49B4-8CF8-D6D9FB8C8026}"),
            (PolRegion.Europe, "{549BFF68-9B3D-46BE-88E3-BD4F7C6DEB36}"),
            (PolRegion.Japan, "{55DAC7CD-71AF-40DA-9BE0-AB5358EA0069}"),
        ],
    };

    /// <summary>Both products, viewer first.</summary>
    public static readonly IReadOnlyList<GameProduct> All = [Viewer, Game];

    /// <summary>Resolves <see cref="Slug"/>; null when no product has it.</summary>
    public static GameProduct? FromSlug(string slug) =>
        All.FirstOrDefault(p => p.Slug == slug);

    /// <summary>Whether the viewer has a product code for the given region.</summary>
    public static bool Installs(PolRegion region) =>
        Viewer.ProductCodes.Any(c => c.Item1 == region);

    /// <summary>
    /// This product's code in a given region. Throws when the product has no code
    /// for that region.
    /// </summary>
    public string ProductCode(PolRegion region)
    {
        // When no entry matches, FirstOrDefault returns the default tuple, whose code is null.
        // That null is the only sign of a missing region. With duplicate regions, the first entry
        // wins.
        var (_, code) = ProductCodes.FirstOrDefault(c => c.Item1 == region);
        // This throws rather than returning an empty code, so a caller never builds an install for
        // a region that has no code.
        return code ?? throw new ArgumentOutOfRangeException(
            nameof(region), region, "Provenance doesn't install this region.");
    }

    /// <summary>The package's path under a tree root.</summary>
    public string PackageIn(string root) => Path.Combine(root, Package);

    /// <summary><see cref="PatchId"/> formatted to at least four digits.</summary>
    public string InstallValue => PatchId.ToString("0000");

    /// <summary>The message shown when the unpacked installer lacks this product's package.</summary>
    public string NoPackageText => "The unpacked installer doesn't have a " + Name + " package in it.";
}
