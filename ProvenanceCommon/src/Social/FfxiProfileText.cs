namespace Provenance.Common.Social;

using System;
using System.Collections.Generic;

public static class FfxiProfileText
{
    public const string Title = "FINAL FANTASY XI";

    /// <summary>
    /// Private always shows privateText. Shown with an unknown code, and any other state, shows
    /// notSet.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value, string? EmblemAsset)> Rows(PolFfxiProfile p, string privateText, string notSet, Func<string, string> filter)
    {
        // A shown but empty world name counts as not set, so filter only ever sees non-empty
        // names.
        string worldName = p.WorldNameState == ProfileFieldState.Private ? privateText :
            (p.WorldNameState == ProfileFieldState.Shown && p.WorldName.Length > 0 ? filter(p.WorldName) : notSet);
        return new (string, string, string?)[]
        {
            ("World Name", worldName, null),
            ("Nation", Nat(p.Nation, FfxiNames.Nation), p.Nation.State == ProfileFieldState.Shown ? FfxiNames.NationEmblem(p.Nation.Id) : null),
            ("Current Area", Nat(p.Area, FfxiNames.Area), null),
            ("Job", Nat(p.Job, FfxiNames.Job), null),
            ("Job Level", Nat(p.JobLevel, l => l > 0 ? l.ToString() : null), null),
            ("Race", Nat(p.Race, FfxiNames.Race), null),
        };

        string Nat((int Id, ProfileFieldState State) v, Func<int, string?> name)
            => v.State == ProfileFieldState.Private ? privateText : (v.State == ProfileFieldState.Shown ? name(v.Id) ?? notSet : notSet);
    }
}
