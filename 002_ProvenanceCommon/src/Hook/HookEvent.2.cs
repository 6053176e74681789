namespace Provenance.Common.Hook;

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
