using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

// The inline grammar the block parser sits on top of: emphasis, code spans, links,
// autolinks, entities and breaks. Emphasis runs pair by their flanking neighbours
// and by last-in-first-out stacking; crossing runs surface as plain text.
namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// One instance serves a whole document, so every Parse charges the same budget and resolves
/// references against the same definitions.
/// </summary>
internal sealed class MarkdownInlines(Markdown.Budget budget, Dictionary<string, string> linkNames)
{
    private const int MaxOpen = 16;
    private const int MaxLink = 2048;
    private const int MaxTitle = 1000;

    public Markdown.Budget Budget { get; } = budget;
    private Dictionary<string, string> LinkNames { get; } = linkNames;

    /// <summary>
    /// Each call gets a fresh Run, so open marks, labels and unclosed backtick lengths never carry
    /// from one paragraph to the next.
    /// </summary>
    public List<MdInline> Parse(string text) => new Run(this, text).Read();

    // Only a real web link may become a button: http or https with a host and no
    // user info - `file:` would become an action nobody asked for.
    internal static Uri? Web(string target) =>
        target.Length <= MaxLink && Uri.TryCreate(target, UriKind.Absolute, out var web)
        && web.Scheme is "https" or "http" && web.Host.Length > 0 && web.UserInfo.Length == 0
            ? web : null;

    /// <summary>A flanking run still open when its inline ran out.</summary>
    private sealed class Open
    {
        /// <summary>The first node this run wrote - a close needs it for its content.</summary>
        public int At;

        /// <summary>The marks this run still owns; a closer takes one or two of them.</summary>
        public int Count;

        /// <summary>Where the label's text starts in the line.</summary>
        public int Source;

        public char Mark;

        /// <summary>A `!`, so the label it closes around is its description and never a link.</summary>
        public bool Image;
    }

    /// <summary>
    /// One left-to-right pass. A closer or `]` rewrites _nodes in place, and every Open.At is an
    /// index into that list.
    /// </summary>
    private sealed class Run(MarkdownInlines owner, string text)
    {
        private readonly MarkdownInlines owner = owner;
        private readonly string text = text;
        private readonly List<MdInline> _nodes = [];
        private readonly StringBuilder _pending = new();
        // The `*`/`_` runs still open - a later matching run closes the newest one.
        private readonly List<Open> _marks = [];
        // The `[`/`![` labels still open, which close a link unless a `[` came between.
        private readonly List<Open> _brackets = [];
        // Backticks left unclosed - one scan per run length, not one per backtick.
        private readonly HashSet<int> _unclosed = [];
        private int _i;

        public List<MdInline> Read()
        {
            while (_i < text.Length)
            {
                var c = text[_i];
                if (c == '\\') Escape();
                else if (c == '`') Code();
                else if (c == '\n') NewLine();
                else if (c is '*' or '_') Marks(c);
                else if (c == '[' || (c == '!' && At(_i + 1) == '[')) Bracket(c == '!');
                else if (c == ']') CloseBracket();
                else if (c == '<') AngleLink();
                else if (c == '&') Entity();
                // A bare web address becomes a link where a word starts.
                else if (c is 'h' or 'H' && !char.IsLetterOrDigit(At(_i - 1)) && BareLink()) { }
                else Take(1);
            }
            Flush();
            return Tidy(_nodes);
        }

        /// <summary>
        /// Outside the text reads as a space, so the start and end of a line count as whitespace
        /// for flanking and word starts.
        /// </summary>
        private char At(int i) => i < 0 || i >= text.Length ? ' ' : text[i];

        private void Take(int count)
        {
            _pending.Append(text, _i, count);
            _i += count;
        }

        /// <summary>Turn buffered words into one text node, so a following link splits them in two.</summary>
        private void Flush()
        {
            if (_pending.Length == 0) return;
            Add(new MdText(_pending.ToString()));
            _pending.Clear();
        }

        private void Add(MdInline node)
        {
            // Every inline spends from the document's budget; a link counts for
            // more than a plain node.
            owner.Budget.Spend(node is MdLink ? 8 : 1);
            _nodes.Add(node);
        }

