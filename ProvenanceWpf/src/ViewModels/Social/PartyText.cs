using Provenance.Common.Social;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// The words for a friend's party state, as the party badge's tooltip reads them.
/// </summary>
public static class PartyText
{
    /// <summary>"" for a friend in no party.</summary>
    public static string Tip(PartyState state) => state switch
    {
        PartyState.Member => "In a party",
        PartyState.Leader => "Party leader",
        _ => "",
    };
}
