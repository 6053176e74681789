using System.Text.RegularExpressions;
using Provenance.Common.Credentials;
using Serilog;

namespace Provenance.Common.Otp;

/// <summary>
/// The password managers an account can read a one-time password from, and what each of them
/// needs telling.
/// </summary>
public static class OtpSources
{
	public const string Bitwarden = "bitwarden";
	public const string OnePassword = "1password";
	public const string KeePassXC = "keepassxc";

	/// <summary>What is said when an item's name starts with a dash.</summary>
	public const string DashText = "Provenance can't use an item name that starts with a dash.";

	/// <summary>
	/// What a one-time password source is called.
	/// </summary>
	/// <returns>The name shown on a page, in an error, or in a tile's value; an empty string when the ID is not a
	/// one-time password source.</returns>
	/// <param name="source">One of the <c>OtpSources</c> IDs.</param>
	/// <seealso cref="Describe" />
	public static string Name(string source)
	{
		// KeePassXC has no CLI in ToolFacts, so its name is given here; any other ID without a
		// ToolFacts entry falls to an empty string.
		return source == KeePassXC ? "KeePassXC" : ToolFacts.SourceName(source) ?? "";
	}

	/// <summary>
	/// What to show where the user names the thing the code is read from — its label and what is
	/// said besides it.
	/// </summary>
	/// <param name="source">One of the <c>OtpSources</c> IDs.</param>
	/// <returns>The label beside the entry it would have been typed into; and what the user is
	/// asked to do on their own machine first. Empty for an ID that is not one of them.</returns>
	public static (string Label, string Note) Describe(string source)
	{
		return source switch
		{
			Bitwarden => ("Item name or ID in Bitwarden", "Provenance gets the code from the Bitwarden command-line tool. Bitwarden only gives codes to Premium accounts."),
			OnePassword => ("Item name or ID in 1Password", "Provenance gets the code from the 1Password app. In 1Password, turn on Integrate with 1Password CLI (Settings > Developer)."),
			KeePassXC => ("Entry URL in KeePassXC", "Provenance gets the code from KeePassXC, using the URL saved in the entry. Turn on Enable browser integration in KeePassXC (Tools > Settings > Browser Integration)."),
			_ => ("", ""),
		};
	}

	/// <summary>
	/// Reads the current one-time password from whichever manager the user chose.
	/// </summary>
	/// <param name="source">One of the <c>OtpSources</c> IDs; anything else has no manager and fails.</param>
	/// <param name="item">The name or ID of the <c>1Password</c> or <c>Bitwarden</c> item, or the KeePassXC entry's URL.</param>
	/// <param name="account">The <c>1Password</c> account to read from when there is more than one.</param>
	/// <param name="squareEnixId">An account's Square Enix ID, passed on to KeePassXC.</param>
	/// <param name="bitwardenPassword">The password to unlock Bitwarden's vault with.</param>
	/// <param name="ct">Cancellation.</param>
	/// <returns>The code, or the reason there is none with <see cref="OtpFetchResult.Code" /> <c>null</c>.</returns>
	/// <remarks>
	/// Never throws — every way this fails becomes a result.
	/// </remarks>
	/// <seealso cref="OtpFetchResult" />
	public static async Task<OtpFetchResult> FetchAsync(string source, string? item, string? account, string? squareEnixId, string? bitwardenPassword, CancellationToken ct)
	{
		OtpFetchResult result;

		try
		{
			// Every manager is awaited inside the try, so whatever it throws is turned into a
			// result and never reaches the caller.
			result = source switch
			{
				OnePassword => await Otp.OnePassword.FetchAsync(item, account, ct),
				Bitwarden => await Otp.Bitwarden.FetchAsync(item, bitwardenPassword, ct),
				KeePassXC => await KeePassXc.FetchAsync(item, squareEnixId, ct),
				_ => Problem("no manager", "This account doesn't have a password manager chosen.", OtpFix.TypeInstead),
			};
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// This is reached only when the caller's own token was cancelled. A cancellation that
			// came from elsewhere falls to the last catch and reads as "failed".
			result = Problem("cancelled", "Cancelled.", OtpFix.TryAgain);
		}
		catch (TimeoutException e)
		{
			// KeePassXC's own timeout message is shown as it stands. The CLI managers get a
			// sentence built from their name instead.
			result = Problem("timed out", source == KeePassXC ? e.Message : $"{Name(source)} didn't answer.", OtpFix.TryAgain);
		}
		catch (CredentialKeyUnavailableException e)
		{
			result = Problem("key file unavailable", e.Message, OtpFix.TypeInstead);
		}
		catch (Exception e)
		{
			// Only unexpected failures are logged with the exception. The ones caught above are
			// already summed up by their outcome.
			Log.Warning(e, "Reading the one-time password from {Source} failed", source);

			result = Problem("failed", $"{Name(source)} didn't give the code.", OtpFix.TryAgain);
		}

		// The code itself never reaches the log: a success is logged only as "got the code".
		Log.Information("One-time password from {Source}: {Outcome}", Name(source), result.Code is null ? result.Outcome : "got the code");

		return result;
	}

