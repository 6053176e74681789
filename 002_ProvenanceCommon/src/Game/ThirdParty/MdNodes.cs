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
