using System;

namespace Provenance.Common.Login;

/// <summary>
///     The outcome of updating the game.
/// </summary>
public sealed record GameUpdateResult(bool Done, bool Cancelled, Exception? Error);