	/// <summary>A result with no code: what the user is told, the fix offered, and the outcome for the log.</summary>
	internal static OtpFetchResult Problem(string outcome, string text, OtpFix fix = OtpFix.TryAgain, string? tool = null)
		=> new(null, text, fix, tool) { Outcome = outcome };

	/// <summary>
	/// A manager's own problem with the executable Provenance found for it.
	/// </summary>
	/// <param name="tool">The executable's name.</param>
	/// <param name="found">What was found when it was looked for.</param>
	/// <returns>A problem whose <c>Outcome</c> is <c>not installed</c>, <c>too old</c> or <c>couldn't check</c>, and
	/// whose fix installs Provenance's own copy.</returns>
	internal static OtpFetchResult ToolProblem(string tool, ToolFind found)
		=> Problem(found.State switch { FindState.CantCheck => "couldn't check", FindState.TooOld => "too old", _ => "not installed" },
			ToolTexts.Problem(found.State, tool), OtpFix.Install, tool);

	/// <summary>
	/// Whether an item is named so as to be read as a command-line option.
	/// </summary>
	/// <param name="item">The name or ID the user gave.</param>
	/// <returns><c>true</c> for anything whose first non-blank character is a dash.</returns>
	public static bool StartsWithDash(string item)
		=> item.TrimStart().StartsWith('-');

