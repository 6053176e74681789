namespace Provenance.Common.Game.Windower;

/// <summary>
/// What installing one item into Windower did: whether it was installed, the files written and the errors.
/// </summary>
public sealed record WindowerInstallResult(
    string Name,
    bool Installed,
    IReadOnlyList<string> Written,
    IReadOnlyList<string> Errors);
