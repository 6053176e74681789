namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// Hooks into <see cref="MainViewModel"/> for the shared game-launch pipeline steps
/// (phase reporting, member agreement, handle prompt, settings back-up, notices),
/// bundled into one record.
/// </summary>
internal sealed record MultiRunLinks(
	Action<SessionPhase> SetPhase,
	Func<bool> EnsureMemberAgreement,
	Func<string?> PromptHandleName,
	Func<string, Action<string>, Task> BackUpGameSettings,
	Action<string> Notice);
