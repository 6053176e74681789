using System.Collections.Generic;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>
/// Inline structure of one rendered paragraph - enough to be faithful to the page
/// (emphasis, code, links, breaks) without shipping an HTML engine. Each link
/// carries the URL its text pointed at - already validated at the parse.
/// </summary>
public abstract record MdInline;

public sealed record MdText(string Text) : MdInline;

public sealed record MdCodeSpan(string Text) : MdInline;

public sealed record MdStyle(bool Bold, IReadOnlyList<MdInline> Inner) : MdInline;

/// <summary>
/// The parser builds this only from a MarkdownInlines.Web result: absolute http or https, with a
/// host and no user info.
/// </summary>
public sealed record MdLink(IReadOnlyList<MdInline> Inner, System.Uri Web) : MdInline;

/// <summary>A hard line break - two trailing spaces or a backslash before the newline.</summary>
public sealed record MdBreak : MdInline;

/// <summary>A parsed readme: its blocks in order, and whether the text was cut short.</summary>
/// <param name="Truncated">The text or the parser's budget ran out, so blocks after these were left out.</param>
public sealed record MarkdownDoc(IReadOnlyList<MdBlock> Blocks, bool Truncated);

/// <summary>One block of a page: a heading, a paragraph, code, a list, a quote, a rule or a table.</summary>
public abstract record MdBlock;

/// <summary>A heading of <paramref name="Level"/> one to six.</summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Text) : MdBlock;

public sealed record MdParagraph(IReadOnlyList<MdInline> Text) : MdBlock;

/// <summary>Fenced or indented code, its lines joined by newlines.</summary>
public sealed record MdCode(string Text) : MdBlock;

/// <summary>A list; each item is blocks of its own.</summary>
/// <param name="Start">An ordered list's first number, or null for a bullet list.</param>
public sealed record MdList(int? Start, IReadOnlyList<IReadOnlyList<MdBlock>> Items) : MdBlock;

public sealed record MdQuote(IReadOnlyList<MdBlock> Blocks) : MdBlock;

/// <summary>A thematic break.</summary>
public sealed record MdRule : MdBlock;

/// <summary>A pipe table: the header's cells, then each row's, every row as wide as the header.</summary>
public sealed record MdTable(IReadOnlyList<IReadOnlyList<MdInline>> Header,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<MdInline>>> Rows) : MdBlock;
