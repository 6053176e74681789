namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// A page of documentation a listing offers, on its own or through the game's own
/// documentation command. Common never fetches it or hands it to a shell: it only
/// says where the page is, and whatever shows it checks the place itself.
/// </summary>
/// <param name="Kind">What Target is.</param>
/// <param name="Target">A web address, or a command without its leading character that
/// its host sends to the game's chat.</param>
public sealed record AddonDocs(AddonDocsKind Kind, string Target);
