using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Otp;

/// <summary>
/// What is known about the tool a manager is driven by.
/// </summary>
/// <remarks>
/// The floors are what this launcher needs of each tool — a stale copy is not run.
/// </remarks>
public static class ToolFacts
{
	/// <summary>The 1Password CLI's executable name.</summary>
	public const string OnePassword = "op";

	/// <summary>The Bitwarden CLI's executable name.</summary>
	public const string Bitwarden = "bw";

	private static readonly Fact[] Table =
	[
		new(Tool: OnePassword, Source: OtpSources.OnePassword, Name: "1Password", Oldest: new Version(2, 41, 1)),
		new(Tool: Bitwarden, Source: OtpSources.Bitwarden, Name: "Bitwarden", Oldest: new Version(2026, 10, 1)),
	];

	private sealed record Fact(string Tool, string Source, string Name, Version Oldest);

	/// <summary>
	/// What a tool is called.
	/// </summary>
	/// <param name="tool">One of the executable names.</param>
	/// <returns>The tool's own name; "Bitwarden" for a name that is not one of the two.</returns>
	public static string Name(string tool) => Table.FirstOrDefault(f => f.Tool == tool)?.Name ?? "Bitwarden";

	/// <summary>
	/// The tool a one-time password source is read through, or none.
	/// </summary>
	/// <param name="source">One of the <c>OtpSources</c> IDs.</param>
	/// <returns>Its executable's name; <c>null</c> for a source no CLI drives.</returns>
	public static string? ForSource(string source) => Table.FirstOrDefault(f => f.Source == source)?.Tool;

	/// <summary>
	/// The oldest version Provenance will run a tool as.
	/// </summary>
	/// <param name="tool">One of the executable names.</param>
	internal static Version Oldest(string tool) => Table.Single(f => f.Tool == tool).Oldest;

	/// <summary>
	/// What a source's tool is called.
	/// </summary>
	/// <param name="source">One of the <c>OtpSources</c> IDs.</param>
	/// <returns>The tool's name, or <c>null</c> for a source no CLI drives.</returns>
	internal static string? SourceName(string source) => Table.FirstOrDefault(f => f.Source == source)?.Name;

	/// <summary>
	/// The cross-process lock around installing and deleting this tool's copy.
	/// </summary>
	/// <param name="tool">One of the executable names.</param>
	/// <returns>The shared name the lock is taken under.</returns>
	internal static string LockName(string tool) => "cli-tool-" + tool;
}

/// <summary>
/// What finding a tool came to.
/// </summary>
/// <remarks>A found tool holds the handle it was checked through, open until it is disposed.</remarks>
public sealed class ToolFind : IDisposable
{
	private readonly SafeFileHandle? _handle;

	/// <summary>A copy that is there, with a genuine signature, at a version the tool can use.</summary>
	/// <param name="path">The executable's path.</param>
	/// <param name="handle">The open handle the check passed on.</param>
	public ToolFind(string path, SafeFileHandle? handle = null)
	{
		Path = path;
		_handle = handle;
		State = FindState.Found;
	}

	/// <param name="notFound">Why nothing usable was found — absent, too old, or unchecked.</param>
	public ToolFind(FindState notFound) => State = notFound;

	/// <summary>The executable; <c>null</c> when there is none to use.</summary>
	public string? Path { get; }

	/// <summary>What was found.</summary>
	public FindState State { get; }

	/// <summary>Releases the handle the copy was verified through.</summary>
	public void Dispose() => _handle?.Dispose();
}

/// <summary>
/// Finds the command-line tool a password manager is driven by, and only a copy Provenance can run.
/// </summary>
/// <remarks>
/// Only Provenance's own copies, in its tools folder, are used; a copy that is missing, too old or not signed
/// by its maker is not run.
/// </remarks>
public static class ToolFinder
{
	// Three dotted numbers and nothing else.
	private static readonly Regex VersionText = new(@"^[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}$");

	// Versions already asked, by the executable's full path, kept while its size and write time are unchanged.
	private static readonly Dictionary<string, (long Length, DateTime LastWrite, Version Version)> Versions = new(StringComparer.OrdinalIgnoreCase);

	private static string? _dirForTest;

