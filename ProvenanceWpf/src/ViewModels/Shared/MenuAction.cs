namespace Provenance.Wpf.ViewModels.Shared;

/// <summary>A menu entry carrying its own action.</summary>
/// <param name="Header">The entry's text; empty for a separator.</param>
/// <param name="Enabled">Whether the entry can be chosen.</param>
/// <param name="Run">What choosing the entry does; null for none.</param>
public sealed record MenuAction(string Header, bool Enabled, Action? Run = null)
{
    /// <summary>
    /// The flag, not an empty Header, is what marks a separator. A plain entry with an empty header
    /// is still an ordinary entry.
    /// </summary>
    public bool IsSeparator { get; init; }

    /// <summary>A subdued second column after the header. Null: none.</summary>
    public string? Tip { get; init; }
    /// <summary>Shown after the header. Null: nothing.</summary>
    public string? Detail { get; init; }
    /// <summary>A checkable item when non-null: true = checked, false = unchecked.</summary>
    public bool? Checked { get; init; }
    /// <summary>Submenu items.</summary>
    public IReadOnlyList<MenuAction>? Items { get; init; }

    /// <summary>
    /// One shared instance serves every menu. Records compare by value, so any entry built the same
    /// way equals it.
    /// </summary>
    public static MenuAction Separator { get; } = new("", true) { IsSeparator = true };
}
