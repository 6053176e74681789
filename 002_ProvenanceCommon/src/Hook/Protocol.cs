namespace Provenance.Common.Hook;

/// <summary>
/// An event reported by the hook, with the line it came from.
/// </summary>
public abstract record HookEvent(string Line);

/// <param name="Language">The language the viewer reported, or null when it didn't say.</param>
public sealed record ViewerStarted(string Line, int? Language) : HookEvent(Line);
