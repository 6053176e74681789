using Provenance.Common.Hook;
using Provenance.Common.IO;

namespace Provenance.Common.Login;

/// <summary>
/// What the early start left behind, read back when the game has gone: why it dropped, and for whom.
/// All it says is an error code and for a DROP the account's NAME - for a crash not even that - so it
/// may be LOGGED, and SHARED (POL never sees it). Whose session it ended is the OFFICIAL client's
/// pointer re-read at the drop, never this note.
/// </summary>
public sealed record DropNote(string Error, string? Character, string? World)
{
	/// <summary>A missing file is no note, and a file left larger than anything the driver writes is
	/// not taken at all: the world name arrives off a socket and nothing reads this note before it is
	/// LOGGED, so a few kilobytes here become kilobytes of log.</summary>
	private const int MaxBytes = 256;

	public static DropNote? Take(int polPid)
	{
		var path = HookFiles.PathFor(polPid, "dropped");
		try
		{
			var file = new FileInfo(path);
			if (!file.Exists) return null;
			// An oversized file is read as empty text. Parse returns null for that, but the file
			// is still deleted.
			var text = file.Length <= MaxBytes ? SharedFile.ReadAllText(path) : "";
			// The file is deleted before parsing, so each note is taken at most once.
			HookFiles.Delete(polPid, "dropped");
			return Parse(text);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
	}

	public static DropNote? Parse(string text)
	{
		var fields = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var line in text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			// The split is on the first '=' only, so a value may itself contain '='.
			var parts = line.Split('=', 2);
			// A repeated key keeps its last value.
			if (parts.Length == 2) fields[parts[0]] = parts[1];
		}
		var error = fields.GetValueOrDefault("error");
		// An error code outside the set is POL's own code arriving now - never log it, never show it.
		if (error is null || !Errors.Contains(error)) return null;
		var name = fields.GetValueOrDefault("name");
		// A name that fails the check drops the world too; a world is kept only alongside a valid
		// name.
		if (name is null || !AutoLogin.IsName(name)) return new(error, null, null);
		return new(error, name, AutoLogin.WorldNamed(fields.GetValueOrDefault("world")));
	}

	/// <summary>POL's own kick codes - exactly the set the hook driver can write
	/// (PolDriver.ErrorCodeFor), so nothing off the wire shapes this note.</summary>
	public static readonly IReadOnlyList<string> Errors = ["FFXI-3115", "FFXI-3331", "FFXI-2001", "FFXI-3001",
		"FFXI-4001", "FFXI-4002", "FFXI-4003", "POL-2059"];
}
