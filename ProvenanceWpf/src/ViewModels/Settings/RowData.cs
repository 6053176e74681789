using Provenance.Common.Game.ThirdParty;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>One addon, as a row.</summary>
internal sealed record RowData(AddonKind Kind, AddonListing? Listing)
{
    public bool On { get; init; }
    /// <summary>
    /// Both default to true, so a row built from Kind and Listing alone shows an enabled switch.
    /// </summary>
    public bool HasSwitch { get; init; } = true;
    public bool CanChange { get; init; } = true;
    public bool CanInstall { get; init; }
    public bool Incompatible { get; init; }

    public bool ReplacedByAutoLogin { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<AddonBadge> Badges { get; init; } = [];
    public AddonGroup? Group { get; init; }

    public string? Team { get; init; }
}

/// <summary>What the group box and the multi-runs toggle are keyed off.</summary>
internal sealed record SettingsContext(
    Func<bool> MultiRunning,
    Func<bool> LoggedIn,
    Func<bool> GameRunning);
