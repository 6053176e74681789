using System.Text;
using System.Text.RegularExpressions;

namespace Provenance.Common.Patcher;

/// <summary>One file in a patch list, with the block it was listed in and its entry lines.</summary>
public sealed record PatchFile(string Name, BlockAttribute Attribute, IReadOnlyList<PatchLine> Lines)
{
    /// <summary>
    /// Throws on an empty list; Parse never yields a file without lines, but a PatchFile built
    /// elsewhere can.
    /// </summary>
    public PatchLine Last => Lines [^1];
}

/// <summary>The list file a viewer builds its patch view from, and the one it writes after an update.</summary>
public static class PatchFileList
{
    /// <summary>The __xxx__ tag marker in a file's name.</summary>
    static readonly Regex MarkerRx = new(@"__([A-Za-z0-9]{3})__", RegexOptions.CultureInvariant);

    /// <summary>One entry line: the name, four signed fields and an optional second size.</summary>
    static readonly Regex LineRx = new(
        @"^(\S+) (-?\d+) (-?\d+) (-?\d+) (.+?\.slc) (\d+)(?: (.+?\.olc) (\d+))?\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    ///   Reads a list file into the files that belong to this channel: a file whose name carries a tag is kept only
    ///   if the tag matches, with the tag stripped, and a file of another tag is dropped with everything in it.
    /// </summary>
    public static List<PatchFile> Parse(string text, string tagFilter)
    {
        List<PatchFile> files = [];
        BlockAttribute block = BlockAttribute.None;
        string? name = null;
        List<PatchLine>? lines = null;

        foreach (string raw in text.Split('\n'))
        {
            // Splitting on '\n' and dropping '\r' reads LF and CRLF text alike.
            string line = raw.TrimEnd('\r').Trim();
            if (line.Length is 0) continue;

            // Inside a file block: either its closing brace or an entry line.
            if (name is not null)
            {
                // Closing a file leaves the enclosing block open, so the next file in the same
                // block keeps its attribute.
                if (line is "}")
                {
                    // A file with no entry lines, or one tagged for another channel, is dropped
                    // here along with all its lines.
                    if (lines!.Count > 0 && Filter(name, tagFilter) is { } kept)
                        files.Add(new PatchFile(kept, block, lines));
                    name = null;
                }
                else
                {
                    Match row = LineRx.Match(line);
                    // Inside a file, a "file ... {" header is not recognised either and fails
                    // here.
                    if (!row.Success) throw new InvalidDataException($"patch.cfg: unreadable line in {name}: {line}");
                    try
                    {
                        // FileSig takes the third, fourth and then the first number, so "a 10 20
                        // 30 b.slc 5" gives FileSig(20, 30, 10). With no .olc part, the name is
                        // null and its size 0.
                        lines!.Add(new PatchLine(
                            row.Groups [1].Value, new FileSig(
                                int.Parse(row.Groups [3].Value), int.Parse(row.Groups [4].Value), long.Parse(row.Groups [2].Value)), row.Groups [5].Value,
                            long.Parse(row.Groups [6].Value), row.Groups [7].Success ? row.Groups [7].Value : null,
                            row.Groups [8].Success ? long.Parse(row.Groups [8].Value) : 0));
                    }
                    catch (Exception ex) when (ex is FormatException or OverflowException)
                    {
                        // The pattern admits only digits, so this is a value too large for int or
                        // long, reported like any other bad line.
                        throw new InvalidDataException($"patch.cfg: unreadable number in {name}: {line}", ex);
                    }
                }
            }

            // Outside a file block: a file's header or one of the blocks holding them.
            else if (line.StartsWith("file ", StringComparison.OrdinalIgnoreCase) && line.EndsWith('{'))
            {
                // "file data.dat {" gives "data.dat".
                name = line [5..^1].Trim();
                lines = [];
            }
            else if (line is "}")
                block = BlockAttribute.None;
            else if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
                break;
            else if (line.EndsWith('{'))
                block = line [..^1].Trim().ToLowerInvariant() switch
                {
                    "reset" => BlockAttribute.Reset,
                    "reset2" => BlockAttribute.Reset2,
                    "option" => BlockAttribute.Option,
                    "select" => BlockAttribute.Select,
                    _ => throw new InvalidDataException($"patch.cfg: unknown block {line}"),
                };
        }
        // A file block still open when the text runs out is never added.
        return files;
    }

    static string? Filter(string name, string tagFilter)
    {
        Match marker = MarkerRx.Match(name);
        if (!marker.Success) return name;
        // Only the first marker is matched and removed, and the tag compare is case-sensitive:
        // "__W20__a.dat" with "W20" gives "a.dat", with "W2U" null.
        return marker.Groups [1].Value.Equals(tagFilter, StringComparison.Ordinal) ? MarkerRx.Replace(name, "", 1) : null;
    }

    /// <summary>The patch files as the viewer writes them: the same blocks, names and lines.</summary>
    public static string Write(IEnumerable<PatchFile> files)
    {
        StringBuilder text = new("\n");
        foreach ((string name, BlockAttribute attribute, IReadOnlyList<PatchLine> lines) in files)
        {
            // Each file gets its own block, even when several shared one; Parse lowercases block
            // names, so "Reset" reads back as Reset.
            string? block = attribute is BlockAttribute.None ? null : attribute.ToString();
            if (block is not null) text.Append(block).Append(" {\n");
            text.Append("file ").Append(name).Append(" {\n");
            // Each line is written in PatchLine's string form, which has to match LineRx for Parse
            // to read the file back.
            foreach (PatchLine row in lines) text.Append(row).Append('\n');
            text.Append("}\n");
            if (block is not null) text.Append("}\n");
            text.Append('\n');
        }
        // Names are written with any tag already stripped, so a re-read keeps them under every
        // filter.
        return text.Append("end\n\n").ToString();
    }
}
