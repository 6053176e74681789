/*
 * Declares user32 calls for the Shift key check and message boxes.
 */
using System.Runtime.InteropServices;

namespace Provenance.Launcher.Win32;

/// <summary>
/// user32 calls
/// </summary>
internal static class User32
{
  /// <summary>
  /// Its high bit, 0x8000, is set while the key is held.
  /// </summary>
  [DllImport("user32.dll")]
  internal static extern short GetAsyncKeyState(int key);

  [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
  internal static extern int MessageBoxW(
    IntPtr owner,
    string text,
    string caption,
    uint type);
}
