using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Provenance.Launcher.Win32;
using Velopack;
using Velopack.Logging;

namespace Provenance.Launcher;

/// <summary>
/// Provenance's install-time entry point
/// Velopack runs its hooks here, so that running copies of the app can be asked
/// to quit before the uninstaller removes their files; otherwise the real app
/// is started
/// </summary>
internal static class Program
{
  private const string ShiftHeldSwitch = "--shift-held";

  // Win32 API constants
  private const int ErrorCancelled = 1223, ErrorAccessDenied = 5;
  private const int VkShift = 0x10;
  private const uint EventModifyState = 0x0002, Synchronize = 0x00100000U;
  private const uint MbOk = 0x00000000U, MbIconError = 0x00000010U,
    MbIconWarning = 0x00000030U, MbTopmost = 0x00040000U,
    MbSetForeground = 0x00010000U;

  [STAThread]
  private static int Main(string[] args)
  {
    // Shift is read first, so a key released while Velopack runs still counts. Bit 0x8000 means
    // the key is down now.
    var shiftHeld = (User32.GetAsyncKeyState(VkShift) & 0x8000) != 0;

    try
    {
      // A Velopack failure is only logged, so the app still starts.
      VelopackApp.Build()
        .SetAutoApplyOnStartup(false)
        .OnBeforeUninstallFastCallback(_ => CloseRunningCopies())
        .Run();
    }
    catch (Exception exception)
    {
      Note("Velopack start-up failed", exception);
    }

    // Velopack already ran its hook argument (if there was one) via Run() above
    if (args.Length > 0 && args[0]
          .StartsWith(
            "--veloapp-",
            StringComparison.OrdinalIgnoreCase)
       ) return 0;

    var startInfo = new ProcessStartInfo(
      Path.Combine(AppContext.BaseDirectory, "Provenance.exe"))
      {
        UseShellExecute = true
      }; // -> ShellExecute, which can raise ERROR_FILE_NOT_FOUND
    foreach (var arg in args) startInfo.ArgumentList.Add(arg);

    // The flag is added at most once, even if the caller already passed it in another case.
    if (shiftHeld
        && !args.Contains(
          ShiftHeldSwitch,
          StringComparer.OrdinalIgnoreCase)) startInfo.ArgumentList.Add(
        ShiftHeldSwitch);

    try
    {
      // The started app is not waited on, and its process handle is released at once.
      Process.Start(startInfo)?.Dispose();

      return 0;
    }
    catch (Win32Exception exception) when (
      exception.NativeErrorCode == ErrorCancelled)
    {
      // The user cancelled the start, so no error box is shown, but the exit code is still 1.
      return 1;
    }
    catch (Exception exception)
    {
      Note("Could not start Provenance.exe", exception);
      Message(
        "Provenance couldn't start. If this keeps happening, install Provenance again.",
        MbIconError);

      return 1;
    }
  }

  /// <summary>
  /// The before-uninstall hook; asks every running copy of Provenance to leave
  /// through a quit request's signal
  ///
  /// It never touches another process's main window: Provenance may be hidden
  /// in the system tray, where a closed window doesn't end the app.
  /// </summary>
  private static void CloseRunningCopies()
  {
    // One 25-second deadline covers the whole hook, including the time the warning is open.
    var until = Environment.TickCount64 + 25000;
    var names = new List<string>();
    var denied = false;

    foreach (var process in Process.GetProcessesByName(nameof(Provenance)))
    {
      using (process)
      {
        var name = CloseRequestName.For(
          AppContext.BaseDirectory,
          process.Id);
        var handle = Kernel32.OpenEventW(
          Synchronize | EventModifyState,
          false,
          name);

        if (handle == IntPtr.Zero)
        {
          // Access denied means a copy exists but can't be signalled, so the warning must be
          // shown.
          if (Marshal.GetLastWin32Error() == ErrorAccessDenied) denied = true;
          // Any other failure, such as no event of that name, leaves nothing to ask.
          continue;
        }

        // Asks the copy to quit
        Kernel32.SetEvent(handle);
        Kernel32.CloseHandle(handle);
        // A signalled copy counts as closed once its event can no longer be opened.
        names.Add(name);
      }
    }

    // There is no warning when nothing was denied and every signalled copy closed within 12
    // seconds.
    if (!denied && (names.Count == 0 || AllClosed(names, TimeSpan.FromSeconds(12))))
      return;

    // A copy is still running or couldn't be signalled: the warning is shown in
    // the background while the copies are polled until the deadline
    var answered = new ManualResetEventSlim();
    // The message box blocks, so it runs on a background thread. That lets polling continue and
    // the process exit without it.
    new Thread(() =>
    {
      Message(
        "Provenance is still running, so the uninstall can't remove all of its files. Close Provenance (if it's in the system tray, right-click its icon to exit), then press OK.",
        MbIconWarning);
      answered.Set();
    }) { IsBackground = true }.Start();

    while (TimeLeft(until) > TimeSpan.Zero)
    {
      // Denied copies can't be polled, so only OK or the deadline ends the wait then.
      if (!denied && AllClosed(names, TimeSpan.Zero)) return;
      if (answered.Wait(250)) break; // the warning was answered
    }

    // A last check of at most 5 seconds, capped by the time left. Its result is ignored.
    AllClosed(
      names,
      TimeLeft(until) < TimeSpan.FromSeconds(5)
        ? TimeLeft(until)
        : TimeSpan.FromSeconds(5));
  }

  /// <summary>
  /// Waits until none of the named events can be opened any more, up to
  /// <paramref name="limit" />
  /// </summary>
  private static bool AllClosed(List<string> names, TimeSpan limit)
  {
    // A zero limit gives one pass without sleeping.
    var until = Environment.TickCount64 + (long)limit.TotalMilliseconds;

    while (true)
    {
      var alive = false;

      foreach (var name in names)
      {
        var handle = Kernel32.OpenEventW(Synchronize, false, name);

        if (handle != IntPtr.Zero)
        {
          Kernel32.CloseHandle(handle);
          alive = true;
        }
      }

      if (!alive) return true;
      if (Environment.TickCount64 >= until) return false;
      Thread.Sleep(250);
    }
  }

  /// <summary>
  /// Past the deadline this is zero, never negative.
  /// </summary>
  private static TimeSpan TimeLeft(long until)
    => TimeSpan.FromMilliseconds(Math.Max(0L, until - Environment.TickCount64));

  /// <summary>
  /// The box has no owner window, so topmost and foreground keep it from being hidden.
  /// </summary>
  private static void Message(string text, uint icon)
    => User32.MessageBoxW(
      IntPtr.Zero,
      text,
      "Provenance",
      MbOk | icon | MbTopmost | MbSetForeground);

  /// <summary>
  /// Leaves a note in Provenance's own Velopack log, when the hook has one to
  /// write to
  /// </summary>
  private static void Note(string what, Exception exception)
  {
    try
    {
      // Any failure here is swallowed, so it can't replace the error being reported.
      if (Velopack.Locators.VelopackLocator.IsCurrentSet)
        Velopack.Locators.VelopackLocator.Current.Log.Warn(exception, what);
    }
    catch
    {
      // The note is a courtesy
    }
  }
}
