using System.Text;
using Provenance.Common.Win32;

namespace Provenance.Common.Game;

/// <summary>
/// Finds and drives the PlayOnline client's game window.
/// </summary>
public static class GameWindow
{
    private const uint WmClose = 0x0010;

    /// <summary>
    /// The client's game window: the visible window of class FFXiClass owned by
    /// the given process, or zero when there is none.
    /// </summary>
    public static IntPtr Find(int polPid) =>
        WindowsOf(polPid).FirstOrDefault(h => User32.IsWindowVisible(h) && ClassOf(h) == "FFXiClass");

    /// <summary>
    /// Allow the given process to take the foreground.
    /// </summary>
    public static void AllowForeground(int pid)
    {
        // The process id is passed bit for bit as the unsigned id the call takes.
        User32.AllowSetForegroundWindow(unchecked((uint)pid));
    }

    /// <summary>
    /// Bring the game window up, restoring it first when it is minimised.
    /// </summary>
    public static bool BringToFront(IntPtr h)
    {
        // A minimised window is restored first, so giving it focus also shows it.
        if (User32.IsIconic(h)) User32.ShowWindow(h, User32.ShowWindowCommand.Restore);
        return User32.SetForegroundWindow(h);
    }

    /// <summary>
    /// Bring the game window forward once it appears, waiting up to 90 seconds.
    /// Returns false when the process exits first or no window shows up in time.
    /// </summary>
    public static async Task<bool> BringForwardWhenUpAsync(int pid)
    {
        AllowForeground(pid);
        var until = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < until)
        {
            // Checked on every pass, so a client that has exited ends the wait at once instead of
            // after 90 seconds.
            if (!ProcessStamp.PidRunning(pid)) return false;
            var h = Find(pid);
            if (h != IntPtr.Zero)
            {
                // Finding the window counts as success; whether it actually came to the front is
                // only logged.
                var fore = BringToFront(h);
                Serilog.Log.Information("Game window is up (pol.exe {Pid}); brought to the front: {Front}", pid, fore);
                return true;
            }
            await Task.Delay(250);
        }
        Serilog.Log.Warning("No game window from pol.exe {Pid} after 90s", pid);
        return false;
    }

    /// <summary>
    /// Wait until the game window is visible, giving up when the process exits,
    /// the limit passes or the wait is cancelled.
    /// </summary>
    public static Task<bool> WaitUntilUpAsync(int pid, TimeSpan limit, CancellationToken ct) =>
        WaitUntilAsync(() => Find(pid) != IntPtr.Zero, () => ProcessStamp.PidRunning(pid), limit, ct);

    /// <summary>Waits for a window to appear, giving up when the client exits first.</summary>
    internal static async Task<bool> WaitUntilAsync(Func<bool> up, Func<bool> alive, TimeSpan limit, CancellationToken ct)
    {
        var until = DateTime.UtcNow + limit;
        // The limit, cancellation and liveness are checked before each look, so a zero limit or a
        // dead process returns false without looking at all.
        while (DateTime.UtcNow < until && !ct.IsCancellationRequested && alive())
        {
            if (up()) return true;
            // Cancellation during the pause ends the wait with false rather than an exception.
            try { await Task.Delay(50, ct); } catch (OperationCanceledException) { return false; }
        }
        return false;
    }

    /// <summary>
    /// Post WM_CLOSE to every top-level window of the process; returns how many
    /// of those posts succeeded.
    /// </summary>
    public static int AskToClose(int pid)
    {
        var posted = 0;
        foreach (var h in WindowsOf(pid))
        {
            // Posting does not wait for the window to close; a process with no windows gives zero.
            if (User32.PostMessageW(h, WmClose, UIntPtr.Zero, IntPtr.Zero)) posted++;
        }
        return posted;
    }

    /// <summary>Visits every top-level window with the process that owns it.</summary>
    public static void ForEachWindow(Func<IntPtr, int, bool> visit)
    {
        User32.EnumWindows((h, _) =>
        {
            User32.GetWindowThreadProcessId(h, out var owner);
            // Returning false from visit stops the enumeration.
            return visit(h, unchecked((int)owner));
        }, IntPtr.Zero);
    }

    private static List<IntPtr> WindowsOf(int polPid)
    {
        var found = new List<IntPtr>();
        ForEachWindow((h, pid) =>
        {
            if (pid == polPid) found.Add(h);
            // True keeps the enumeration going, so every window of the process is collected.
            return true;
        });
        return found;
    }

    private static string ClassOf(IntPtr h)
    {
        var sb = new StringBuilder(256);
        // A failed lookup gives an empty name, which never matches the class sought.
        return User32.GetClassName(h, sb, sb.Capacity) <= 0 ? "" : sb.ToString();
    }
}