	/// <summary>
	/// Where Provenance installs the tools it runs.
	/// </summary>
	internal static string Dir => _dirForTest ?? ProtectedFolders.RootSubDir("tools", true)!;

	/// <summary>
	/// Points <see cref="Dir" /> at a scratch folder for a test.
	/// </summary>
	/// <param name="dir">The folder; <c>null</c> to use the real one again.</param>
	internal static void SetDirForTest(string? dir)
		=> _dirForTest = dir;

	/// <summary>Stands in for the whole finding for a test of the flows above it — set to null to find for real.</summary>
	internal static Func<string, ToolFind>? FindForTest;

	/// <summary>
	/// Finds Provenance's own copy of a tool in <see cref="Dir" /> and checks that it can be run.
	/// </summary>
	/// <param name="tool">One of the executable names.</param>
	public static ToolFind Find(string tool)
	{
		// One lookup, so a test of a flow above it does not re-run the rest of the search; null means for real.
		var forTest = FindForTest;
		if (forTest is not null)
		{
			return forTest(tool);
		}

		var exe = Path.Combine(Dir, $"{tool}.exe");
		// A copy anywhere but a local fixed drive is treated as not installed.
		var own = File.Exists(exe) && PathSafety.OnLocalFixedDrive(exe) ? exe : null;
		return Find(tool, own, CheckToRun);
	}

	/// <summary>
	/// Whether a copy may be run: signed by its maker and at a version Provenance can use.
	/// </summary>
	/// <returns><c>Genuine</c> only when the signature holds and the version is new enough; <c>CantCheck</c> when
	/// no version could be learnt; <c>TooOld</c> below the floor; otherwise the signature's verdict.</returns>
	/// <remarks>The version Provenance noted for the copy is preferred over asking the copy itself.</remarks>
	internal static Verdict CheckToRun(SafeFileHandle file, string path, string tool)
	{
		// The signature comes first because asking for the version runs the executable, and an
		// unsigned copy is never run.
		var verdict = ToolSignature.Check(file, path, tool);

		if (verdict != Verdict.Genuine)
		{
			return verdict;
		}

		// A noted version spares running the tool at all. Only without one is the copy run with
		// --version.
		var version = ToolNote.NotedVersion(Path.GetDirectoryName(path)!, tool) ?? VersionOf(path);

		if (version is null)
		{
			return Verdict.CantCheck;
		}

		// For example, 2.41.0 against a floor of 2.41.1 is too old, while 2.41.1 itself passes.
		if (version >= ToolFacts.Oldest(tool))
		{
			return Verdict.Genuine;
		}

		Log.Warning("{Exe} in {Folder} is version {Version}, older than Provenance can use", $"{tool}.exe", Path.GetDirectoryName(path), version);

		return Verdict.TooOld;
	}

	/// <param name="tool">One of the executable names.</param>
	/// <param name="own">The path of Provenance's own copy; <c>null</c> when there is none.</param>
	/// <param name="check">Stands in for the signature so the decision after it can be tested without a certificate.</param>
	/// <returns>The copy with its open handle when it passes; otherwise why not. A copy that is not genuine is
	/// deleted.</returns>
	internal static ToolFind Find(string tool, string? own, Func<SafeFileHandle, string, string, Verdict> check)
	{
		var trusted = own is not null ? ToolSignature.Open(own) : null;

		if (trusted is null)
		{
			return new ToolFind(FindState.NotInstalled);
		}

		Verdict verdict;

		try
		{
			// If the check throws, the handle is released here. On Genuine, the ToolFind takes it
			// over.
			verdict = check(trusted, own!, tool);
		}
		catch
		{
			trusted.Dispose();

			throw;
		}

		if (verdict == Verdict.Genuine)
		{
			return new ToolFind(own!, trusted);
		}

		trusted.Dispose();

		// Only a copy that fails its signature is deleted. Copies that are too old or couldn't be
		// checked are left in place.
		if (verdict == Verdict.NotGenuine)
		{
			DeleteOwn(own!, tool, check);
		}

		return new ToolFind(verdict switch
		{
			Verdict.CantCheck => FindState.CantCheck,
			Verdict.TooOld => FindState.TooOld,
			_ => FindState.NotInstalled,
		});
	}

