using Provenance.Common.Game.ThirdParty;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// ViewModel-side accessor for the Hook-folder rules.
/// Returns null for blank input rather than raising.
/// </summary>
internal static class HookFolder
{
    internal static string? Usable(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : ThirdPartyHooks.Usable(path);

    /// <summary>
    /// Null or whitespace paths return null without reaching ThirdPartyHooks, so blank input
    /// reports no drive problem.
    /// </summary>
    internal static string? DriveProblem(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? null
            : ThirdPartyHooks.DriveProblem(path);
}
