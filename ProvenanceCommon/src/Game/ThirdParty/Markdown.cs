/*
 * Converts Markdown text into a MarkdownDoc of block nodes, leaving inline markup to
 * MarkdownInlines. Parse caps the input length, normalises characters, splits the text into lines
 * and lifts out link reference definitions. It then hands the lines to Blocks, which dispatches
 * each block start to a reader and recurses into quotes and list items with a depth counter. One
 * Budget, reached through the MarkdownInlines instance, is charged for blocks, code lines and
 * table cells at every level. Exceeding it throws TooMuchException, which Parse catches so the
 * top-level blocks finished so far are returned with the document marked incomplete.
 */
using System.Text;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>Small CommonMark block subset parser.</summary>
public static class Markdown
{
    /// <summary>
    /// Inputs longer than this are cut back to a line break within the first MaxChars characters,
    /// so no partial line is parsed, and the document is flagged incomplete.
    /// </summary>
    public const int MaxChars = 200_000;
    /// <summary>
    /// Total weight the shared Budget allows before the parse stops.
    /// </summary>
    internal const int MaxNodes = 20_000;
    /// <summary>
    /// Nesting limit for quotes and lists; at this depth quote and list markers no longer open
    /// nested blocks and fall through to the remaining readers, mostly paragraph text.
    /// </summary>
    internal const int MaxDepth = 8;
    /// <summary>
    /// A delimiter row with more cells than this is not a table, and its lines fall through to
    /// paragraph text.
    /// </summary>
    internal const int MaxColumns = 32;

    // One-pass read shape: ATX or underline headings, fenced/indented code, quotes, ordered and unordered lists plus thematic breaks, pipe tables, and paragraphs.
    public static MarkdownDoc Parse(string text)
    {
        var incomplete = text.Length > MaxChars;
        if (incomplete)
        {
            // LastIndexOf searches backwards from index MaxChars - 1, so the cut keeps whole lines
            // and drops the newline itself. With no usable line break the cut is at MaxChars, or
            // one less when that would separate a high surrogate from its low half.
            var lineEnd = text.LastIndexOf('\n', MaxChars - 1);
            text = text[..(lineEnd > 0 ? lineEnd : (char.IsHighSurrogate(text[MaxChars - 1]) ? MaxChars - 1 : MaxChars))];
        }
        // LinkNames must run before block parsing: it blanks definition lines in this list, and
        // its dictionary goes to the inline parser.
        var lines = Clean(text).Split('\n').ToList();
        var inlines = new MarkdownInlines(new Markdown.Budget(), LinkNames(lines));
        var blocks = new List<MdBlock>();
        try
        {
            // Blocks appends straight into this list, so top-level blocks finished before the
            // budget runs out survive the exception.
            Blocks(lines, 0, inlines, blocks);
        }
        catch (TooMuchException)
        {
            incomplete = true;
        }
        return new MarkdownDoc(blocks, incomplete);
    }

    /// <summary>Tabs become four spaces, bidi/format and other control characters are dropped; CRLF/CR/LS/PS become LF.</summary>
    private static string Clean(string text)
    {
        // CRLF pairs are collapsed before the loop; otherwise the CR would become its own newline
        // and add a blank line. Tabs expand to a fixed four spaces rather than to the next tab
        // stop, which is why Indent only counts spaces.
        var output = new StringBuilder(text.Length);
        var all = text.Replace("\r\n", "\n");
        for (var c = 0; c < all.Length; c++)
        {
            var ch = all[c];
            if (ch == '\t')
                output.Append("    ");
            else if (ch is >= '\u2066' and <= '\u2069' or >= '\u202A' and <= '\u202E' || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format)
                continue;
            else if (ch is '\r' or '\u2028' or '\u2029')
                output.Append('\n');
            else if (ch == '\n' || !char.IsControl(ch))
                output.Append(ch);
        }
        return output.ToString();
    }

