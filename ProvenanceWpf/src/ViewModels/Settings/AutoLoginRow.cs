/*
 * Holds one account's auto-login row on the profile card; changing the selected index or the
 * restart flag calls the matching callback with this row, so the owner can act on the change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>One entry of an account's character dropdown.</summary>
internal sealed record AutoLoginChoice(string Text, string? Character = null, string? World = null, int? Slot = null);

/// <summary>One account's auto-login row on the profile card.</summary>
public sealed partial class AutoLoginRow : ObservableObject
{
    [ObservableProperty] private int _index;
    [ObservableProperty] private bool _restart;

    /// <summary>
    /// Both callbacks may be left null, in which case a change to the row is simply not passed on.
    /// </summary>
    internal Action<AutoLoginRow>? Changed;
    internal Action<AutoLoginRow>? RestartChanged;

    public required string ProfileId { get; init; }

    public required string Name { get; init; }

    public required IReadOnlyList<string> Choices { get; init; }

    public required bool HasCharacters { get; init; }

    public string DropdownName => "Character for " + Name;

    public string RestartName => "Log back in for " + Name;

    public bool UsesOtp { get; init; }

    /// <summary>
    /// The generated setter only calls this when the value actually differs, so setting the same
    /// index again reports nothing.
    /// </summary>
    partial void OnIndexChanged(int value) => Changed?.Invoke(this);

    partial void OnRestartChanged(bool value) => RestartChanged?.Invoke(this);

    internal IReadOnlyList<AutoLoginChoice> Picks { get; init; } = [];
}
