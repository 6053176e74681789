namespace Provenance.Common.Hook;

/// <param name="Language">The language the viewer reported, or null when it didn't say.</param>
public sealed record ViewerStarted(string Line, int? Language) : HookEvent(Line);
