using System.Reflection;
using Velopack;

namespace Provenance.Wpf.Services;

// The version-state tag shown next to the version, computed from this build's version and the versions published on the feed.
internal static class VersionTag
{
	public const string PreRelease = "[PRE-RELEASE VERSION, POSSIBLY UNSTABLE]";
	public const string UpdateAvailable = "[UPDATE AVAILABLE]";
	public const string Outdated = "[OUTDATED & UNSUPPORTED]";

	// With more than this many newer published versions, the tag says outdated.
	public const int MostBehind = 3;

	// Newer than everything published → pre-release. Otherwise: more than MostBehind newer versions → outdated. Otherwise a newer version exists → update available. Otherwise (current is published and newest) → nothing.
	public static string? For(SemanticVersion current, IEnumerable<SemanticVersion> feed)
	{
		// Duplicates are removed so a version listed twice counts only once as newer.
		var versions = feed.Distinct().ToList();
		// An empty feed gives no tag, rather than PreRelease.
		if (versions.Count == 0) return null;
		// A build missing from the feed but older than its newest version is counted as behind,
		// not as pre-release.
		if (current > versions.Max()) return PreRelease;

		var behind = versions.Count(r => r > current);
		if (behind == 0) return null;
		// For example, current 1.0.0 with 1.0.1–1.0.4 published is four behind, so Outdated; with
		// 1.0.1–1.0.3 it is three behind, so UpdateAvailable.
		return behind > MostBehind ? Outdated : UpdateAvailable;
	}

	// This build's informational version without the '+' suffix. Null when the attribute is missing or empty.
	public static string? OwnText()
	{
		var informational = typeof(VersionTag).Assembly
			.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			.Split('+')[0];
		return informational is { Length: > 0 } ? informational : null;
	}

	/// <summary>
	/// Null also when the text isn't a valid semantic version.
	/// </summary>
	public static SemanticVersion? Own() => OwnText() is { } text && SemanticVersion.TryParse(text, out var own) ? own : null;

	// The titlebar's whole line: name, local version, then the state tag — the pieces that are there, separated by one space.
	public static string TitleBarText(string version, string? tag) =>
		Join("PROVENANCE", version, tag);

	// Empty pieces are left out along with their separator.
	private static string Join(string name, string version, string? tag) =>
		string.Join(' ', new[] { name, version, tag }.Where(s => !string.IsNullOrEmpty(s)));
}
