namespace Provenance.Common.Win32;

/// <summary>Win32 values shared by more than one caller.</summary>
internal static class Constants
{
    /// <summary>The only SDDL revision.</summary>
    public const uint SDDL_REVISION_1 = 1;

    /// <summary>The right to signal or reset an event.</summary>
    public const uint EVENT_MODIFY_STATE = 0x0002;

    /// <summary>The right to wait on an object.</summary>
    public const uint SYNCHRONIZE = 0x00100000;
}
