using System;

namespace Provenance.Common.Login;

/// <summary>
///     Whether the play signal was sent, with any key problem or error that came up.
/// </summary>
public sealed record PlaySignal(bool Sent, string? KeyProblem = null, Exception? Error = null);
