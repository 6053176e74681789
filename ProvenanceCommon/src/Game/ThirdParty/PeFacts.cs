/*
 * A plugin flag plus an optional version and interface value, compared by value.
 */
namespace Provenance.Common.Game.ThirdParty;

internal readonly record struct PeFacts(bool IsPlugin, Version? Version, uint? Interface = null);
