using Provenance.Common.PolFormat;

namespace Provenance.Common.Mirror;

/// <summary>
/// Where a mirror lives in the store — the layout the viewer reads and <c>publish-mirror</c> writes, once:
/// two editions of this table drifted apart before, with the tools publishing under paths the viewer never
/// read.
/// </summary>
public static class MirrorLayout
{
    /// <summary>The CDN the viewer reads a mirror from.</summary>
    public const string BaseUrl = "https://patch.mirror-cdn.example/";

    /// <summary>What a region is called in a URL — and what it is called everywhere a mirror is.</summary>
    public static string RegionFolder(PolRegion region) =>
        Regions.First(r => r.Region == region).Folder;

    /// <summary>The region a folder names.</summary>
    public static PolRegion RegionOf(string folder) =>
        Regions.FirstOrDefault(r => r.Folder == folder).Folder is null
            ? throw new ArgumentException($"Unknown mirror region \"{folder}\".", nameof(folder))
            : Regions.First(r => r.Folder == folder).Region;

    /// <summary>
    /// An object in the pool — <c>{region}/objects/{sha256}</c>. Which product or version put it there is
    /// not part of the key: it is an identity, and shared country.pol files read the same in every release.
    /// </summary>
    public static string ObjectKey(string region, string sha256) => $"{region}/objects/{sha256}";

    /// <summary>The index of one release — who it is, and which objects are its files.</summary>
    public static string IndexKey(string region, string product, string version) =>
        $"{region}/{product}/index/{version}";

    /// <summary>A pack — <c>{region}/packs/{sha256}</c>, named by its own digest, and immutable.</summary>
    public static string PackKey(string region, string sha256) => $"{region}/packs/{sha256}";

    /// <summary>The index of one release, in the packed form.</summary>
    public static string PackedIndexKey(string region, string product, string version) =>
        $"{region}/{product}/pindex/{version}";

    /// <summary>
    /// What a region is served at right now — the one mutable record in the store, and the only one a
    /// patcher ever looks at first.
    /// </summary>
    public static string PointerKey(string region) => region + "/current";

    /// <summary>
    /// This is the one region-to-folder table that both lookups use. A region missing here makes
    /// RegionFolder throw InvalidOperationException. RegionOf detects a miss through the default
    /// tuple, whose Folder is null, and throws ArgumentException. Folders compare ordinally, so
    /// "US" is unknown. Each region and each folder should appear once, because both lookups take
    /// the first match. Only methods read this field, so declaring it below them is harmless.
    /// </summary>
    private static readonly (PolRegion Region, string Folder)[] Regions =
    [
        (PolRegion.UnitedStates, "us"), (PolRegion.Europe, "eu"), (PolRegion.Japan, "jp"),
    ];

    /// <summary>The store-level record a viewer build is published under.</summary>
    public const string BuildsKey = "viewer-builds";
}
