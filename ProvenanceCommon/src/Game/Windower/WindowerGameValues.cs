using Microsoft.Win32;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Game.Windower;

/// <summary>A profile's game registry values for one region, applied at the profile's own size.</summary>
public sealed record WindowerGameValues(WindowerProfile Profile, PolRegion Region, RegistryKey? Root)
{
    /// <summary>
    /// The size comes from the profile itself, not from the caller.
    /// </summary>
    public IReadOnlyList<string> Apply()
        => WindowerGameRegistry.Apply(Profile, Region, Profile.Width, Profile.Height, Root);
}
