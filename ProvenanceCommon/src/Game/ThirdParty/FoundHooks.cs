/*
 * Pairs the strings found for Windower with those found for Ashita.
 */
using System.Collections.Generic;

namespace Provenance.Common.Game.ThirdParty;
public sealed record FoundHooks(IReadOnlyList<string> Windower, IReadOnlyList<string> Ashita);
