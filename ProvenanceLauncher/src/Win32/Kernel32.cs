/*
 * Declares kernel32 calls for opening, signalling and closing the named quit-request events of
 * running copies.
 */
using System.Runtime.InteropServices;

namespace Provenance.Launcher.Win32;

/// <summary>
/// kernel32 calls
/// </summary>
internal static class Kernel32
{
  [DllImport("kernel32.dll", SetLastError = true)]
  internal static extern bool CloseHandle(IntPtr handle);

  /// <summary>
  /// SetLastError keeps the failure code for Marshal.GetLastWin32Error when a zero handle returns.
  /// </summary>
  [DllImport(
    "kernel32.dll",
    CharSet = CharSet.Unicode,
    EntryPoint = "OpenEventW",
    SetLastError = true)]
  internal static extern IntPtr OpenEventW(
    uint access,
    bool inherit,
    string name);

  [DllImport("kernel32.dll", SetLastError = true)]
  internal static extern bool SetEvent(IntPtr handle);
}
