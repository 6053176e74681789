using System.Text;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Ashita;

/// <summary>Edits an Ashita boot file the way Ashita's own reader sees it.</summary>
/// <remarks>
/// The file belongs to the user and will get hand written lines around it. So
/// the raw bytes are kept and only the values this launcher asked to change get
/// new bytes. That way a comment, a space, or a setting this launcher doesn't
/// know about doesn't get touched.
/// <para>Ashita's own reader has rules the file doesn't show. It only takes a
/// line as far as 65534 bytes in. It keeps quotes when a value is wrapped in
/// them. And a <c>;</c> after a space looks like a comment but stays part of
/// the value. Values that would be misread that way are refused.</para>
/// </remarks>
public sealed class AshitaIniFile
{
	public const int MaxLine = 65534;

	/// <summary>
	/// Only these four count as padding around names and values, not every Unicode space.
	/// </summary>
	private static readonly char[] Space = [' ', '\t', '\v', '\f'];

	private static readonly (string Section, string Key, int Max)[] Limits =
	[
		("ashita.boot", "file", 259),
		("ashita.boot", "command", 1023),
		("import", "import", 255),
	];

	private static readonly (string Section, string Key, string Label)[] Labels =
	[
		("ashita.launcher", "name", "The name"),
		("ashita.boot", "script", "The script"),
		("ashita.boot", "args", "The script arguments"),
		("ffxi.registry", "0042", "The screenshots and settings folder"),
	];

	private static readonly (string Section, string Key)[] CliKeys =
	[
		("ashita.boot", "file"),
		("ashita.boot", "command"),
		("ashita.language", "playonline"),
		("ashita.language", "ashita"),
	];

	private readonly List<Line> lines;
	private readonly Encoding ansi;
	private readonly Encoding encoding;
	private readonly string newline;
	/// <summary>Whether the loaded file began with a UTF-8 BOM.</summary>
	/// <remarks><see cref="ToBytes"/> doesn't write the BOM back.</remarks>
	private bool utf8Bom;
	public bool IsUtf16 { get; }

	/// <summary>Whether <see cref="ToBytes"/> differs from what was loaded.</summary>
	/// <remarks>A file loaded with a UTF-8 BOM counts as changed, so saving it
	/// drops the BOM.</remarks>
	public bool Changed { get; private set; }

	/// <summary>
	/// MaxBy keeps the first of equal counts, so a file with no line breaks gets \r\n.
	/// </summary>
	private AshitaIniFile(List<Line> lines, Encoding ansi, bool utf16, bool utf8Bom)
	{
		this.lines = lines;
		this.ansi = ansi;
		encoding = utf16 ? Encoding.Unicode : ansi;
		IsUtf16 = utf16;
		this.utf8Bom = utf8Bom;
		Changed = utf8Bom;
		// The newline that's used the most, so an added line doesn't make the
		// file a mix.
		newline = new[] { "\r\n", "\n", "\r" }.MaxBy(e => lines.Count(l => l.Ending == e))!;
	}

	/// <summary>Ashita reads boot files with the PC's code page for non-Unicode programs.</summary>
	internal static Encoding Ansi(int codePage = 0) => Encoding.GetEncoding(codePage == 0 ? Provenance.Common.Win32.Kernel32.GetACP() : codePage);

	/// <summary>Whether <paramref name="text"/> would come back unchanged through this code page.</summary>
	private static bool Fits(Encoding ansi, string text) => ansi.GetString(ansi.GetBytes(text)) == text;

	/// <summary>Whether <paramref name="text"/> fits the code page Ashita reads the file with.</summary>
	/// <param name="codePage">The Windows code page, or <c>0</c> for the PC's own.</param>
	public static bool FitsCodePage(string text, int codePage = 0) => Fits(Ansi(codePage), text);

	/// <summary>How many bytes <paramref name="text"/> takes in a boot file's code page.</summary>
	public static int AnsiLength(string text, int codePage = 0) => Ansi(codePage).GetByteCount(text);

	public static AshitaIniFile Load(string path, int codePage = 0) => Parse(File.ReadAllBytes(path), codePage);

