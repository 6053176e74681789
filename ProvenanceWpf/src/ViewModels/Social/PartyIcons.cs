using System.Collections.Generic;
using Provenance.Common.Social;
using Provenance.Wpf.Services;


namespace Provenance.Wpf.ViewModels.Social;




/* A party icon's file and its tooltip text. */
public sealed record PartyIconView( string File, string Tip );




/* The icon file for each party state - the plain party icon, or the
   leader's icon for the one who leads it. */
public static class PartyIcons {
    /// <summary>
    /// Only these two states have an icon; any other PartyState falls through to "" in For.
    /// </summary>
    internal static readonly Dictionary<PartyState, string> Files = new() {
        [ PartyState.Member ]      = "party.svg",
        [ PartyState.Leader ]      = "party-leader.svg",
    };


    /* Every icon file in use. */
    public static IEnumerable<string> All => Files.Values;


    /* The one for a state, or "" where there is no icon or it isn't
       available. */
    public static string For( PartyState state ) {
        // A mapped file still gives "" unless SvgIcons reports it available.
        return Files.TryGetValue( state, out var file ) && SvgIcons.Available( file ) ? file : "";
    }
}
