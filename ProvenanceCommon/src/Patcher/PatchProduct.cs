using Provenance.Common.Install;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Patcher;

/// <summary>One channel on PlayOnline's update server: which game, which server, and the pieces the viewer told it by.</summary>
public sealed record PatchProduct(
    GameProduct Game, string Host, string TagWire, string TagFilter, string Folder, string ViewerFolder,
    string RegistryHive)
{
    public string Name => Game.Name;
    public int Id => Game.PatchId;
    public string ProductId => Game.InstallValue;
    /// <summary>
    /// A PatchId of 5 gives port 53005.
    /// </summary>
    public int Port => 53000 + Id;

    /// <summary>The viewer's patch version, or <see langword="null" /> when it isn't known.</summary>
    public string? PatchVerInterface { get; init; }

    /// <summary>The region this product's files match.</summary>
    public PolRegion Region { get; init; } = PolRegion.UnitedStates;

    /// <summary>The channel for a game, taken out of that game's own directory and its viewer's.</summary>
    public static PatchProduct For(GameProduct game, string dir, string viewerDir, PolRegion region) =>
        game == GameProduct.Viewer ? Viewer(dir, region) : Ffxi(dir, viewerDir, region);

    /// <summary>The channel for the viewer itself.</summary>
    public static PatchProduct Viewer(
        string viewerDir, PolRegion region = PolRegion.UnitedStates) =>
        new(GameProduct.Viewer, ViewerHost(viewerDir, region), Streams(region).Tag, Streams(region).Tag, viewerDir, viewerDir, PolPaths.Hive(region))
        {
            Region = region,
        };

    /// <summary>The channel for final fantasy xi itself.</summary>
    public static PatchProduct Ffxi(
        string ffxiDir, string viewerDir, PolRegion region = PolRegion.UnitedStates) =>
        new(GameProduct.Game, "pc001" + Streams(region).Tag + ".pol.com", "W20", Streams(region).Tag, ffxiDir, viewerDir, PolPaths.Hive(region)) { Region = region };

    /// <summary>The US and Japanese update servers' channel and viewer patch streams, by region.</summary>
    static (string Host, string Tag) Streams(PolRegion region) => region is PolRegion.UnitedStates ? ("pt004.pol.com", "W20") : ("pt008.pol.com", "W2U");

    /// <summary>
    ///   The host a viewer draws from: the one its environment names when that's a PlayOnline host and not the other
    ///   region's, otherwise its own region's.
    /// </summary>
    internal static string ViewerHost(string viewerDir, PolRegion region)
    {
        string native = Streams(region).Host;
        // The other region's host is refused so a leftover setting can't pull files for the wrong
        // version.
        string other = Streams(region is PolRegion.UnitedStates ? PolRegion.Japan : PolRegion.UnitedStates).Host;
        string? announced = PolEnv.ValueIn(viewerDir, "PATCH_SERVER_DOMAIN");
        return announced is not null && PolUpdater.IsPolHost(announced) && !announced.Equals(other, StringComparison.OrdinalIgnoreCase) ? announced : native;
    }

    /// <summary>Whether a region is the Japanese one.</summary>
    internal static bool IsJapan(PolRegion? region) => region == PolRegion.Japan;

    /// <summary>
    ///   Makes sure a channel's update matches this channel's region and this game, throwing with a usable message
    ///   when it doesn't: before the patch is fetched at all, since finding out afterwards would mean downloading one
    ///   version of a file and then refusing to say whether it can be used.
    /// </summary>
    public void CheckStream()
    {
        // Only Japanese against non-Japanese counts as a mismatch, and an install whose region
        // can't be read isn't refused.
        if (PolEnv.Region(ViewerFolder) is { } region && IsJapan(region) != IsJapan(Region))
            throw Shown.Mark(new InvalidOperationException(
                $"This PlayOnline install is the {PolPaths.VersionName(region)} version, so it can't take {PolPaths.VersionName(Region)} {Name} files. Nothing was changed."));

        // No recorded tag skips this check; a recorded one must equal TagWire exactly, case
        // included.
        string? tag = PolContents.WireTag(ViewerFolder, Id);
        if (tag is not null && tag != TagWire)
            throw Shown.Mark(new InvalidOperationException($"The {PolPaths.VersionName(Region)} {Name} update doesn't match this PlayOnline install. Nothing was changed."));
    }
}
