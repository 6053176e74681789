using Provenance.Common.Game;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// A read over the game dir's addons + plugins, scoped to the active
/// client. Sealed over Windower / Ashita, so each carries exactly the
/// shape its client has.
/// </summary>
internal abstract record AddonsScan;

/// <summary>
/// What a Windower session found: plugins, addons, the addon tree and
/// the addons.xml entries.
/// </summary>
internal sealed record WindowerScan(
    IReadOnlyList<WindowerPluginInfo> Plugins,
    IReadOnlyList<WindowerAddonInfo> Addons,
    WindowerAddonTree? Tree,
    IReadOnlyDictionary<string, WindowerAddonEntry>? AddonsXml) : AddonsScan
{
    /// <summary>
    /// The on-disk key the game will load for a manifest key, or null
    /// when it would not load under any. A Lua-type key is looked up in
    /// the addon tree, any other kind among the manifest's plugins.
    /// </summary>
    public string? Offered(AddonKind kind, string key)
    {
        // A null tree means no Lua key loads. Matching ignores case and returns the tree's own
        // spelling, so "foo" may come back as "Foo".
        if (kind == AddonKind.Addon)
            return Tree?.Addons.FirstOrDefault(a => string.Equals(a.Name, key, StringComparison.OrdinalIgnoreCase))?.Name;
        // Plugins outside the manifest never match. If several keys differ only in case, the first
        // in list order wins.
        return Plugins.FirstOrDefault(p => p.InManifest && string.Equals(p.Listing.Key,
            key, StringComparison.OrdinalIgnoreCase))?.Listing.Key;
    }
}

/// <summary>What an Ashita session found.</summary>
internal sealed record AshitaScan(
    IReadOnlyList<AshitaAddon> Addons,
    IReadOnlyList<AshitaPlugin> Plugins) : AddonsScan;
