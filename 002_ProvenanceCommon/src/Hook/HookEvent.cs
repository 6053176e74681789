namespace Provenance.Common.Hook;

/// <summary>
/// Records compare by value, so two events are equal only when their type, raw Line and every field
/// match.
/// </summary>
public abstract record HookEvent(string Line);

public sealed record RealAuthStarted(string Line) : HookEvent(Line);

public sealed record AuthStateChanged(string Line, int State) : HookEvent(Line);

public sealed record AuthSucceeded(string Line) : HookEvent(Line);

public sealed record ListLoaded(string Line) : HookEvent(Line);

public sealed record ContentIdsCounted(string Line, int Valid, int Ffxi) : HookEvent(Line);

public sealed record SessionHeld(string Line) : HookEvent(Line);

public sealed record StopRequested(string Line) : HookEvent(Line);

public sealed record DetailsUnreadable(string Line) : HookEvent(Line);

/// <summary>
/// Reason is nullable, so a refusal can be reported without a numeric reason.
/// </summary>
public sealed record AuthRefused(string Line, int? Reason) : HookEvent(Line);

public sealed record AccountBlocked(string Line, string Notice) : HookEvent(Line);

public sealed record ListLoadFailed(string Line, string List) : HookEvent(Line);