	public static AshitaIniFile Parse(byte[] data, int codePage = 0)
	{
		var ansi = Ansi(codePage);
		// Only an FF FE mark selects UTF-16 little endian. Anything else is read with the ANSI
		// code page.
		var utf16 = data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe;
		bool Is(int at, char n) => data[at] == n && (!utf16 || data[at + 1] == 0);
		var bom = !utf16 && data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf;
		var start = utf16 ? 2 : bom ? 3 : 0;

		var w = utf16 ? 2 : 1;
		var enc = utf16 ? Encoding.Unicode : ansi;
		var all = new List<Line>();
		var begin = start;

		void Keep(int end, string ending)
		{
			// The raw bytes leave out the line ending and any BOM. The ending is stored separately
			// and encoded again on write.
			var raw = data[begin..end];
			all.Add(new(enc.GetString(raw), ending, raw));
		}

		// Steps one code unit at a time. The bound stops a UTF-16 file with an odd trailing byte
		// from being read past its end.
		for (var i = start; i + w <= data.Length; i += w)
		{
			var cr = Is(i, '\r');
			if (!cr && !Is(i, '\n')) continue;
			// In UTF-16 a break counts only when its high byte is zero, so a 0x0D or 0x0A byte
			// inside another character's code unit doesn't split the line. A lone \r is a break of
			// its own.
			Keep(i, cr ? i + 2 * w <= data.Length && Is(i + w, '\n') ? "\r\n" : "\r" : "\n");
			if (cr && i + 2 * w <= data.Length && Is(i + w, '\n')) i += w;
			begin = i + w;
		}
		// Bytes after the last break become a line with an empty ending, so a file that doesn't
		// end in a newline still doesn't after saving.
		if (begin < data.Length) Keep(data.Length, "");
		return new(all, ansi, utf16, bom);
	}

	/// <summary>Makes a boot file from plain, non-Unicode text.</summary>
	/// <remarks>There is no file to preserve, so the result always gets written.</remarks>
	public static AshitaIniFile FromText(string text, int codePage = 0)
	{
		var ansi = Ansi(codePage);
		// Without this check GetBytes would quietly change the characters the code page can't
		// hold.
		if (!Fits(ansi, text)) throw new ArgumentException("The text has characters the ANSI code page can't hold.", nameof(text));
		var file = Parse(ansi.GetBytes(text), codePage);
		file.Changed = true;
		return file;
	}

	public byte[] ToBytes()
	{
		using var mem = new MemoryStream();
		// Encoding.Unicode.GetBytes writes no preamble, so the FF FE mark is put back by hand.
		if (IsUtf16) mem.Write([0xff, 0xfe]);
		// The raw bytes are written back untouched, so a line whose bytes the
		// code page doesn't round-trip stays as it was.
		foreach (var l in lines)
		{
			mem.Write(l.Raw ?? encoding.GetBytes(l.Text));
			// In UTF-16 each ending character takes two bytes, so "\r\n" is written as four.
			mem.Write(encoding.GetBytes(l.Ending));
		}
		return mem.ToArray();
	}

	public void Save(string path, bool backup = true)
	{
		var full = Path.GetFullPath(path);
		var name = Path.GetFileName(full);
		if (AshitaBootFiles.IsShippedExample(name))
			throw Shown.Mark<IOException>(new IOException(name + " is one of Ashita's example files. Duplicate it and change the copy instead."));
		var dir = Path.GetDirectoryName(full)!;
		// The folder above the file's own, or the file's own folder when it sits at a drive root.
		var secure = Path.GetDirectoryName(dir) ?? dir;
		// Where the file on disk holds a secret the new content no longer has,
		// an older generation of it can't outlive the write.
		SafeWrite.Replace(full, ToBytes(), secure, real =>
			File.Exists(real) && Parse(File.ReadAllBytes(real), ansi.CodePage).Secrets()
				.Except(Secrets()).Any() ? SafeWrite.Backup.DropOld
			: backup ? SafeWrite.Backup.Keep : SafeWrite.Backup.None, [dir, secure], false);
		Changed = false;
		utf8Bom = false;
	}

	private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private static bool IsSpace(char c) => Array.IndexOf(Space, c) >= 0;

	private enum Kind { Blank, Comment, Section, Key, Other }

	private readonly record struct Parsed(Kind Kind, string Name, int ValueStart, int ValueEnd);

