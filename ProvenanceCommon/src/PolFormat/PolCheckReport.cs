using System.Globalization;
using System.Linq;

namespace Provenance.Common.PolFormat;

/// <summary>One function of an older build, where it now lies, and whether the seal stands without it.</summary>
/// <param name="Status"><c>same</c>, <c>moved</c>, or <c>notfound</c>.</param>
/// <param name="Module">The module the manifest names the function in.</param>
/// <param name="Old">The offset in the old build.</param>
/// <param name="New">The one found, when there is one.</param>
/// <param name="Required">The manifest names the function a probe of the build cannot run without.</param>
/// <param name="Name">The function, as the manifest names it.</param>
/// <param name="Notes">The further terms the entry line carries after the name; empty when there are none.</param>
public sealed record PolCheckEntry(
    string Status, string Module, int Old, int? New, bool Required, string Name, string[] Notes);

/// <summary>The report <c>tools/pol-check.exe</c> writes about a build that is not the one the manifest was cut against.</summary>
/// <param name="Modules">The file a module name in the manifest loads, keyed by its module name.</param>
/// <param name="Entries">Every function the manifest names, in the manifest's order.</param>
/// <param name="Summaries">Each module's tally by <see cref="PolCheckEntry.Status"/>.</param>
/// <param name="Result"><c>match</c>, <c>seal</c>, <c>drift</c>, <c>required</c>, <c>environment</c>, or <c>usage</c>.</param>
/// <param name="RequiredNotFound">The number the result line carries after the result.</param>
public sealed record PolCheckReport(
    IReadOnlyDictionary<string, string> Modules,
    IReadOnlyList<PolCheckEntry> Entries,
    IReadOnlyDictionary<string, int[]> Summaries,
    string Result,
    int RequiredNotFound)
{
    /// <summary>The report's text, as the checker writes it, lines ending in a LF.</summary>
    /// <param name="text">The text.</param>
    /// <exception cref="FormatException">The text holds no report.</exception>
    public static PolCheckReport Parse(string text)
    {
        var modules = new Dictionary<string, string>();
        var entries = new List<PolCheckEntry>();
        var summaries = new Dictionary<string, int[]>();
        var result = "";
        var code = -1;
        var seen = false;
        // Blank lines are skipped. A line holding only CR splits to an empty tag and matches no
        // case.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is capped at six so an entry's sixth field keeps its spaces, names and
            // notes together.
            var fields = line.TrimEnd('\r').Split(' ', 6);
            switch (fields[0])
            {
                case "pol-check":
                    // Only exactly "pol-check 1" counts, and a later pol-check line with another
                    // version clears it again.
                    seen = fields is [_, "1"];
                    break;

                case "module":
                    // A repeated module name keeps its last file.
                    modules[fields[1]] = fields[2];
                    break;

                case "same" or "moved" or "notfound":
                    if (fields.Length < 6)
                        throw new FormatException("a short entry line: " + line);
                    // "f | a | b" gives the name "f" and the notes ["a","b"]. Without " | ", the
                    // notes are empty.
                    var names = fields[5].Split(" | ");
                    entries.Add(new PolCheckEntry(fields[0], fields[1], Offset(fields[2]),
                        fields[3] == "-" ? null : Offset(fields[3]), fields[4] == "required", names[0], names[1..]));
                    break;

                case "summary":
                    summaries[fields[1]] = fields.Skip(2)
                        .Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    break;

                case "result":
                    result = fields[1];
                    // The count after the result becomes RequiredNotFound.
                    code = int.Parse(fields[2], CultureInfo.InvariantCulture);
                    break;
            }
        }
        // Both lines are required, so output that was cut short is rejected rather than returned
        // partial.
        if (!seen || result == "")
            throw new FormatException("the report has no 'pol-check 1' line or no result line, so it was cut short");
        return new PolCheckReport(modules, entries, summaries, result, code);

        // Offsets are hex with an optional leading '+', so "+1a2b" reads as 6699.
        static int Offset(string s) => int.Parse(s.TrimStart('+'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
