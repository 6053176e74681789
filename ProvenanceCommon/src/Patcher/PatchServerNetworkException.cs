namespace Provenance.Common.Patcher;

/// <summary>A retryable network failure while talking to PlayOnline's update server.</summary>
public sealed class PatchServerNetworkException : System.IO.IOException
{
    public PatchServerNetworkException(string message, System.Exception inner = null) : base(message, inner)
    {
        // Every instance is passed to Shown.Mark as it is built.
        Shown.Mark<PatchServerNetworkException>(this);
    }
}