	private static Parsed Classify(string text)
	{
		var span = text.AsSpan().TrimStart(Space);
		if (span.IsEmpty) return new(Kind.Blank, "", 0, 0);
		// Only ; starts a comment here. A line starting with # is classified like any other line.
		if (span[0] == ';') return new(Kind.Comment, "", 0, 0);
		if (span[0] == '[')
		{
			var end = span.IndexOf(']');
			return new(Kind.Section, (end < 0 ? span[1..] : span[1..end]).Trim(Space).ToString(), 0, 0);
		}
		var eq = text.IndexOf('=');
		if (eq < 0) return new(Kind.Other, "", 0, 0);

		var start = eq + 1;
		var stop = text.Length;
		while (start < stop && IsSpace(text[start])) start++;
		while (stop > start && IsSpace(text[stop - 1])) stop--;

		// Example: "  file =  a.dll  " gives the name "file" and the value "a.dll", with
		// ValueStart and ValueEnd pointing into the untrimmed text.
		return new(Kind.Key, text[..eq].Trim(Space), start, stop);
	}

	/// <summary>The setting a line would be read as, even where it's put out of use.</summary>
	/// <remarks>A scrubber has to find a disabled duplicate too, or deleting the live
	/// one lets the hidden one come back in its place.</remarks>
	private static (string Name, string Value)? KeyOf(string text)
	{
		var span = text.AsSpan().TrimStart(Space);
		if (span.IsEmpty || span[0] == '[') return null;
		// Leading ; and # are stripped, so ";; file = x" and "# file=x" both read as file. A live
		// line matches too.
		span = span.TrimStart([';', '#', ' ', '\t', '\v', '\f']);
		var eq = span.IndexOf('=');
		return eq < 0 ? null : (span[..eq].Trim(Space).ToString(), span[(eq + 1)..].Trim(Space).ToString());
	}

	private Parsed[] Scan() => lines.Select(l => Classify(l.Text)).ToArray();

	private static List<(int From, int To)> Blocks(Parsed[] p, string section)
	{
		var all = new List<(int, int)>();
		var open = -1;
		for (var i = 0; i < p.Length; i++)
			if (p[i].Kind == Kind.Section)
			{
				if (open >= 0) all.Add((open, i));
				// A header with another name closes the open block. Each block runs from its
				// header to the next header or to the end of the file.
				open = Same(p[i].Name, section) ? i : -1;
			}
		if (open >= 0) all.Add((open, p.Length));
		return all;
	}

	/// <summary>
	/// A section header can repeat. Get, Entries and Set look only at the first block with that
	/// name, while Remove covers all of them.
	/// </summary>
	private static (int From, int To)? First(Parsed[] p, string section)
	{
		var blocks = Blocks(p, section);
		return blocks is [var one, ..] ? one : null;
	}

	private string Value(int i, Parsed p) => lines[i].Text[p.ValueStart..p.ValueEnd];

	public string? Get(string section, string key)
	{
		var p = Scan();
		if (First(p, section) is not var (from, to)) return null;
		// A repeated setting is settled by Ashita's own rules: for a key that
		// can also come from the command line the first one counts, for the
		// rest the last one does.
		var answer = CliKeys.Any(k => Same(k.Section, section) && Same(k.Key, key));
		string? found = null;
		for (var i = from + 1; i < to; i++)
			if (p[i].Kind == Kind.Key && Same(p[i].Name, key))
			{
				found = Value(i, p[i]);
				// For a command-line key the loop stops at the first match. Otherwise it keeps
				// going, so the last match wins.
				if (answer) break;
			}
		return found;
	}

	public IReadOnlyList<(string Name, string Value)> Entries(string section)
	{
		var p = Scan();
		var list = new List<(string, string)>();
		if (First(p, section) is var (from, to))
			for (var i = from + 1; i < to; i++)
				if (p[i].Kind == Kind.Key) list.Add((p[i].Name, Value(i, p[i])));
		return list;
	}

	/// <summary>The name for a setting in an error message.</summary>
	private static string Label(string section, string key) =>
		Labels.FirstOrDefault(l => Same(l.Section, section) && Same(l.Key, key)).Label ?? "That setting";

	private static string TooLong(string section, string key) => $"{Label(section, key)} can't be this long, Ashita can't read that much.";

