using System.Runtime.InteropServices;
using Provenance.Common.Win32;
using static Provenance.Common.Win32.Kernel32;
using Kernel32 = Provenance.Common.Win32.Kernel32;

namespace Provenance.Common.Game;

/// <summary>
/// Kernel32's process snapshot helpers.
/// </summary>
public static class ProcessTree
{
	private const uint SnapProcess = 2u;
	private const uint QueryLimitedInformation = 4096u;
	private const uint Synchronize = 1048576u;
	private const int AccessDenied = 5;

	// -1 as an IntPtr
	private static readonly nint InvalidHandle = new(-1);

	public readonly record struct Entry(int Pid, int ParentPid, string ExeName);

	/// <summary>
	/// A handle on the process and its start time, or null if it couldn't be opened.
	/// </summary>
	internal static LaunchTree.Opened? Open(int pid)
	{
		var h = OpenProcess(QueryLimitedInformation | Synchronize,
			false, (uint)pid);
		// Access denied yields an Opened with neither handle nor time. Any other failure gives
		// null.
		if (h == nint.Zero)
			return Marshal.GetLastWin32Error() == AccessDenied
				// Access denied: the process is there, but no handle is held.
				? new((IDisposable?)null, null) : null;
		var time = GetProcessTimes(h, out var created, out _, out _, out _)
			? DateTime.FromFileTimeUtc(created) : (DateTime?)null;
		// The SafeProcessHandle owns h, so disposing the result closes it. That is why there is no
		// CloseHandle here.
		return new(new Microsoft.Win32.SafeHandles.SafeProcessHandle(h, ownsHandle: true), time);
	}

	/// <summary>
	/// A process snapshot via Kernel32's Toolhelp32 API.
	/// </summary>
	public static IReadOnlyList<Entry> Snapshot()
	{
		var list = new List<Entry>();
		var snap = CreateToolhelp32Snapshot(SnapProcess, 0);
		// A failed snapshot gives an empty list, not an exception.
		if (snap == InvalidHandle || snap == nint.Zero)
			return list;
		try
		{
			// Size must be set before Process32FirstW, or the call fails.
			var pe = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
			for (var ok = Kernel32.Process32FirstW(snap, ref pe); ok; ok = Kernel32.Process32NextW(snap, ref pe))
				list.Add(new((int)pe.ProcessId, (int)pe.ParentProcessId, pe.ExeFile));
		}
		finally
		{
			Kernel32.CloseHandle(snap);
		}
		return list;
	}

	/// <summary>
	/// Direct children of <paramref name="parentPid"/>, in the order the
	/// kernel reported them.
	/// </summary>
	public static List<int> ChildrenOf(int parentPid) =>
		Snapshot().Where(e => e.ParentPid == parentPid).Select(e => e.Pid).ToList();

	/// <summary>
	/// The full path of a process's image, not its command line, or null if it
	/// can't be read.
	/// </summary>
	public static string? ImagePath(int pid)
	{
		var h = OpenProcess(QueryLimitedInformation, false, (uint)pid);
		if (h == nint.Zero)
			return null;
		try
		{
			var sb = new System.Text.StringBuilder(1024);
			var size = (uint)sb.Capacity;
			// size goes in as the buffer length of 1024 chars and comes back as the length
			// written. A longer path fails the call and gives null.
			return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, (int)size) : null;
		}
		finally
		{
			CloseHandle(h);
		}
	}
}