        // `\*` stays the asterisk it was written, not an emphasis mark. `\` before
        // a letter stays literal; `\` before a newline is a hard break.
        private void Escape()
        {
            var next = At(_i + 1);
            if (next == '\n' && _i + 1 < text.Length)
            {
                Flush();
                Add(new MdBreak());
                _i += 2;
            }
            else if (_i + 1 < text.Length && (char.IsPunctuation(next) || char.IsSymbol(next)) && next < 128)
            {
                // Only ASCII punctuation and symbols are escapable; before anything else the
                // backslash stays in the text.
                _pending.Append(next);
                _i += 2;
            }
            else Take(1);
        }

        // Two or more trailing spaces make a hard break; otherwise the newline is a
        // soft break and renders as one space.
        private void NewLine()
        {
            var trailing = 0;
            while (trailing < _pending.Length && _pending[_pending.Length - 1 - trailing] == ' ') trailing++;
            // Trailing spaces are dropped for both kinds of break. Only spaces still buffered
            // count, not ones before a node already flushed.
            _pending.Length -= trailing;
            if (trailing >= 2)
            {
                Flush();
                Add(new MdBreak());
            }
            else _pending.Append(' ');
            _i++;
        }

        private int RunLength(int from, char mark)
        {
            var end = from;
            while (end < text.Length && text[end] == mark) end++;
            return end - from;
        }

        // A backtick string closes only at one of the same length; a length with no
        // closer is remembered and stays plain text.
        private void Code()
        {
            var ticks = RunLength(_i, '`');
            var from = _i + ticks;
            var end = -1;
            // A length already known to have no closer is not scanned again, so many lone
            // backticks of one length cost a single scan.
            for (var i = from; end < 0 && !_unclosed.Contains(ticks) && i < text.Length; i++)
            {
                if (text[i] != '`') continue;
                var run = RunLength(i, '`');
                // A run of another length is skipped whole, so a single backtick inside a
                // double-backtick span is content.
                if (run == ticks) end = i;
                else i += run - 1;
            }
            if (end < 0)
            {
                _unclosed.Add(ticks);
                // The whole run is consumed, so its tail is not reread as a shorter opener.
                Take(ticks);
                return;
            }
            var s = text[from..end].Replace('\n', ' ');
            // One space comes off each end only when both ends are spaces and something else is
            // inside: "`` `a` ``" gives "`a`". An all-space span is kept.
            if (s is [' ', .., ' '] && s.AsSpan().ContainsAnyExcept(' ')) s = s[1..^1];
            Flush();
            Add(new MdCodeSpan(s));
            _i = end + ticks;
        }

        // A run opens or closes by what flanks it. A closer pairs with the newest
        // opener of the same mark, and only its width - 2 or 1 - comes off either run.
        // Whatever is left of it is an opener in its own right for a run after it.
        private void Marks(char mark)
        {
            var length = RunLength(_i, mark);
            // A run of four or more marks is left as written.
            if (length > 3)
            {
                Take(length);
                return;
            }
            // A word's `_`s are its underscores; `*` opens and closes anywhere.
            var before = char.IsWhiteSpace(At(_i - 1));
            var after = char.IsWhiteSpace(At(_i + length));
            var punctBefore = char.IsPunctuation(At(_i - 1)) || char.IsSymbol(At(_i - 1));
            var punctAfter = char.IsPunctuation(At(_i + length)) || char.IsSymbol(At(_i + length));
            // A `_` run that is both left- and right-flanking opens only after punctuation and
            // closes only before it, so snake_case stays plain.
            var openLeft = !after && (!punctAfter || before || punctBefore);
            var openRight = !before && (!punctBefore || after || punctAfter);
            var opener = openLeft && (mark == '*' || !openRight || punctBefore);
            var closer = openRight && (mark == '*' || !openLeft || punctAfter);
            _i += length;
            Flush();
            while (closer && length > 0)
            {
                var match = _marks.FindLastIndex(m => m.Mark == mark);
                if (match < 0) break;
                var open = _marks[match];
                // `***a***` closes twice. Width 2 leaves one mark on each side, then width 1 wraps
                // the bold, giving italic around bold.
                var width = open.Count >= 2 && length >= 2 ? 2 : 1;
                var inner = Cut(open.At + 1);
                // Runs opened after the matched one cross this span, and dropping them leaves
                // their marks as plain text.
                _marks.RemoveRange(match + 1, _marks.Count - match - 1);
                // Labels opened inside the span end with it.
                _brackets.RemoveAll(b => b.At > open.At);
                open.Count -= width;
                length -= width;
                // An emptied opener stays as an empty text node so the next loop can still cut
                // after it; Tidy drops it.
                _nodes[open.At] = new MdText(new string(mark, open.Count));
                if (open.Count == 0) _marks.RemoveAt(match);
                Add(new MdStyle(width == 2, inner));
            }
            if (length == 0) return;
            // Past 16 open runs the marks are still written but can never close. At is the index
            // of the text node added next.
            if (opener && _marks.Count < 16) _marks.Add(new Open { At = _nodes.Count, Count = length, Mark = mark });
            Add(new MdText(new string(mark, length)));
        }