    /// <summary>Collects link reference definitions outside fenced code and blanks their lines before block parsing.</summary>
    private static Dictionary<string, string> LinkNames(List<string> lines)
    {
        // Labels match case-insensitively, and TryAdd keeps the first definition when a label
        // repeats.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        FenceMark? fenceMark = null;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Lines inside a fenced block are never read as definitions; an unclosed fence hides
            // everything after it.
            if (fenceMark is { } fence)
            {
                if (Closes(line, fence))
                    fenceMark = null;
                continue;
            }
            if (Fence(line) is { } startedFence)
            {
                fenceMark = startedFence;
                continue;
            }
            var indent = Indent(line);
            // Needs a '[' within three spaces of indent and a later ']:' with at least one
            // character between them. The label is everything in between, so '[a]b]: /x' gives the
            // label 'a]b'.
            if (indent <= 3 && indent < line.Length && line[indent] == '[' && line.IndexOf("]:", indent, StringComparison.Ordinal) is { } split && split > indent + 1)
            {
                // The destination runs to the first space and loses angle brackets; the rest is
                // the title. Example: '[home]: </start> "Start"' gives url '/start' and title
                // '"Start"'.
                var destination = line[(split + 2)..].Trim();
                var end = destination.IndexOf(' ');
                var url = (end < 0 ? destination : destination[..end]).Trim('<', '>');
                var title = end < 0 ? "" : destination[end..].Trim();
                // The line is left for the block parser when the url is empty, or has neither '/'
                // nor '#' and MarkdownInlines.Web returns null for it. It is also left when a
                // title is one character or is not wrapped in matching double quotes, single
                // quotes or parentheses.
                if (url.Length == 0 || url.IndexOfAny(['/', '#']) < 0 && MarkdownInlines.Web(url) is null || title.Length == 1
                    || title.Length > 1 && !(title is ['"', .., '"'] || title is ['\'', .., '\''] || title is ['(', .., ')']))
                    continue;
                names.TryAdd(line[(indent + 1)..split].Trim(), url);
                // A blanked line acts as a blank separator for Blocks, so a definition between two
                // text lines splits them into two paragraphs.
                lines[i] = "";
            }
        }
        return names;
    }

    /// <summary>
    /// Reads one level of blocks in a fixed precedence: fence, ATX heading, thematic break, quote,
    /// list, indented code, table, paragraph. Each reader advances i past what it consumed. Quote
    /// and list readers call back into Blocks with depth + 1 on their de-prefixed lines.
    /// </summary>
    private static List<MdBlock> Blocks(List<string> lines, int depth, MarkdownInlines inlines, List<MdBlock>? into = null)
    {
        var blocks = into ?? [];
        var i = 0;
        while (i < lines.Count)
        {
            var line = lines[i];
            if (Blank(line))
            {
                i++;
                continue;
            }
            // Each block start costs one unit, so a document of many single-line blocks is bounded
            // too.
            inlines.Budget.Spend();
            if (Fence(line) is { } fence)
            {
                var code = new List<string>();
                var capped = false;
                i++;
                // The fence runs to a matching closing line or the end of input; content lines are
                // outdented by at most the opening fence's indent.
                for (; i < lines.Count && !Closes(lines[i], fence); i++)
                {
                    // TrySpend does not throw, so the lines gathered so far are still added as a
                    // code block before TooMuchException is raised.
                    if (capped = !inlines.Budget.TrySpend())
                        break;
                    code.Add(Outdent(lines[i], fence.Indent));
                }
                // Steps over the closing fence; for an unclosed fence this only moves i past the
                // end, which ends the outer loop.
                i++;
                blocks.Add(new MdCode(string.Join('\n', code)));
                if (capped)
                    throw new TooMuchException();
                continue;
            }
            // Headings are tested loosely here, so '#Title' at a block start is a heading even
            // though it cannot interrupt a paragraph.
            if (Heading(line, true) is { } heading)
            {
                blocks.Add(new MdHeading(heading.Level, inlines.Parse(heading.Text)));
                i++;
            }
            else if (Rule(line))
            {
                // Rules are tested before lists because ListItem would also accept '- - -' or '* *
                // *' as an item.
                blocks.Add(new MdRule());
                i++;
            }
            else if (depth < MaxDepth && Quoted(line))
            {
                // Only consecutive quoted lines join the quote; the first unquoted line ends it,
                // so quotes have no lazy continuation.
                var inner = new List<string>();
                for (; i < lines.Count && Quoted(lines[i]); i++)
                    inner.Add(Unquote(lines[i]));
                blocks.Add(new MdQuote(Blocks(inner, depth + 1, inlines)));
            }
            else if ((depth >= MaxDepth ? null : ListItem(line)) is { } list)
                blocks.Add(ListOf(lines, ref i, list, depth, inlines));
            else if (Indent(line) >= 4)
            {
                var code = new List<string>();
                var capped = false;
                // Blank lines inside indented code are kept so separated code runs stay one block.
                for (; i < lines.Count && (Indent(lines[i]) >= 4 || Blank(lines[i])); i++)
                {
                    if (capped = !inlines.Budget.TrySpend())
                        break;
                    code.Add(Outdent(lines[i], 4));
                }
                while (code.Count > 0 && Blank(code[^1]))
                    code.RemoveAt(code.Count - 1); // Trailing blank lines are not part of the code block.
                if (code.Count > 0)
                    blocks.Add(new MdCode(string.Join('\n', code)));
                if (capped)
                    throw new TooMuchException();
            }
            else if (TableColumns(lines, i) is { } columns && columns > 0)
                blocks.Add(Table(lines, ref i, columns, inlines));
            else
                blocks.Add(Paragraph(lines, ref i, depth, inlines));
        }
        return blocks;
    }

    /// <summary>
    /// Joins lines until a blank line or a line that Starts accepts. Leading spaces are dropped
    /// from every line, so an indented continuation line never starts code.
    /// </summary>
    private static MdBlock Paragraph(List<string> lines, ref int i, int depth, MarkdownInlines inlines)
    {
        var body = new StringBuilder(lines[i++].TrimStart());
        while (i < lines.Count && !Blank(lines[i]))
        {
            var line = lines[i];
            // The underline test runs before Starts, so '---' under text makes a level-2 heading
            // rather than a thematic break, and '===' makes a level-1 heading.
            if (Underline(line) is { } level)
            {
                i++;
                return new MdHeading(level, inlines.Parse(body.ToString().Trim()));
            }
            if (Starts(lines, i, depth)) break;
            body.Append('\n').Append(line.TrimStart());
            i++;
        }
        return new MdParagraph(inlines.Parse(body.ToString().TrimEnd()));
    }

    /// <summary>Lines that interrupt a paragraph; an empty list item or an ordered marker not starting at 1 cannot.</summary>
    private static bool Starts(List<string> lines, int i, int depth)
    {
        // Headings are tested strictly here, so a '#tag' line continues the paragraph. Example:
        // after paragraph text, '2. step' does not interrupt but '1. step' does.
        var line = lines[i];
        return Fence(line) is not null || Heading(line, false) is not null || Rule(line) || TableColumns(lines, i) > 0
            || depth < MaxDepth && (Quoted(line) || ListItem(line) is { Empty: false } item && (!item.Ordered || item.Start == 1));
    }

    /// <summary>
    /// Collects consecutive items of one kind, ordered or not; a thematic break or an item of the
    /// other kind ends the list. Each item's lines are cut at its content column and parsed one
    /// level deeper, so a marker indented to that column opens a nested list.
    /// </summary>
    private static MdBlock ListOf(List<string> lines, ref int i, ListMark first, int depth, MarkdownInlines inlines)
    {
        var entries = new List<IReadOnlyList<MdBlock>>();
        while (i < lines.Count && !Rule(lines[i]) && ListItem(lines[i]) is { } item && item.Ordered == first.Ordered)
        {
            inlines.Budget.Spend();
            // A bare marker has Content one past the line end, where slicing would fail, so its
            // first line is empty.
            var raw = new List<string> { item.Empty ? "" : lines[i][item.Content..] };
            i++;
            while (i < lines.Count)
            {
                var line = lines[i];
                if (Blank(line))
                {
                    // A blank line stays in the item only if the next non-blank line reaches the
                    // content column. The loop below then copies each skipped blank, and the final
                    // increment leaves i on that next line.
                    var next = i;
                    while (next < lines.Count && Blank(lines[next]))
                        next++;
                    if (next == lines.Count || Indent(lines[next]) < item.Content)
                        break;
                    while (i < next - 1)
                    {
                        raw.Add("");
                        i++;
                    }
                    raw.Add("");
                }
                else if (Indent(line) >= item.Content)
                    raw.Add(line[item.Content..]);
                else
                {
                    // Lazy continuation; a preceding blank line, a new list marker, or a block start ends the item.
                    if (Blank(raw[^1])) break;
                    // Any list marker ends the item here, even an empty one or an ordered one not
                    // starting at 1 that Starts would let through.
                    var marker = ListItem(line);
                    if (marker is not null || Starts(lines, i, depth)) break;
                    raw.Add(line.TrimStart());
                }
                i++;
            }
            entries.Add(Blocks(raw, depth + 1, inlines));
            // Blank lines between items are skipped, so blank-separated items stay in one list.
            while (i < lines.Count && Blank(lines[i]))
                i++;
        }
        return new MdList(first.Ordered ? first.Start : null, entries);
    }

    /// <summary>
    /// Each row has exactly columns cells: missing cells become empty and surplus cells are
    /// dropped, at two budget units per cell. The delimiter row after the header is skipped. Body
    /// rows run until a blank line, fence, strict heading or quote, and need not contain a pipe.
    /// </summary>
    private static MdBlock Table(List<string> lines, ref int i, int columns, MarkdownInlines inlines)
    {
        List<IReadOnlyList<MdInline>> Row(string line)
        {
            var cells = Cells(line);
            var row = new List<IReadOnlyList<MdInline>>();
            for (var column = 0; column < columns; column++)
            {
                inlines.Budget.Spend(2);
                row.Add(inlines.Parse(column < cells.Count ? cells[column] : ""));
            }
            return row;
        }
        var head = Row(lines[i]);
        var body = new List<IReadOnlyList<IReadOnlyList<MdInline>>>();
        i += 2;
        while (i < lines.Count && !Blank(lines[i]) && Fence(lines[i]) is null && Heading(lines[i], false) is null && !Quoted(lines[i]))
        {
            body.Add(Row(lines[i]));
            i++;
        }
        return new MdTable(head, body);
    }

    // Mis-typed delimiters are ordinary paragraph text, not corrupt data or a lost block.
    private static int TableColumns(List<string> lines, int i)
    {
        // Example: '| a | b |' over '|---|:-:|' gives two columns; the same header over '|---|'
        // gives zero because the cell counts differ.
        if (i + 1 >= lines.Count || !lines[i].Contains('|') || !lines[i + 1].Contains('|') || !lines[i + 1].Contains('-'))
            return 0;
        var delimiter = Cells(lines[i + 1]);
        if (delimiter.Count > MaxColumns || !delimiter.All(DashCell) || Cells(lines[i]).Count != delimiter.Count)
            return 0;
        return delimiter.Count;
    }

    // A delimiter cell is a run of dashes with optional alignment colons at either end.
    private static bool DashCell(string cell)
    {
        // Example: ':-:' and '---:' pass, while ':' and '::' fail because nothing remains after
        // the colons are stripped.
        var text = cell.AsSpan();
        if (text.StartsWith(":"))
            text = text[1..];
        if (text.EndsWith(":"))
            text = text[..^1];
        return text.Length > 0 && !text.ContainsAnyExcept('-');
    }

    private static List<string> Cells(string line)
    {
        // One leading pipe and one unescaped trailing pipe are borders, and the rest splits on
        // pipes. Example: '| a | b \| c |' gives 'a' and 'b | c'. Other backslashes stay in the
        // text, and a line without pipes yields one cell.
        var text = line.Trim();
        if (text.StartsWith('|')) text = text[1..];
        if (text.EndsWith('|') && !text.EndsWith("\\|", StringComparison.Ordinal)) text = text[..^1];
        var cells = new List<string>();
        var current = new StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\\' && index + 1 < text.Length && text[index + 1] == '|')
                current.Append(text[index += 1]); // The backslash is removed and the pipe remains cell data.
            else if (text[index] == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else current.Append(text[index]);
        }
        cells.Add(current.ToString().Trim());
        return cells;
    }


    /// <summary>
    /// Counts leading spaces only; Clean has already turned tabs into spaces.
    /// </summary>
    private static int Indent(string line)
    {
        var spaces = 0;
        while (spaces < line.Length && line[spaces] == ' ')
            spaces++;
        return spaces;
    }

    private static bool Blank(string line) => line.AsSpan().Trim().IsEmpty;
    /// <summary>
    /// Removes up to by leading spaces, fewer when the line is less indented, so no content is cut.
    /// </summary>
    private static string Outdent(string line, int by) => line[Math.Min(Indent(line), by)..];

    /// <summary>
    /// Opening fence data: Closes matches Mark and Count, and fenced content is outdented by
    /// Indent.
    /// </summary>
    private readonly record struct FenceMark(char Mark, int Count, int Indent);

    private static FenceMark? Fence(string line)
    {
        // Needs three or more backticks or tildes after at most three spaces. A backtick run
        // followed later by another backtick is rejected, so '```x```' is ordinary text; tilde
        // fences have no such rule.
        var indent = Indent(line);
        if (indent > 3 || indent >= line.Length || line[indent] is not ('`' or '~'))
            return null;
        var mark = indent;
        while (mark < line.Length && line[mark] == line[indent])
            mark++;
        return mark - indent < 3 || line[indent] == '`' && line.IndexOf('`', mark) >= 0 ? null : new FenceMark(line[indent], mark - indent, indent);
    }

    private static bool Closes(string line, FenceMark fence)
    {
        // A closing line needs the opener's mark character, at least as many marks and only
        // whitespace after them, so '~~~' never closes a backtick fence.
        var indent = Indent(line);
        var mark = indent;
        while (mark < line.Length && line[mark] == fence.Mark)
            mark++;
        return indent <= 3 && mark - indent >= fence.Count && Blank(line[mark..]);
    }

    /// <summary>ATX heading predicate; body markup is parsed only after the block tree exists. Without a space after the hashes a heading counts only when loose.</summary>
    private static (int Level, string Text)? Heading(string line, bool loose)
    {
        // Examples: '## Title ##' gives level 2 'Title'; '# C#' keeps 'C#' because the hash
        // follows a letter; '#######' is not a heading; loose '#Title#' gives 'Title', since
        // without a gap closing hashes are stripped.
        var indent = Indent(line);
        var mark = indent;
        while (mark < line.Length && line[mark] == '#')
            mark++;
        var level = mark - indent;
        if (indent > 3 || level is 0 or > 6)
            return null;
        var gap = mark == line.Length || line[mark] == ' ';
        if (!gap && !loose)
            return null;
        var body = line[mark..].Trim();
        var end = body.Length;
        while (end > 0 && body[end - 1] == '#')
            end--;
        if (end < body.Length && (end == 0 || body[end - 1] == ' ' || !gap))
            body = body[..end].TrimEnd(); // Closing hashes are stripped when preceded by a space or when nothing else remains.
        return (level, body);
    }

    /// <summary>Setext underline: a run of '=' gives level 1, a run of '-' gives level 2.</summary>
    private static int? Underline(string line)
    {
        // Trailing spaces are trimmed but inner ones are not allowed, so '- -' is not an
        // underline, while a single '-' or '=' is enough.
        var text = line.AsSpan().Trim();
        return Indent(line) <= 3 && text.Length > 0 && text[0] is '-' or '=' && !text.ContainsAnyExcept(text[0]) ? text[0] == '=' ? 1 : 2 : null;
    }

    /// <summary>Thematic breaks need at least three marks of one rule character in the allowed indent.</summary>
    private static bool Rule(string line)
    {
        // Spaces may separate the marks, but any other character fails the test. Example: '- - -'
        // and '***' pass, '--' and '-- a' fail.
        var indent = Indent(line);
        if (indent > 3 || indent >= line.Length || line[indent] is not ('*' or '-' or '_'))
            return false;
        var marks = 0;
        for (var i = indent; i < line.Length; i++)
        {
            if (line[i] == line[indent]) marks++;
            else if (line[i] != ' ') return false;
        }
        return marks >= 3;
    }

    /// <summary>A blockquote marker starts a nested document; the following space is not content.</summary>
    private static bool Quoted(string line)
    {
        var indent = Indent(line);
        return indent <= 3 && indent < line.Length && line[indent] == '>';
    }

    private static string Unquote(string line)
    {
        // Drops the '>' and at most one following space. Example: '>  a' gives ' a', keeping the
        // second space as content.
        var i = Indent(line) + 1;
        return i >= line.Length || line[i] != ' ' ? line[i..] : line[(i + 1)..];
    }

    /// <summary>
    /// Content is the column where item text starts and continuation lines must reach; Empty marks
    /// an item with nothing after its marker.
    /// </summary>
    private readonly record struct ListMark(bool Ordered, int Start, int Content, bool Empty);

    /// <summary>List bullets and ordered delimiters, including one-to-nine digit ordered starts; content columns preserve nesting on continuation.</summary>
    private static ListMark? ListItem(string line)
    {
        // Examples: '- foo' gives Content 2; '10. x' gives ordered start 10 and Content 4. '1.'
        // followed by five spaces and 'code' gives Content 3, leaving four spaces so the text
        // reads as indented code. '-foo' and '1.5' are not items.
        var indent = Indent(line);
        if (indent > 3 || indent >= line.Length)
            return null;
        int i = indent, start = 1;
        bool ordered = false;
        if (line[i] is '-' or '+' or '*')
            i++;
        else
        {
            // At most nine digits are read, so the start fits in an int; a tenth digit leaves no
            // delimiter and the line is not an item.
            while (i < line.Length && i - indent < 9 && char.IsAsciiDigit(line[i]))
                i++;
            if (i == indent || i >= line.Length || line[i] is not (')' or '.'))
                return null;
            start = int.Parse(line.AsSpan(indent, i - indent), System.Globalization.CultureInfo.InvariantCulture);
            ordered = true;
            i++;
        }
        if (i == line.Length)
            return new ListMark(ordered, start, i + 1, true);
        if (line[i] != ' ')
            return null;
        var after = 0;
        while (i + after < line.Length && line[i + after] == ' ')
            after++;
        var blank = i + after == line.Length;
        return new ListMark(ordered, start, i + (blank || after > 4 ? 1 : after), blank);
    }

    /// <summary>
    /// Raised when the budget is exhausted; Parse catches it and flags the document incomplete.
    /// </summary>
    internal sealed class TooMuchException : Exception;

    /// <summary>
    /// A running total shared by one parse. Spend adds first and then checks, so the total can pass
    /// MaxNodes by the weight: at 19,999, Spend(2) reaches 20,001 and throws. TrySpend never throws
    /// and refuses once the total reaches MaxNodes, letting code readers keep their partial block.
    /// </summary>
    internal sealed class Budget
    {
        private int _nodes;

        public void Spend(int weight = 1)
        {
            if ((_nodes += weight) > MaxNodes)
                throw new TooMuchException();
        }

        public bool TrySpend()
        {
            if (_nodes >= MaxNodes)
                return false;
            _nodes++;
            return true;
        }
    }
}
