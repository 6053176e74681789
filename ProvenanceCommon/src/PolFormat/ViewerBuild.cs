using Provenance.Common.Install;
using Provenance.Common.IO;
using Provenance.Common.Mirror;
using IOPath = System.IO.Path;

namespace Provenance.Common.PolFormat;

/// <summary>
/// The version the game understands, and the viewer files known to belong to it. Version numbers compare part by part, numbers by value.
/// </summary>
public static class ViewerBuild
{
	/// <summary>
	/// Compared part by part with the text of version.dat, numbers by value, so "1.18.9" sorts
	/// before "1.18.15f" and reads as Outdated.
	/// </summary>
	public const string CurrentVersion = "1.18.15f";

	/// <summary>
	/// Each region accepts two program hashes, the PolExe one and the PolExeLaa one. Either one
	/// passes Fits.
	/// </summary>
	internal const string PolExeSha256 = "38058db285a99f188a4b7cae6f0df061cd556ea7b7527089e992574e981fdfd9";
	internal const string PolExeLaaSha256 = "6ee1b42f68d63e6f87b3108dfa028cbba77df7278cea7f033fc073b21590a886";
	internal const string JpPolExeSha256 = "cc4d5458828bd658d5c376e9d6be2e5957aee182a89fb6177679be652fd37c0a";
	internal const string JpPolExeLaaSha256 = "02f3b99cbb15ebe1b59764e11d927236824e27956ddb7a269cb290ee61c8f56b";

	public const string UnsupportedText = "PlayOnline has been updated, and this version of Provenance doesn't support it yet. Check for a Provenance update.";
	internal const string InUseText = "The PlayOnline Viewer's files are in use or being changed. Close PlayOnline and try again.";

	/// <summary>
	/// True only when both files match a known build for the region.
	/// </summary>
	public static bool IsBuiltIn(PolRegion region, string polExeSha256, string polcoreSha256) =>
		Fits(Known, region, polExeSha256, () => polcoreSha256);

	/// <summary>
	/// Where each region's polcore lives, relative to the viewer folder.
	/// </summary>
	public static string PolcorePath(PolRegion region) =>
		IOPath.Combine("viewer", "com", region == PolRegion.Europe ? "polcoreEU.dll" : "polcore.dll");

	/// <summary>
	/// Which region an install folder is for, read from its own layout; North American when it can't be told.
	/// </summary>
	public static PolRegion RegionOf(string viewerDir) =>
		PolEnv.Region(viewerDir) ?? PolRegion.UnitedStates;

	/// <summary>
	/// What the viewer in this folder says it is, or null if there isn't one.
	/// </summary>
	public static string? Version(string viewerDir)
	{
		try
		{
			var path = IOPath.Combine(viewerDir, "version.dat");
			// Nulls, spaces and line ends are trimmed so that padding doesn't spoil the exact
			// match with CurrentVersion in Problem. Any read error counts as no version.
			return File.Exists(path) ? File.ReadAllText(path).Trim('\0', ' ', '\r', '\n') : null;
		}
		catch { return null; }
	}

	public enum State
	{
		/// <summary>The program and polcore match a known build.</summary>
		Supported,
		/// <summary>The viewer is older than CurrentVersion and names itself: it gets updating, not repairing.</summary>
		Outdated,
		/// <summary>The files match no known build and the viewer doesn't name an older version.</summary>
		Unknown,
		/// <summary>
		/// The key file or this region's polcore is absent. Nothing is hashed in that case.
		/// </summary>
		Missing,
	}

	internal static State Check(string viewerDir) =>
		Check(viewerDir, RegionOf(viewerDir), Known);

	/// <summary>
	/// Only the hashes decide Supported. version.dat just splits the rest into Outdated and
	/// Unknown, and a missing version.dat gives Unknown.
	/// </summary>
	internal static State Check(string viewerDir, PolRegion region, Builds known)
	{
		var eng = IOPath.Combine(viewerDir, GameProduct.Viewer.KeyFile);
		var core = IOPath.Combine(viewerDir, PolcorePath(region));
		if (!File.Exists(eng) || !File.Exists(core)) return State.Missing;

		if (Fits(known, region, FileHash.Sha256(eng), () => FileHash.Sha256(core)))
			return State.Supported;

		var v = Version(viewerDir);
		return v is not null && CompareVersions(v, CurrentVersion) < 0 ? State.Outdated : State.Unknown;
	}

	static int CompareVersions(string a, string b)
	{
		var x = a.Split('.');
		var y = b.Split('.');
		for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
		{
			int c = ComparePart(x[i], y[i]);
			if (c != 0) return c;
		}
		return x.Length.CompareTo(y.Length);
	}

	static int ComparePart(string a, string b)
	{
		int na = a.TakeWhile(char.IsAsciiDigit).Count(), nb = b.TakeWhile(char.IsAsciiDigit).Count();
		string da = a[..na].TrimStart('0'), db = b[..nb].TrimStart('0');
		int c = da.Length != db.Length ? da.Length.CompareTo(db.Length) : string.CompareOrdinal(da, db);
		return c != 0 ? c : string.CompareOrdinal(a[na..], b[nb..]);
	}