        /// <summary>The nodes an opening mark wrapped, taken out of the line.</summary>
        private List<MdInline> Cut(int from)
        {
            var inner = _nodes.GetRange(from, _nodes.Count - from);
            _nodes.RemoveRange(from, inner.Count);
            return Tidy(inner);
        }

        // `[` opens a link label, `![` an image's description.
        private void Bracket(bool image)
        {
            var width = image ? 2 : 1;
            // The labels still open are bounded too - past the limit the bracket
            // is plain text.
            if (_brackets.Count >= 16)
            {
                Take(width);
                return;
            }
            Flush();
            // Source is where the label's own words start, used when the label text is its
            // reference name.
            _brackets.Add(new Open { At = _nodes.Count, Source = _i + width, Image = image });
            // The bracket is written as text first, so a label that never closes keeps its `[`.
            Add(new MdText(text.Substring(_i, width)));
            _i += width;
        }

        private void CloseBracket()
        {
            var open = _brackets.Count == 0 ? null : _brackets[^1];
            // The newest label is dropped even when no target follows, so the next `]` pairs with
            // the label before it.
            if (open is not null) _brackets.RemoveAt(_brackets.Count - 1);
            // A `]` with no label open, or with no target after it, is plain text.
            if (open is null || Target(open) is not (var target, var close))
            {
                Take(1);
                return;
            }
            Flush();
            // Outermost link wins: a link inside a link is spent and its plain
            // words become this one's.
            var label = Unlinked(Cut(open.At + 1));
            // The opening bracket node, `!` included, goes with the label.
            _nodes.RemoveAt(open.At);
            // Runs opened inside the label end with it.
            _marks.RemoveAll(m => m.At >= open.At);
            _i = close;

            var website = Web(target);
            // An image keeps only its description words, never a link.
            var plain = open.Image ? Plain(label) : default;
            List<MdInline> imageWords = plain is { Length: > 0 } ? [new MdText(plain)] : [];
            label = open.Image
                ? imageWords
                : label.Count == 0 && website is not null ? [new MdText(target)] : label;
            // A target that is not a web address keeps only the label's words, and the brackets
            // and target are consumed: `[a](file:x)` renders as "a".
            if (website is null || open.Image || label.Count == 0) foreach (var node in label) Add(node);
            else Add(new MdLink(label, website));
        }