	public string? ValueProblem(string section, string key, string value)
	{
		var name = Label(section, key);
		// A line break in the value closes the line Ashita reads it from and the
		// rest of it becomes another setting. A control character isn't shown by
		// Windows, so the user never sees why a name has gone blank.
		if (value.Any(c => char.IsControl(c) && c != '\t')) return $"{name} can't have line breaks or control characters.";
		// Ashita trims both ends when it reads a line, so a space there is lost.
		if (value.Length > 0 && (IsSpace(value[0]) || IsSpace(value[value.Length - 1]))) return $"{name} can't start or end with a space.";
		// Ashita keeps the quotes a value is wrapped in, so the path it finds is
		// not the one that was typed.
		if (value.Length >= 2 && value[0] is '"' or '\'' && value[value.Length - 1] == value[0])
			return $"{name} can't be wrapped in quotes, Ashita would keep the quotes.";
		// Past a space a ; looks like a comment, but Ashita keeps it as part of
		// the value.
		if (value.Contains(" ;") || value.Contains("\t;")) return $"{name} can't have a ; after a space. It looks like a comment, but Ashita keeps it as part of the value.";
		// This check comes before the byte counts, so the lengths measured are those of text that
		// survives the code page.
		if (!Fits(ansi, value))
			return $"{name} can only use characters Ashita can read with this PC's language for non-Unicode programs.";
		var bytes = ansi.GetByteCount(value);
		// Settings with their own byte limits in Ashita.
		foreach (var (s, k, max) in Limits)
			if (Same(s, section) && Same(k, key) && bytes > max) return $"{name} can't be longer than {max} characters for Ashita.";
		// The 3 is the " = " that Set writes. Example: a key of 4 bytes and a value of 65528 bytes
		// make 65535, which is refused.
		if (ansi.GetByteCount(key) + 3 + bytes > MaxLine) return TooLong(section, key);
		return null;
	}

	private static void CheckName(string name, bool section)
	{
		// A ] would end a section header early, and an = would split a setting name. A leading ; #
		// or [ would make the line a comment, a disabled copy for Scrub and Secrets, or a header.
		if (name.Length == 0 || name != name.Trim(Space) || name.Any(char.IsControl) ||
			(section ? name.Contains(']') : name.Contains('=') || name[0] is ';' or '#' or '['))
			throw Shown.Mark<ArgumentException>(new ArgumentException($"\"{name}\" can't be used as a {(section ? "section" : "setting")} name in a boot configuration."));
	}

	/// <summary>Whether a setting holds a secret.</summary>
	private static bool Secret(string section, string key) => Same(key, "command") || Same(section, "ashita.polplugins.args");

	public void Set(string section, string key, string value)
	{
		CheckName(section, true);
		CheckName(key, false);
		if (ValueProblem(section, key, value) is { } problem) throw Shown.Mark<ArgumentException>(new ArgumentException(problem));
		// An ordinary setting is written verbatim, unquoted, with ' = '. A name
		// has to survive the code page Ashita reads the file with.
		if (!Fits(ansi, section + key)) throw Shown.Mark<ArgumentException>(new ArgumentException("That setting's name has characters Ashita can't read with this PC's language for non-Unicode programs."));

		var p = Scan();
		if (First(p, section) is not var (from, to))
		{
			var at = lines.Count;
			// Adds a blank line before the new section unless the file is empty or already ends
			// with one.
			if (at > 0 && p[^1].Kind != Kind.Blank) Insert(at++, "");
			// New sections and settings are written in lower case.
			Insert(at++, "[" + section.ToLowerInvariant() + "]");
			Insert(at, key.ToLowerInvariant() + " = " + value);
			return;
		}

		var matches = Enumerable.Range(from + 1, to - from - 1)
			.Where(i => p[i].Kind == Kind.Key && Same(p[i].Name, key)).ToList();

		if (matches.Count == 0)
		{
			// A setting that doesn't exist goes in right before a run of blank
			// lines at the end of the block.
			var at = to;
			while (at > from + 1 && p[at - 1].Kind == Kind.Blank) at--;
			Insert(at, key.ToLowerInvariant() + " = " + value);
			return;
		}

		// Only the value is swapped. Everything around it, and every comment,
		// is kept as it was. An empty value after " =" gets a space before the
		// new value.
		var raw = lines[matches[0]].Text;
		var at0 = raw[..p[matches[0]].ValueStart];
		if (p[matches[0]].ValueStart == p[matches[0]].ValueEnd && value.Length > 0 && at0.Length >= 2 && at0[^1] == '=' && IsSpace(at0[^2]))
			at0 += " ";
		var replacement = at0 + value + raw[p[matches[0]].ValueEnd..];
		// A line longer than Ashita reads is refused.
		if (ansi.GetByteCount(replacement) > MaxLine) throw Shown.Mark<ArgumentException>(new ArgumentException(TooLong(section, key)));
		// Replacing only on a real change keeps the original bytes of an identical line and leaves
		// Changed alone.
		if (replacement != raw) Replace(matches[0], replacement);

		// A later duplicate would override the value in Ashita, so it's
		// commented out. A secret's duplicate is removed, since a hidden copy
		// is as much of a leak as a live one.
		foreach (var i in matches.Skip(1).Reverse())
			if (Secret(section, key)) RemoveAt(i);
			else Replace(i, ";" + lines[i].Text);
	}

