using System.Diagnostics;
using System.IO;
using Provenance.Common.Game;
using Provenance.Wpf.Win32;
using Serilog;

namespace Provenance.Wpf.Services;

// Handing a new launch to a copy of Provenance that is already running from the same executable.
//
// Every window of such a copy is asked with a registered message; a copy that answers 1 takes the launch, and this one then doesn't open.
internal static class TrayCopy
{
	public static readonly uint Message = User32.RegisterWindowMessageW("Provenance.ReuseTrayCopy");

	/// <summary>
	/// SMTO_ABORTIFHUNG: the call returns at once for a hung window instead of waiting out the
	/// timeout.
	/// </summary>
	private const uint AbortIfHung = 2;
	private const int TimeoutMs = 2000;
	private const int TotalMs = 5000;

	// A copy is reusable only while it is in the tray, hidden and idle.
	internal static bool Reusable(bool inTray, bool hidden, bool idle) => inTray && hidden && idle;

	// Pid and image path of every process with this name.
	internal static IReadOnlyList<(int Pid, string Image)> Running(string name)
	{
		return Process.GetProcessesByName(name)
			.Select(p =>
			{
				// Each Process is disposed as soon as its id and image path have been read.
				using (p) return (p.Id, ProcessTree.ImagePath(p.Id));
			})
			.ToList();
	}

	// The other processes running from the same image as this one.
	internal static IReadOnlyList<int> OtherCopies(IEnumerable<(int Pid, string Image)> running, int ownPid, string ownImage)
	{
		return running
			.Where(r => r.Pid != ownPid && r.Image is { } image && SamePath(image, ownImage))
			.Select(r => r.Pid)
			.ToList();
	}

	/// <summary>
	/// Both sides are made full paths and compared ignoring case, so a relative path or a
	/// differently cased one to the same file still matches.
	/// </summary>
	private static bool SamePath(string a, string b) =>
		string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

	// What this window said: 1 to take the launch; anything else, a timeout or a hung window is no.
	internal static bool AskWindow(nint window, int timeoutMs)
	{
		var answer = User32.SendMessageTimeoutW(window, Message, UIntPtr.Zero, nint.Zero, AbortIfHung, (uint)timeoutMs, out var result);
		// A zero return means the send failed or timed out, and then result is not used.
		return answer != nint.Zero && result == 1;
	}

	// Asks the windows of the given processes in turn until one takes the launch or the overall deadline passes.
	internal static bool AskCopies(IReadOnlyCollection<int> pids)
	{
		// No other copies means no window enumeration at all.
		if (pids.Count == 0) return false;

		var taken = false;
		var clock = Stopwatch.StartNew();
		GameWindow.ForEachWindow((window, pid) =>
		{
			// Returning false stops the enumeration. The deadline is only checked between windows,
			// so one 2 s ask that starts just before 5 s can stretch the total to about 7 s.
			if (clock.ElapsedMilliseconds > TotalMs) return false;
			if (!pids.Contains(pid)) return true;

			// Lets the asked copy bring its own window to the front.
			GameWindow.AllowForeground(pid);
			taken = AskWindow(window, TimeoutMs);
			// Stops at the first window that takes the launch.
			return !taken;
		});
		return taken;
	}

	// True when another copy took the launch; any failure means opening as normal.
	internal static bool ReuseRunning()
	{
		try
		{
			var image = Environment.ProcessPath;
			if (image == null) return false;

			var copies = OtherCopies(Running(Path.GetFileNameWithoutExtension(image)), Environment.ProcessId, image);
			if (!AskCopies(copies)) return false;

			Log.Information("A copy of Provenance in the tray came back, so this one isn't opening");
			return true;
		}
		catch (Exception e)
		{
			Log.Warning(e, "Could not ask the other copies of Provenance, opening as normal");
			return false;
		}
	}
}
