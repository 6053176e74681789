using System.Net;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Patcher;

/// <summary>
/// The outcome of asking a product's update server for its current version: what the
/// version file on disk says against what the server says, and the endpoint that was asked.
/// </summary>
public sealed record VersionCheck(string Local, string Server, IPEndPoint Endpoint)
{
    /// <summary>Whether the version file on disk already matches the server's.</summary>
    public bool UpToDate => PolVersion.UpToDate(Local, Server);

    /// <summary>Whether the check was made without an endpoint.</summary>
    public bool FromMirror => Endpoint is null;

    /// <summary>A check that takes the local version as the server's, with no endpoint.</summary>
    internal static VersionCheck Mirror(string local) => new(local, local, null);
}
