using System.IO;
using System.Net.Http;

namespace Provenance.Common.Install;

/// <summary>Tells a copy that failed on the local side apart from one where the connection to the
/// source failed.</summary>
internal static class MirrorFailure
{
    /// True for an access failure, and for an I/O failure that didn't come from a socket or an HTTP
    /// stream.
    public static bool IsLocal(Exception ex) =>
        ex is UnauthorizedAccessException
        || (ex is IOException and not HttpIOException
            && ex.InnerException is not (System.Net.Sockets.SocketException or HttpIOException));
}