	/// <summary>Removes every line where <paramref name="key"/> sets anything.</summary>
	public int Remove(string section, string key)
	{
		var p = Scan();
		// Only live setting lines are removed, from every block with that name. Commented-out
		// copies stay, unlike in Scrub.
		var hit = Blocks(p, section).SelectMany(b => Enumerable.Range(b.From + 1, b.To - b.From - 1))
			.Where(i => p[i].Kind == Kind.Key && Same(p[i].Name, key)).ToList();
		foreach (var i in Enumerable.Reverse(hit)) RemoveAt(i);
		return hit.Count;
	}

	/// <summary>Removes every line that would be read as <paramref name="key"/>.</summary>
	/// <remarks>Commented-out copies go too, so removing the live line can't let a
	/// hidden one come back.</remarks>
	/// <param name="section">Only that block, or <see langword="null"/> for every block.</param>
	public int Scrub(string? section, string key)
	{
		var hit = LinesIn(section).Where(i => KeyOf(lines[i].Text) is var (name, _) && Same(name, key)).ToList();
		foreach (var i in Enumerable.Reverse(hit)) RemoveAt(i);
		return hit.Count;
	}

	/// <summary>Every line but section headers, in a block or in the whole file.</summary>
	private IEnumerable<int> LinesIn(string? section)
	{
		var p = Scan();
		// current stays null above the first header, so those lines are returned only when section
		// is null. Every block with a matching name is walked, not just the first.
		string? current = null;
		for (var i = 0; i < p.Length; i++)
		{
			if (p[i].Kind == Kind.Section) current = p[i].Name;
			else if (section == null || current != null && Same(current, section)) yield return i;
		}
	}

	/// <summary>Every secret this file holds anywhere, settled or hidden.</summary>
	/// <remarks>Disabled lines count too.</remarks>
	private HashSet<string> Secrets() => LinesIn(null)
		.Where(i => KeyOf(lines[i].Text) is var (name, _) && Same(name, "command"))
		.Concat(LinesIn("ashita.polplugins.args"))
		.Select(i => KeyOf(lines[i].Text)?.Value).OfType<string>().Where(v => v.Length > 0).ToHashSet();

	private void Replace(int i, string text)
	{
		lines[i].Text = text;
		// Clearing the raw bytes makes ToBytes encode the new text instead of the old bytes.
		lines[i].Raw = null;
		Changed = true;
	}

	private void RemoveAt(int i)
	{
		// Taking away a last line that had no ending also takes the ending off the line before it,
		// so "a\nb" without b becomes "a", not "a\n".
		if (i == lines.Count - 1 && i > 0 && lines[i].Ending.Length == 0) lines[i - 1].Ending = "";
		lines.RemoveAt(i);
		Changed = true;
	}

	private void Insert(int at, string text)
	{
		var added = new Line(text, newline, null);
		// Appending after a last line with no ending gives that line the newline and leaves the
		// new line without one. The file keeps ending the way it did.
		if (at == lines.Count && at > 0 && lines[at - 1].Ending.Length == 0) { lines[at - 1].Ending = newline; added.Ending = ""; }
		lines.Insert(at, added);
		Changed = true;
	}

	private sealed class Line
	{
		public string Text;
		public string Ending;
		public byte[]? Raw; // the exact bytes this line was read as; null once the line has been changed
		public Line(string text, string ending, byte[]? raw) { Text = text; Ending = ending; Raw = raw; }
	}
}
