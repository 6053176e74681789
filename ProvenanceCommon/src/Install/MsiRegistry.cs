using Microsoft.Win32;

namespace Provenance.Common.Install;

/// <summary>
/// Opens the hive an MSI package's registry actions are written to. User packages go to the
/// current user's hive and everything else to HKLM, both in the 32-bit view.
/// </summary>
internal static class MsiRegistry
{
    /// <summary>
    /// Shared-DLL reference counts live under this key; record lines name it with the M (machine)
    /// marker.
    /// </summary>
    public const string SharedDlls = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";

    /// <param name="sandbox">Null writes for real; otherwise everything goes under the sandbox's
    /// key in HKCU, split into HKCU and HKLM subkeys.</param>
    public static RegistryKey Hive(MsiPackage.Sandbox sandbox, bool user = false)
    {
        // The caller disposes the returned key. A sandbox key is created if absent and opened
        // writable.
        return sandbox is null
            ? RegistryKey.OpenBaseKey(user ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                RegistryView.Registry32)
            : Registry.CurrentUser.CreateSubKey(sandbox.RegistryKey + (user ? @"\HKCU" : @"\HKLM"), true);
    }
}
