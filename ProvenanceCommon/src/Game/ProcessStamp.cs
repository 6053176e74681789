// A process told apart by its PID and its creation time, so that a PID
// Windows has since handed to another process is not mistaken for the one
// that was launched.
//
// Two asks that must not be confused:
// IsRunning - is this PID still that process.
// MightBeRunning - the same, but true if the question can't be
// asked.

using System.Runtime.InteropServices;
using Provenance.Common.PolFormat;
using static Provenance.Common.Win32.Kernel32;

namespace Provenance.Common.Game;

/// <summary>
/// Equality covers both Pid and StartUtcTicks, so a reused PID gives a different stamp.
/// </summary>
public readonly record struct ProcessStamp(int Pid, long StartUtcTicks)
{
	private const uint Terminate = 1u;
	private const uint QueryLimitedInformation = 4096u;
	private const uint Synchronize = 1048576u;
	private const uint WaitObject0 = 0u;
	private const int AccessDenied = 5;

	internal enum Seen { Gone, Unreadable, Running, Exited }

	/// <summary>
	/// The one place that looks at a process. Everything else in this struct
	/// is arithmetic on what it says: a refused OpenProcess reads as
	/// unreadable when access was denied, and as gone otherwise.
	/// </summary>
	internal static Func<int, (Seen, long)> Look { get; set; } = LookAtKernel;

	private static (Seen, long) LookAtKernel(int pid)
	{
		// PID 0 and negative PIDs are never opened, which also keeps the uint cast from wrapping.
		if (pid <= 0) return (Seen.Gone, 0L);

		var h = OpenProcess(QueryLimitedInformation | Synchronize, false, (uint)pid);
		if (h == nint.Zero)
			return (Marshal.GetLastWin32Error() == AccessDenied
				? Seen.Unreadable : Seen.Gone, 0L);
		try
		{
			// An exited process still has a creation time, so Exited comes back with its ticks.
			return !GetProcessTimes(h, out var created,
				out _, out _, out _) ? (Seen.Unreadable, 0L)
				: (Exited(h, 0) ? Seen.Exited : Seen.Running,
					DateTime.FromFileTimeUtc(created).Ticks);
		}
		finally
		{
			CloseHandle(h);
		}
	}

	public DateTime StartUtc => new(StartUtcTicks, DateTimeKind.Utc);

	/// <summary>
	/// The stamp of the process that holds this PID now. Null if there is
	/// none, or its start time can't be read.
	/// </summary>
	public static ProcessStamp? Of(int pid)
	{
		// A process that has already exited still yields a stamp.
		if (Look(pid) is { Item1: Seen.Running or Seen.Exited, Item2: var ticks })
			return new(pid, ticks);
		return null;
	}

	/// <summary>
	/// Whether the process this stamp describes is still running.
	/// </summary>
	public bool IsRunning()
	{
		if (Pid <= 0) return false;
		var (s, created) = Look(Pid);
		// A reused PID has a different creation time, so it reads as not running.
		return s is Seen.Running && created == StartUtcTicks;
	}

	/// <summary>
	/// Whether this process has the PlayOnline Viewer's executable as its own image.
	/// </summary>
	public bool IsViewerPol()
	{
		if (!IsRunning() || ProcessTree.ImagePath(Pid) is not { } image) return false;
		try
		{
			return new[] { PolRegion.UnitedStates, PolRegion.Europe, PolRegion.Japan }.Any(region =>
				PolPaths.TryGetInstallFolder(region, Install.GameProduct.Viewer) is { } viewerDir &&
				string.Equals(
					Path.GetFullPath(Path.Combine(viewerDir, Install.GameProduct.Viewer.KeyFile)),
					Path.GetFullPath(image),
					StringComparison.OrdinalIgnoreCase));
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException
			or PathTooLongException or System.Security.SecurityException)
		{
			return false;
		}
	}

	/// <summary>
	/// Same as <see cref="IsRunning"/>, but true when Windows won't say.
	/// </summary>
	public bool MightBeRunning()
	{
		if (Pid <= 0) return false;
		var (seen, created) = Look(Pid);
		// Unreadable counts as running here, but Exited does not.
		return seen is Seen.Unreadable || (seen is Seen.Running && created == StartUtcTicks);
	}

	/// <summary>
	/// Whether a process with this PID is running, or might be.
	/// </summary>
	public static bool PidRunning(int pid) =>
		Look(pid) is { Item1: Seen.Running or Seen.Unreadable };

	public enum Ending { NotThat, ExitedOnItsOwn, Ended }

	/// <summary>
	/// Ends the process, but only if it is still this one - the same creation
	/// time as when it was launched - and, if given, only if
	/// <paramref name="alsoIf"/> holds too. The check and the kill go through
	/// the same handle, so the kill can't land on whatever holds the PID later.
	/// </summary>
	public Ending EndIfStill(int graceMs = 0, int afterMs = 0,
		Func<ProcessStamp, bool>? alsoIf = null)
	{
		if (Pid <= 0) return Ending.NotThat;
		var h = OpenProcess(Terminate | QueryLimitedInformation | Synchronize, false, (uint)Pid);
		if (h == nint.Zero) return Ending.NotThat;
		try
		{
			if (!GetProcessTimes(h, out var created,
					out _, out _, out _) || DateTime.FromFileTimeUtc(created).Ticks != StartUtcTicks ||
				alsoIf?.Invoke(this) == false) return Ending.NotThat;
			// A graceMs of 0 only polls and does not wait.
			if (Exited(h, graceMs)) return Ending.ExitedOnItsOwn;
			if (!TerminateProcess(h, uint.MaxValue)) return Ending.NotThat;
			// This waits at least 1000 ms. Ended is returned even if the wait times out.
			Exited(h, Math.Max(afterMs, 1000));
			return Ending.Ended;
		}
		finally
		{
			CloseHandle(h);
		}
	}

	/// <summary>
	/// A negative wait casts to a very large uint. -1 becomes uint.MaxValue, which is INFINITE.
	/// </summary>
	private static bool Exited(nint handle, int waitMs) =>
		WaitForSingleObject(handle, (uint)waitMs) == WaitObject0;
}
