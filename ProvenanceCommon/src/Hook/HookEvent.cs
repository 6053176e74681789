namespace Provenance.Common.Hook;

/// <summary>
/// An event reported by the hook, with the line it came from.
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

/// <summary>
/// "{'Line':'' } {err::726 ???}   WantRunHandle 0004 00000000 00000080 000009B8 +", 
/// </summary>
public sealed record NoHandle(string Line) : HookEvent(Line);

/// <summary>
/// "[net]  DENY      run_file 0104 0113 Prestart ready 0.367000", 
/// </summary>
public sealed record HandleRefused(string Line) : HookEvent(Line);

/// <summary>
/// Records compare by type as well as Line, so events of different kinds built from the same log
/// line are never equal.
/// </summary>
public sealed record NoSession(string Line) : HookEvent(Line);

/// <summary>
/// "{'Line':', ZERO4 0004 FA65F1 00000080 "  }, 
/// </summary>
public sealed record HandleWanted(string Line) : HookEvent(Line);

public sealed record Crashed(string Line) : HookEvent(Line);

public sealed record PlayStarted(string Line) : HookEvent(Line);

/// <summary>
/// Sealed, so a pattern match on this type cannot also catch a derived kind.
/// </summary>
public sealed record PlayUnreadable(string Line) : HookEvent(Line);

public sealed record PlayRefused(string Line) : HookEvent(Line);

/// <summary>
/// Session initialisation was OK
/// {'Line':'[net]Prestart ready 0.367000(1 processors)  '  }, 
/// </summary>
public sealed record PrestartReady(string Line) : HookEvent(Line);