	/// <summary>
	/// What to tell someone who can't play, or null when they can.
	/// </summary>
	internal static string? Problem(string viewerDir) =>
		Problem(viewerDir, RegionOf(viewerDir), Known);

	/// <summary>
	/// The default case is Unknown. A viewer that claims CurrentVersion but has the wrong files is
	/// told to repair, and any other claim gets UnsupportedText.
	/// </summary>
	internal static string? Problem(string viewerDir, PolRegion region, Builds known) =>
		Check(viewerDir, region, known) switch
		{
			State.Supported => null,
			State.Missing => "Couldn't find the PlayOnline Viewer. Install FINAL FANTASY XI first.",
			State.Outdated => $"Your PlayOnline Viewer is version {Version(viewerDir)}, and it needs updating to {CurrentVersion} first.",
			_ => Version(viewerDir) == CurrentVersion
				? $"Your PlayOnline Viewer says it's version {CurrentVersion}, but its files don't match that version. Press Repair game files to fix them."
				: UnsupportedText,
		};

	/// <summary>
	/// Holds the viewer's key file and polcore open for reading while they match a known build, so they can't be changed during a launch. Null, with the problem set, when they don't match or can't be opened.
	/// </summary>
	internal static IDisposable? Hold(string viewerDir, out string? problem) =>
		Hold(viewerDir, RegionOf(viewerDir), Known, out problem);

	internal static IDisposable? Hold(string viewerDir, PolRegion region, Builds known, out string? problem)
	{
		var files = new List<FileStream>();
		try
		{
			// Order matters: files[0] is the key file and files[1] the polcore, as Fits reads them
			// below. Hashing through these same handles means the checked bytes are the held
			// bytes, which reopening by path could not promise.
			foreach (var f in new[] { GameProduct.Viewer.KeyFile, PolcorePath(region) })
			{
				// FileShare.Read lets others read but refuses writers while the file is held. The
				// open fails if a writer already has the file.
				files.Add(new FileStream(IOPath.Combine(viewerDir, f), FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			// Hashed from the held handles.
			if (Fits(known, region, FileHash.Sha256(files[0]), () => FileHash.Sha256(files[1])))
			{
				problem = null;
				return new Holder(files);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		// This is reached on a mismatch or a failed open or read, and it releases whatever was
		// opened. If Problem then finds nothing wrong, the files matched on recheck, so the
		// failure was in holding them, hence InUseText.
		files.ForEach(f => f.Dispose());

		// Work out what's wrong; the files being in use is the fallback.
		try { problem = Problem(viewerDir, region, known) ?? InUseText; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problem = InUseText; }
		return null;
	}

	/// <summary>
	/// United States and Europe share program hashes. Only their polcores differ.
	/// </summary>
	static readonly (PolRegion Region, string PolExe, string PolExeLaa)[] PolExes =
	[
		(PolRegion.UnitedStates, PolExeSha256, PolExeLaaSha256),
		(PolRegion.Europe, PolExeSha256, PolExeLaaSha256),
		(PolRegion.Japan, JpPolExeSha256, JpPolExeLaaSha256),
	];

	static readonly (PolRegion Region, string Polcore)[] Polcores =
	[
		(PolRegion.UnitedStates, "3c07c1a34ea600413257e7ade72b4f451d539d79667bab5fa3793c369c468015"),
		(PolRegion.Europe, "b71e48d56c4218adbfe2132a5fa3573b0b047bf7f3e6c909b1b38d632bea094e"),
		(PolRegion.Japan, "bdba55ed820ebdf64533c7603ee09057032dd564c799ad7411be2e43d34db15e"),
	];

	/// <summary>
	/// The built-in tables, with no signed builds.
	/// </summary>
	internal static readonly Builds Known = new(PolExes, Polcores, null);

	/// <summary>
	/// &amp;&amp; binds tighter than ||. A match is either the program fitting a region entry with
	/// (region, polcore) in Polcores, or one signed build matching region, program and polcore
	/// together. The Lazy hashes the polcore at most once, and only after a program hash has
	/// matched.
	/// </summary>
	static bool Fits(Builds known, PolRegion region, string polSha, Func<string> coreSha)
	{
		var core = new Lazy<string>(coreSha);
		return known.PolExes.Any(p => p.PolRegion == region && (polSha == p.PolExe || polSha == p.PolExeLaa))
			&& known.Polcores.Contains((region, core.Value))
			|| (known.Signed?.Any(b => b.ToPolRegion() == region && (polSha == b.PolExe || polSha == b.PolExeLaa) && core.Value == b.Polcore) ?? false);
	}

	/// <summary>
	/// An immutable snapshot of which builds are trusted.
	/// </summary>
	internal sealed record Builds(
		IReadOnlyList<(PolRegion PolRegion, string PolExe, string PolExeLaa)> PolExes,
		IReadOnlyList<(PolRegion PolRegion, string Polcore)> Polcores,
		IReadOnlyList<MirrorBuild>? Signed = null);

	/// <summary>
	/// Disposing releases both handles. Until then, writers are refused.
	/// </summary>
	sealed class Holder(List<FileStream> files) : IDisposable
	{
		public void Dispose() => files.ForEach(f => f.Dispose());
	}
}