	/// <summary>
	/// Removes Provenance's own copy under the per-tool lock it is installed under, after checking
	/// it once more.
	/// </summary>
	static void DeleteOwn(string own, string tool, Func<SafeFileHandle, string, string, Verdict> check)
	{
		try
		{
			// A zero wait means a held lock skips the delete instead of blocking.
			using var gate = AdminLock.TryAcquire(ToolFacts.LockName(tool), TimeSpan.Zero);

			// Another process holds the lock.
			if (gate is null)
			{
				return;
			}

			// Not the copy found above: another may have been installed in its place since.
			using var file = ToolSignature.Open(own);

			if (file is null || check(file, own, tool) != Verdict.NotGenuine)
			{
				return;
			}

			Log.Warning("Provenance's own {Exe} isn't signed by its maker, so it's deleted", $"{tool}.exe");

			TryDelete(own);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			Log.Debug(e, "Could not delete {File}", own);
		}
	}

	/// <summary>
	/// The version a copy reports of itself, cached by its path, size and write time.
	/// </summary>
	/// <returns>The version; <c>null</c> when the copy gave none.</returns>
	internal static Version? VersionOf(string path)
	{
		var info = new FileInfo(path);

		lock (Versions)
		{
			// A hit counts only while size and write time match, so a replaced file is asked
			// again.
			if (Versions.TryGetValue(path, out var hit) && hit.Length == info.Length && hit.LastWrite == info.LastWriteTimeUtc)
			{
				return hit.Version;
			}
		}

		// The lock is not held while the tool runs, so two callers may both ask. The later one's
		// write stands.
		var version = ParseVersion(AskVersion(path));

		// A failure is not cached, so the next call asks again.
		if (version is null)
		{
			return null;
		}

		lock (Versions)
		{
			Versions[path] = (info.Length, info.LastWriteTimeUtc, version);
		}

		return version;
	}

	/// <returns>The version in a line of three dotted numbers, or <c>null</c> for a line that is not one.</returns>
	internal static Version? ParseVersion(string? line)
		=> line is not null && VersionText.IsMatch(line) ? Version.Parse(line) : null;

	/// <summary>
	/// Runs the tool with <c>--version</c> and reads what it wrote.
	/// </summary>
	/// <remarks>
	/// Its output is read on a task of its own while the process is waited on; a tool that doesn't finish in
	/// time is killed.
	/// </remarks>
	/// <returns>The first non-blank line the tool wrote; <c>null</c> when it didn't finish in time, failed or
	/// couldn't be run.</returns>
	private static string? AskVersion(string path)
	{
		try
		{
			var start = ToolProcess.StartInfo(path, ["--version"], true);

			using var p = Process.Start(start) ?? throw new InvalidOperationException(Path.GetFileName(path) + " did not start.");

			// Closing input means a tool that waits on it sees end of input instead of hanging.
			p.StandardInput.Close();
			p.ErrorDataReceived += (_, _) => { };
			// Stderr is drained and discarded, so a tool that writes much there doesn't stall on a
			// full pipe.
			p.BeginErrorReadLine();

			var received = Task.Run(() =>
			{
				var buffer = new char[4096];
				var length = 0;
				int n;

				// At most 4096 characters are kept. Anything after that is not read.
				while (length < buffer.Length && (n = p.StandardOutput.Read(buffer, length, buffer.Length - length)) > 0)
				{
					length += n;
				}

				return new string(buffer, 0, length);
			});

			// The tool gets 30 seconds to exit, and the reader then gets 5 more to finish.
			if (!p.WaitForExit(30000) || !received.Wait(5000))
			{
				try
				{ p.Kill(true); }
				catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
				{ /* already gone */ }

				Log.Information("{File} didn't give its version in time", Path.GetFileName(path));

				return null;
			}

			if (p.ExitCode != 0)
			{
				return null;
			}

			return received.Result.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
		}
		catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			Log.Information(e, "Asking {File} for its version failed", Path.GetFileName(path));

			return null;
		}
	}

	/// <summary>
	/// Deletes a file, logging rather than throwing when it can't.
	/// </summary>
	internal static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Log.Debug(e, "Could not delete {File}", path);
		}
	}
}
