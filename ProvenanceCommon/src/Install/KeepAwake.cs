using Provenance.Common.Win32;

namespace Provenance.Common.Install;

/// <summary>Keeps the system out of sleep while an install runs.</summary>
/// <remarks>A download or a verification can take several minutes. If the machine goes to sleep,
/// the work stops partway through.</remarks>
public static class KeepAwake
{
    // The system stays awake. The display is not kept on.
    private const uint EsContinuous = 0x80000000;
    /// <summary>
    /// ES_CONTINUOUS keeps a setting until it is replaced, so Release sends it alone to clear the
    /// system flag. The setting belongs to the calling thread.
    /// </summary>
    private const uint EsSystemRequired = 0x00000001;

    /// Asks for the system to stay awake until `Release` is called.
    public static void Hold() => Kernel32.SetThreadExecutionState(EsContinuous | EsSystemRequired);

    /// Gives the request up, so the system may sleep again.
    public static void Release() => Kernel32.SetThreadExecutionState(EsContinuous);
}
