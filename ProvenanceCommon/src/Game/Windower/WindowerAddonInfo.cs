/*
 * Records that pair an addon listing with an optional main file, and hold author and description
 * text.
 */
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Windower
{
	public sealed record WindowerAddonInfo(AddonListing Listing, string? MainFile);

	public sealed record WindowerAddonEntry(string Author, string Description);
}