        /// <summary>
        /// The target a label closes with - an inline `(...)`, or a name looked up
        /// among the `[x]: url` definitions: the label itself, or the name in a
        /// following `[x]`.
        /// </summary>
        private (string Target, int Next)? Target(Open open)
        {
            var target = _i + 1;
            if (At(target) == '(' && target < text.Length) return Inline(target);
            var words = text[open.Source.._i];
            var next = target;
            // `[x][y]` looks up y, and `[x][]` (close is 1) keeps x. The search for `]` covers at
            // most 1000 characters. On a failed lookup the following `[...]` is read later as its
            // own label.
            if (At(target) == '[' && target < text.Length)
            {
                var close = text.AsSpan(target, Math.Min(1000, text.Length - target)).IndexOf(']');
                if (close < 0) return null;
                if (close > 1) words = text[(target + 1) .. (target + close)];
                next = target + close + 1;
            }
            // A bare `[x]` resumes straight after its `]`.
            return owner.LinkNames.TryGetValue(words.Trim(), out var named) ? (named, next) : null;
        }

        /// <summary>The `(...)` straight after a label: a destination and an optional title.</summary>
        private (string Target, int Next)? Inline(int open)
        {
            var start = Skip(open + 1);
            string target;
            if (At(start) == '<')
            {
                // An angle destination must close within 2048 characters and on the same line.
                var close = text.AsSpan(start, Math.Min(2048, text.Length - start)).IndexOfAny('>', '\n');
                if (close < 0 || text[start + close] != '>') return null;
                target = text[(start + 1)..(start + close)];
                start += close + 1;
            }
            else
            {
                var from = start;
                var depth = 0;
                // A bare destination ends at a space, newline or unmatched `)`. Balanced pairs
                // stay and escapes are stepped over, so `(a(b)c)` gives "a(b)c".
                while (start < text.Length && start - from <= 2048 && text[start] is not (' ' or '\n'))
                {
                    if (text[start] == '\\' && start + 1 < text.Length) start++;
                    else if (text[start] == '(') depth++;
                    else if (text[start] == ')' && depth-- == 0) break;
                    start++;
                }
                if (start - from > 2048) return null;
                target = Unescaped(text[from..Math.Min(start, text.Length)]);
            }
            start = Skip(start);
            // A title is only checked and skipped, never kept. It ends at the first matching quote
            // or `)`, with no escapes.
            if (At(start) is '"' or '\'' or '(')
            {
                if (start >= text.Length) return null;
                var close = text.AsSpan(start + 1, Math.Min(1000, text.Length - start - 1)).IndexOf(text[start] == '(' ? ')' : text[start]);
                if (close < 0) return null;
                // close is counted from start + 1, so + 2 lands just past the closing quote.
                start = Skip(start + close + 2);
            }
            return At(start) == ')' ? (target, start + 1) : null;
        }

        private int Skip(int p)
        {
            while (p < text.Length && text[p] is '\n' or ' ') p++;
            return p;
        }

        // An escape inside an inline destination is the punctuation it was
        // written as (`[link](/uri\(1\))`).
        private static string Unescaped(string target)
        {
            // Unlike Escape, any punctuation or symbol is unescaped here, not only ASCII.
            if (!target.Contains('\\')) return target;
            var u = new StringBuilder(target.Length);
            for (var i = 0; i < target.Length; i++)
            {
                if (target[i] == '\\' && i + 1 < target.Length
                    && (char.IsPunctuation(target[i + 1]) || char.IsSymbol(target[i + 1]))) i++;
                u.Append(target[i]);
            }
            return u.ToString();
        }

        // `<https://x.test>` is an autolink. Text between other angle brackets that
        // looks like a tag stays verbatim, its newlines as spaces.
        private void AngleLink()
        {
            var end = text.AsSpan(_i, Math.Min(2048, text.Length - _i)).IndexOf('>');
            if (end > 1
                && Web(text[(_i + 1)..(_i + end)]) is { } web
                && text.AsSpan(_i, end).IndexOfAny(' ', '\n') < 0)
            {
                Flush();
                Add(new MdLink([new MdText(text[(_i + 1)..(_i + end)])], web));
            }
            else if (end > 1 && (text[_i + 1] is '!' or '/' or '?' || char.IsAsciiLetter(text[_i + 1])))
            {
                // Tag-like text is copied with its `>`, and only the newlines in the copied range
                // become spaces.
                _pending.Append(text, _i, end + 1).Replace('\n', ' ', _pending.Length - end - 1, end + 1);
            }
            else
            {
                Take(1);
                return;
            }
            _i += end + 1;
        }

