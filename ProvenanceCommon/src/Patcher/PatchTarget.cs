using System.Net;

namespace Provenance.Common.Patcher;

/// <summary>Where to open a connection to the update server, an address to use instead of looking the host up, and whether it may be left out.</summary>
public sealed record PatchTarget(string Host, int Port, IPAddress? Pinned = null, bool Optional = false);