	/// <summary>
	/// The first line of a tool's error output, cleaned of the colour and log stamps a console app writes.
	/// </summary>
	/// <param name="err">Everything the tool wrote to stderr.</param>
	/// <returns>The line, or an empty string when there was none.</returns>
	internal static string ErrorLine(string err)
	{
		// Colours are stripped before splitting, so a line holding nothing but escape codes counts
		// as blank and is skipped.
		var line = Colours.Replace(err, "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

		// This drops "[ERROR]" and the two words after it. For example, "[ERROR] a b Item not
		// found" becomes "Item not found".
		return LogStamp.Replace(line, "");
	}

	/// <summary>
	/// What the tool itself said, for the log: its first error line with the <i>user's own</i> details
	/// withheld — the item name, bare or quoted, any web address or email address, a file path and a
	/// host name.
	/// </summary>
	/// <param name="err">Everything the tool wrote to stderr.</param>
	/// <param name="item">The name or ID the user gave.</param>
	/// <returns>The line, cut to 160 characters; an empty string when the tool said nothing.</returns>
	internal static string Said(string err, string item)
	{
		var text = ErrorLine(err);
		var own = item.Trim();

		if (own is { Length: > 0 })
		{
			// The item goes first, as a whole word in any case, so the quote step below finds
			// "<item>" and leaves it alone. "abc" inside "abcd" is not replaced.
			text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(own)}(?!\w)", "<item>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		// Double or single; a single quote with no letter either side, so an apostrophe mid-word is not taken.
		text = Quoted.Replace(text, m => m.Value[1..^1] == "<item>" ? m.Value : $"{m.Value[0]}<name>{m.Value[0]}");

		text = Url.Replace(text, "<address>");
		text = Address.Replace(text, "<email>");
		// The pattern can end in spaces, and those are put back after "<path>" so the next word
		// stays apart.
		text = Folder.Replace(text, m => @"<path>" + m.Value[m.Value.TrimEnd().Length..]);
		// IPv6 goes before host and port, so its colon groups are not taken apart as host:port.
		// Lookup keeps its "getaddrinfo X " or "Host: " prefix through $1.
		text = Lookup.Replace(Ip6.Replace(text, "<address>"), "$1<address>");
		// Dotted names go first. Port then catches a single-label name with a port, such as
		// "localhost:8080".
		text = Port.Replace(Host.Replace(text, "<address>"), "<address>");

		// The cut comes after every replacement, so no withheld detail can survive in the kept
		// part.
		return text.Length <= 160 ? text : text[..160];
	}

	/// <summary>The outcome with what the tool added, when it said anything — the form logged.</summary>
	internal static string AndSaid(string outcome, string err, string item)
	{
		var said = Said(err, item);

		return said is { Length: > 0 } ? $"{outcome}: {said}" : outcome;
	}

	/// <summary>
	/// The current one-time password from what a tool wrote, or the reason there is none.
	/// </summary>
	/// <param name="r">What <see cref="ToolProcess.RunAsync" /> came back with.</param>
	/// <param name="problem">Turns the tool's error output into the outcome, the sentence a user sees and the fix
	/// offered.</param>
	/// <returns>The code when the tool exited cleanly with six digits; otherwise the problem, its outcome ending in
	/// the exit code.</returns>
	internal static OtpFetchResult CodeFrom(ToolProcess.RunResult r, Func<string, (string Outcome, string Text, OtpFix Fix)> problem)
	{
		var code = r.Out.Trim();

		// Both checks are needed. A clean exit may carry other text, and digits from a failed run
		// are not taken. "123456\n" trims to "123456" and passes.
		if (r.Exit == 0 && SixDigits.IsMatch(code))
		{
			return new OtpFetchResult(code, null);
		}

		var (outcome, text, fix) = problem(r.Err);

		// For example, an outcome of "locked" from exit 1 is logged as "locked (exit 1)".
		return Problem($"{outcome} (exit {r.Exit})", text, fix);
	}

	/// <summary>Six digits and nothing else — every manager's idea of a code.</summary>
	internal static readonly Regex SixDigits = new(@"^\d{6}$");

	private static readonly Regex Colours = new(@"\x1b\[[0-9;]*m");
	private static readonly Regex LogStamp = new(@"^\[ERROR\]\s+\S+\s+\S+\s+");
	private static readonly Regex Address = new(@"\S+@\S+");
	private static readonly Regex Url = new(@"https?://\S+");
	private static readonly Regex Quoted = new(@"""[^""]+""|(?<![\w'])'[^']+'(?![\w'])");
	/// <summary>
	/// A path starts at a drive letter or "\\" and runs until a character a path can't hold. It
	/// also stops before another drive or before an error code like " ENOENT" that ends the line,
	/// so the code stays readable.
	/// </summary>
	private static readonly Regex Folder = new(@"(?<!\w)(?:[A-Za-z]:[\\/]|\\\\)(?:(?![A-Za-z]:[\\/]|\x20E(?:NOENT|ACCES|PERM|BUSY|NOTDIR|INVAL|MFILE|NOMEM)\s*$)[^""<>|?*:\r\n])*");
	private static readonly Regex Host = new(@"(?<![\w-])(?:[\w-]+\.)+[\w-]+(?::\d+)?");
	private static readonly Regex Lookup = new(@"\b(getaddrinfo \w+ |Host: )[\w.-]+");
	/// <summary>
	/// The name must contain a letter, so a time like "10:30" is not taken for host and port.
	/// </summary>
	private static readonly Regex Port = new(@"(?<![\w.:-])(?=[\w-]*[A-Za-z])[\w-]+:\d{2,5}(?![\w.:])");
	/// <summary>
	/// Either "::" or eight groups is required, so a time like "10:30:00" is not taken for an
	/// address.
	/// </summary>
	private static readonly Regex Ip6 = new(@"(?<![\w.])(?<![0-9A-Fa-f:]:)\[?(?=[0-9A-Fa-f:]*::|(?:[0-9A-Fa-f]{1,4}:){7})[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,8}(?:%[^\s\]]+)?\]?(?::\d+)?(?![\w:])");
}