        // A bare web address runs to whitespace, `<`, `>` or a backtick; trailing
        // sentence punctuation is not part of it.
        private bool BareLink()
        {
            var next = text.AsSpan(_i);
            if (!(next.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || next.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return false;
            var end = _i;
            while (end < text.Length && end - _i <= 2048 && !char.IsWhiteSpace(text[end]) && text[end] is not ('<' or '>' or '`')) end++;
            // A trailing `)` joins the URL only where it closes a parenthesis the
            // URL itself opened.
            var unbalanced = text.AsSpan(_i, end - _i).Count(')') - text.AsSpan(_i, end - _i).Count('(');
            while (end > _i)
            {
                var last = text[end - 1];
                if (last == ')' && unbalanced-- > 0)
                {
                    end--;
                    continue;
                }
                if (last is not ('.' or ',' or ':' or ';' or '!' or '?' or '"' or '\'' or '_' or '*')) break;
                end--;
            }
            // The scan may run to 2049 characters, which Web rejects. The `h` then stays plain
            // text.
            if (Web(text[_i..end]) is not { } web) return false;
            Flush();
            Add(new MdLink([new MdText(text[_i..end])], web));
            _i = end;
            return true;
        }

        // `&amp;` decodes to its character; a name that does not decode stays as
        // it was written.
        private void Entity()
        {
            var end = text.AsSpan(_i, Math.Min(34, text.Length - _i)).IndexOf(';');
            var chunk = end > 1 ? text[_i..(_i + end + 1)] : "";
            var decoded = chunk.Length > 0
                && chunk.AsSpan(1, chunk.Length - 2).IndexOfAny(' ', '&', '\n') < 0
                ? WebUtility.HtmlDecode(chunk) : chunk;
            // No decoded entity may bring in a control, bidi or format character.
            if (decoded == chunk || decoded.Any(c => char.IsControl(c)
                || c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'
                || char.GetUnicodeCategory(c) == UnicodeCategory.Format))
            {
                // Only the `&` is consumed; the rest renders as the words it was.
                Take(1);
                return;
            }
            // Decoded characters go in as text, so a decoded `*` or `[` never acts as markup.
            _pending.Append(decoded);
            _i += chunk.Length;
        }

        /// <summary>A label's own links are spent - only their words stay.</summary>
        private static List<MdInline> Unlinked(List<MdInline> nodes) =>
            [.. nodes.SelectMany(Unlinked)];

        /// <summary>A label's words in print - an image's description.</summary>
        private static string Plain(IEnumerable<MdInline> nodes) =>
            string.Concat(nodes.Select(n => n switch
            {
                MdText t => t.Text,
                MdCodeSpan c => c.Text,
                MdStyle s => Plain(s.Inner),
                MdLink l => Plain(l.Inner),
                _ => " ",
            })).Trim();

        /// <summary>
        /// Neighbouring text nodes are closed up into one.
        /// </summary>
        private static List<MdInline> Tidy(List<MdInline> nodes)
        {
            List<MdInline> tidy = new(nodes.Count);
            var words = new StringBuilder();
            void Join()
            {
                if (words.Length > 0) tidy.Add(new MdText(words.ToString()));
                words.Clear();
            }
            foreach (var node in nodes)
            {
                if (node is MdText text) words.Append(text.Text);
                else
                {
                    Join();
                    tidy.Add(node);
                }
            }
            Join();
            return tidy;
        }

        /// <summary>
        /// A link gives up its inner nodes, and styles are rebuilt around their unlinked content,
        /// recursively.
        /// </summary>
        private static IEnumerable<MdInline> Unlinked(MdInline node) => node switch
        {
            MdLink link => Unlinked(link.Inner.ToList()),
            MdStyle style => [style with { Inner = Unlinked(style.Inner.ToList()) }],
            _ => [node],
        };
    }
}
