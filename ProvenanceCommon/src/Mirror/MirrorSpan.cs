namespace Provenance.Common.Mirror;

using System;
using System.Collections.Generic;

/// <summary>One coalesced byte range of a pack and the entries it carries — one ranged GET.</summary>
/// <param name="Pack">Pack name.</param>
/// <param name="Start">Range start within the pack.</param>
/// <param name="Length">Range length.</param>
/// <param name="Entries">Carried entries in offset order.</param>
public sealed record MirrorSpan(string Pack, long Start, long Length, IReadOnlyList<MirrorEntry> Entries);
