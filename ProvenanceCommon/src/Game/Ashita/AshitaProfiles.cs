using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// The boot configurations an Ashita install offers, through the shared
/// launch-profile surface. Renaming or deleting one repoints the saved
/// launch choice that named it.
/// </summary>
public sealed class AshitaProfiles(ISettingsService settings, string dir, int playOnline) : ILaunchProfiles
{
	/// <summary>
	/// The boot file a typed name refers to: trimmed, with <c>.ini</c> added
	/// when it is missing.
	/// </summary>
	public static string FileName(string name)
	{
		var t = name.Trim();
		// "main" becomes "main.ini", "main.INI" stays as typed, and "main.txt" becomes
		// "main.txt.ini".
		return t.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) ? t : t + ".ini";
	}


	public IReadOnlyList<string> List() => AshitaBootFiles.List(dir);

	/// <summary>
	/// Why a name can't be created, renamed or copied to, or null.
	/// <paramref name="renaming"/> is this profile's, since renaming to what a
	/// name already wears is not taken.
	/// </summary>
	public string? NameProblem(string name, string? renaming = null)
	{
		// The file it would become, because the pickers type what they show and
		// that is a name with no extension on it.
		var file = FileName(name);

		if (AshitaBootFiles.NameProblem(file, dir) is { } reason)
			return reason;
		// A file that already exists is allowed only when it is the profile being renamed,
		// compared case-insensitively, so a case-only rename passes.
		if (File.Exists(Path.Combine(AshitaBootFiles.Folder(dir), file))
			&& !file.Equals(renaming, StringComparison.OrdinalIgnoreCase))
			return $"There's already a boot configuration called {file}.";
		return null;
	}

	public string NewName()
	{
		// Tries profile1.ini through profile999.ini.
		for (var n = 1; n <= 999; n++)
		{
			var name = $"profile{n}.ini";
			if (NameProblem(name) is null)
				return name;
		}
		return "profile1.ini";
	}

	public string CopyName(string name, string display)
	{
		// "main.ini" gives "main-copy.ini"; when that is taken, a numbered name is used.
		var file = Path.GetFileNameWithoutExtension(name) + "-copy.ini";
		return NameProblem(file) is null ? file : NewName();
	}

	public string Canonical(string typed) => FileName(typed);

	/// <summary>
	/// A fresh boot file, named for what was typed.
	/// </summary>
	public string Add(string name) =>
		Path.GetFileName(AshitaBootFiles.Create(dir, FileName(name), true, playOnline));


	private string FileOf(string name) =>
		File.Exists(Path.Combine(AshitaBootFiles.Folder(dir), name)) ? name : name.Trim();

	public string Duplicate(string source, string name) =>
		Path.GetFileName(AshitaBootFiles.Duplicate(dir, FileOf(source), FileName(name)));


	public string Rename(string name, string newName)
	{
		var replacement = Path.GetFileName(AshitaBootFiles.Rename(dir, FileOf(name), FileName(newName)));
		// Runs only after the rename returns, so a failed rename leaves the saved choice alone.
		Repoint(name, replacement);
		return replacement;
	}

	public void Delete(string name)
	{
		AshitaBootFiles.Delete(dir, FileOf(name));
		// A deleted file clears the saved choice to empty.
		Repoint(name, null);
	}

	private void Repoint(string old, string? replacement) =>
		LaunchProfiles.Repoint(settings, ThirdPartyHook.Ashita, old, replacement, s =>
		{
			if (LaunchProfiles.Same(s.AshitaBootConfig, old))
				s.AshitaBootConfig = replacement ?? "";
		});
}
