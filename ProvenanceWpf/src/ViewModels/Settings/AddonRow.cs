/*
 * Holds one addon or plugin row of the settings list as bindable state, built from a RowData and
 * refreshed in place by Update. Flipping On asks the owner to Switch and reverts if that fails.
 * SwitchEnabled reads the owner's Busy flag, which this class cannot observe, so the owner must
 * call OwnerBusyChanged whenever Busy changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Wpf.ViewModels.Settings;

public sealed partial class AddonRow : ObservableObject
{
    /// <summary>
    /// Supplies the Busy flag and performs the actual switch.
    /// </summary>
    private readonly AddonsPluginsViewModel _owner;
    /// <summary>
    /// A plain field rather than an observable one, so the setter can try the switch before
    /// notifying, and Update can change it without switching.
    /// </summary>
    private bool _on;

    [ObservableProperty]
    private string? _details;
    [ObservableProperty]
    private string? _description;
    [ObservableProperty]
    private bool _hasSwitch;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwitchEnabled))]
    private bool _canChange;
    [ObservableProperty]
    private bool _canInstall;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Greyed))]
    private bool _incompatible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Greyed))]
    private bool _replacedByAutoLogin;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Greyed))]
    private AddonGroup? _group;
    /// <summary>On while this addon is being installed: its switch waits.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwitchEnabled))]
    private bool _installing;
    [ObservableProperty]
    private string? _verifiedTip;
    [ObservableProperty]
    private string? _team;
    [ObservableProperty]
    private string? _location;
    [ObservableProperty]
    private AddonDocs? _docs;
    /// <summary>The listing's author, kept for search.</summary>
    private string? _author;
    [ObservableProperty]
    private string _name = "";
    [ObservableProperty]
    private IReadOnlyList<AddonBadge> _badges = [];
    /// <summary>Whether the list's filter lets this row through.</summary>
    [ObservableProperty]
    private bool _visible = true;

    internal AddonRow(AddonsPluginsViewModel owner, RowData d)
    {
        _owner = owner;
        Kind = d.Kind;
        Key = d.Listing.Key;
        Update(d);
    }

    /// <summary>Fixed at construction.</summary>
    public AddonKind Kind { get; }
    public string Key { get; }

    /// <summary>
    /// Any of the three inputs changing must raise a change for this property. CanChange and
    /// Installing do so via attributes, and Busy via OwnerBusyChanged.
    /// </summary>
    public bool SwitchEnabled => CanChange && !Installing && !_owner.Busy;

    internal void OwnerBusyChanged() => OnPropertyChanged(nameof(SwitchEnabled));

    /// <summary>Incompatible, superseded, or another group's.</summary>
    public bool Greyed => Incompatible || ReplacedByAutoLogin || Group != null;

    public bool On
    {
        get => _on;
        set
        {
            // Equal values return without notifying.
            if (value == _on)
                return;
            // With no switch, or a disabled one, nothing is stored, but the change is still raised
            // so a bound toggle snaps back to the current state.
            if (HasSwitch && SwitchEnabled)
            {
                // Try, rather than apply while asking: the switch may fail.
                var original = _on;
                // Set first so On already reads the requested value while Switch runs.
                _on = value;
                if (!_owner.Switch(this, value))
                    _on = original;
            }
            // Raised even after a revert, so the view drops the rejected value.
            OnPropertyChanged();
        }
    }

    internal AddonRow Update(RowData d)
    {
        var l = d.Listing;
        Name = l.Name;
        _author = l.Author;
        // With version "1.2" and author A this gives "1.2 by A", with the author alone "by A", and
        // with neither null.
        Details = l.Version is { } version
            ? l.Author is { } a ? $"{version} by {a}" : version
            : l.Author is { } a2 ? $"by {a2}" : (string?)null;
        Description = l.Description;
        // By value — an equal list raises no change.
        if (!d.Badges.SequenceEqual(Badges))
            Badges = d.Badges;
        HasSwitch = d.HasSwitch;
        CanChange = d.CanChange;
        CanInstall = d.CanInstall;
        Incompatible = d.Incompatible;
        ReplacedByAutoLogin = d.ReplacedByAutoLogin;
        Group = d.Group;
        Team = d.Team;
        // Only rows with a team get a tip.
        VerifiedTip = d.Team is { } team
            ? $"This {(Kind == AddonKind.Addon ? "addon" : "plugin")} is in {team}'s official list."
            : null;
        Location = l.Location;
        Docs = l.Docs;
        // Written directly instead of through On, so a refresh never calls Switch.
        if (_on != d.On)
        {
            _on = d.On;
            OnPropertyChanged(nameof(On));
        }
        return this;
    }

    /// <returns>Whether every word is in the name, the key, the author, or the description.</returns>
    internal bool Matches(string[] words) => words.All(w =>
        Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
        Key.Contains(w, StringComparison.OrdinalIgnoreCase) ||
        (_author?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Description?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false));
}
