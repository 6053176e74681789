using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Provenance.Common.Game.ThirdParty;
using Serilog;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// Turns the readme viewer's markdown into a flow document, yielding to the dispatcher between batches of blocks so
/// that a very long readme, or a slow machine, doesn't freeze the window while it lays out.
///
/// Parsing the markdown happens off the UI thread; laying the document out can't, so this is the half that yields.
/// </summary>
internal static class ReadmeDocument
{
    /// <summary>
    /// How long one batch of blocks may keep the UI thread, in milliseconds, before the layout yields.
    /// </summary>
    private const int PageBudgetMilliseconds = 15;

    /// <summary>
    /// Builds `doc`'s blocks into a FlowDocument on the UI thread, yielding whenever a batch has used its time.
    /// </summary>
    public static async Task<FlowDocument> BuildAsync(
        MarkdownDoc doc,
        Action<System.Uri> openLink,
        CancellationToken cancel
    )
    {
        var page = NewPage();
        // Whether every block laid out; the first one that doesn't ends the document there.
        var whole = true;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        foreach (var block in doc.Blocks)
        {
            if (TryBlock(block, openLink, out var built))
            {
                page.Blocks.Add(built);
                // Yield only once a batch of blocks has used up its time.
                if (clock.ElapsedMilliseconds < PageBudgetMilliseconds)
                {
                    continue;
                }

                // Background priority lets input and rendering run before the next batch, which is
                // what keeps the window responsive.
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Cancellation is checked only here, after a yield, so a closed window stops at
                // the end of the current batch.
                cancel.ThrowIfCancellationRequested();
                // Restarting gives each batch the full budget; without it, every block after the
                // first 15 ms would yield.
                clock.Restart();
                continue;
            }

            // Layout stops at the first failed block, so a middle part is never silently skipped
            // while later parts still show.
            whole = false;
            break;
        }

        // The note covers both cases: the parser cut the text short, or a block here failed to lay
        // out.
        Finish(page, doc.Truncated || !whole);
        return page;
    }

    /// <summary>
    /// An empty document, set the way the viewer wants reading: the app's type, its colours, comfortable margins.
    /// </summary>
    private static FlowDocument NewPage()
    {
        var page = new FlowDocument
        {
            PagePadding = new Thickness(18, 12, 18, 14),
            FontSize = 13,
            TextAlignment = TextAlignment.Left,
        };
        // Resource references follow a theme change while the window is open, where a fixed value
        // would not.
        page.SetResourceReference(FlowDocument.FontFamilyProperty, "Font.Body");
        page.SetResourceReference(FlowDocument.ForegroundProperty, "Text.1");
        return page;
    }

    /// <summary>
    /// Lays one block out, reporting a failure instead of throwing it, so the document built so far still shows.
    /// </summary>
    private static bool TryBlock(MdBlock block, Action<System.Uri> openLink, out Block built)
    {
        try
        {
            // Top-level blocks get the full gap; blocks nested in lists and quotes are given
            // ItemGap instead.
            built = ToBlock(block, BlockGap, openLink);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Log.Warning(ex, "Could not lay out part of a readme, leaving the rest out");
            // Never read, because the caller uses `built` only when this returns true.
            built = null!;
            return false;
        }
    }

    /// <summary>
    /// Says when something was left out, so that a readme that stops making sense has an explanation, instead of
    /// just ending.
    /// </summary>
    private static void Finish(FlowDocument page, bool leftOut)
    {
        if (!leftOut)
        {
            return;
        }

        var note = new Paragraph(new Run("The rest of this file was left out."))
        {
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(0, 4, 0, 0),
        };
        note.SetResourceReference(TextElement.ForegroundProperty, "Text.3");
        page.Blocks.Add(note);
    }

    /// <summary>
    /// The heading sizes, for levels one to six; the fifth and sixth are the same size.
    /// </summary>
    private static readonly double[] HeadingSizes = [22, 18, 15.5, 14, 13, 13];

    /// <summary>
    /// The gap a block keeps from the one after it; a block inside a list item or quote keeps a smaller one, it
    /// belongs with the rest of its list instead.
    /// </summary>
    private static readonly Thickness BlockGap = new(0, 0, 0, 10);
    private static readonly Thickness ItemGap = new(0, 0, 0, 4);

    /// <summary>
    /// Turns one block into its WPF element.
    /// </summary>
    private static Block ToBlock(MdBlock block, Thickness gap, Action<System.Uri> openLink)
    {
        switch (block)
        {
            case MdHeading heading:
            {
                var paragraph = new Paragraph
                {
                    FontSize = HeadingSizes[heading.Level - 1],
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, heading.Level < 3 ? 8 : 4, 0, 8),
                };
                // The two largest headings carry the rule under them; below that the weight does the work,
                // because a rule under every small heading would make a long readme read as a stack of boxes.
                if (heading.Level < 3)
                {
                    paragraph.Padding = new Thickness(0, 0, 0, 4);
                    paragraph.BorderThickness = new Thickness(0, 0, 0, 1);
                    paragraph.SetResourceReference(Block.BorderBrushProperty, "Border.Pane");
                }
                paragraph.Inlines.AddRange(heading.Text.Select(i => ToInline(i, openLink)));
                return paragraph;
            }

            case MdParagraph paragraph:
            {
                var built = new Paragraph { Margin = gap };
                built.Inlines.AddRange(paragraph.Text.Select(i => ToInline(i, openLink)));
                return built;
            }

            case MdCode code:
            {
                var built = new Paragraph
                {
                    FontSize = 12.5,
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = BlockGap,
                    BorderThickness = new Thickness(1),
                };
                // One run per line, joined by line breaks, so the code keeps its lines as written.
                foreach (var line in code.Text.Split('\n'))
                {
                    // A break goes between lines only, never before the first; a text ending in
                    // '\n' ends with an empty line.
                    if (built.Inlines.Count > 0)
                    {
                        built.Inlines.Add(new LineBreak());
                    }
                    built.Inlines.Add(new Run(line));
                }

                built.SetResourceReference(TextElement.FontFamilyProperty, "Font.Mono");
                built.SetResourceReference(TextElement.BackgroundProperty, "Surface.2");
                built.SetResourceReference(Block.BorderBrushProperty, "Border.Hair");
                return built;
            }

            case MdList list:
            {
                var built = new List
                {
                    MarkerStyle = list.Start is null ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                    StartIndex = Math.Max(1, list.Start ?? 1),
                    Margin = gap == ItemGap ? new Thickness(0, 0, 0, 2) : BlockGap,
                    Padding = new Thickness(24, 0, 0, 0),
                    MarkerOffset = 7,
                };
                foreach (var item in list.Items)
                {
                    var listItem = new ListItem();
                    listItem.Blocks.AddRange(item.Select(b => ToBlock(b, ItemGap, openLink)));
                    // An item with nothing in it would print at zero height and hang a marker in the air, so it
                    // keeps an empty paragraph.
                    if (listItem.Blocks.Count == 0)
                    {
                        listItem.Blocks.Add(new Paragraph { Margin = ItemGap });
                    }
                    built.ListItems.Add(listItem);
                }
                return built;
            }

            case MdQuote quote:
            {
                var section = new Section
                {
                    Margin = BlockGap,
                    Padding = new Thickness(12, 2, 0, 0),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                };
                section.SetResourceReference(TextElement.ForegroundProperty, "Text.2");
                section.SetResourceReference(Block.BorderBrushProperty, "Border.Pane");
                // Blocks in a quote space like list items, so the quote reads as one unit.
                section.Blocks.AddRange(quote.Blocks.Select(b => ToBlock(b, ItemGap, openLink)));
                return section;
            }

            case MdTable table:
                return ToTable(table, openLink);

            default:
                // Any other block kind (a ruler, say) is drawn as a thin rule between paragraphs.
                var rule = new Paragraph
                {
                    FontSize = 1,
                    Margin = new Thickness(0, 6, 0, 14),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                };
                rule.SetResourceReference(Block.BorderBrushProperty, "Border.Pane");
                return rule;
        }
    }

    /// <summary>
    /// Turns a markdown table into a WPF table. Column widths are weighted by how wide each column's content is,
    /// so a narrow status column doesn't get half the page while a notes column wraps every two words.
    /// </summary>
    private static Table ToTable(MdTable table, Action<System.Uri> openLink)
    {
        // The table draws only its left and top edges and each cell only its right and bottom, so
        // every line is drawn once.
        var built = new Table { CellSpacing = 0, Margin = BlockGap, BorderThickness = new Thickness(1, 1, 0, 0) };
        built.SetResourceReference(Block.BorderBrushProperty, "Border.Pane");

        // One column per header cell.
        for (var c = 0; c < table.Header.Count; c++)
        {
            // The header is included, so a column whose rows are all short is still wide enough
            // for its title; it also keeps Max from seeing an empty sequence when there are no
            // rows. Every row needs at least as many cells as the header; a shorter one throws
            // ArgumentOutOfRangeException, which TryBlock catches, ending the document here.
            var widest = table.Rows
                .Append(table.Header)
                .Max(r => Length(r[c]));
            built.Columns.Add(new TableColumn
            {
                Width = new GridLength(Math.Clamp(widest, 6, 48), GridUnitType.Star),
            });
        }

        var rows = new TableRowGroup();
        rows.Rows.Add(ToRow(table.Header, header: true, openLink));
        foreach (var row in table.Rows)
        {
            rows.Rows.Add(ToRow(row, header: false, openLink));
        }

        built.RowGroups.Add(rows);
        return built;
    }

    /// <summary>
    /// One row of cells; the header row is set in bold on a shaded background.
    /// </summary>
    private static TableRow ToRow(
        IReadOnlyList<IReadOnlyList<MdInline>> cells,
        bool header,
        Action<System.Uri> openLink
    )
    {
        var row = new TableRow();
        if (header)
        {
            row.FontWeight = FontWeights.SemiBold;
            row.SetResourceReference(TextElement.BackgroundProperty, "Surface.2");
        }

        foreach (var cell in cells)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            paragraph.Inlines.AddRange(cell.Select(i => ToInline(i, openLink)));
            var built = new TableCell(paragraph)
            {
                Padding = new Thickness(8, 5, 8, 5),
                BorderThickness = new Thickness(0, 0, 1, 1),
            };
            built.SetResourceReference(TableCell.BorderBrushProperty, "Border.Pane");
            row.Cells.Add(built);
        }

        return row;
    }

    /// <summary>
    /// A rough length for the column weighting above: the text a cell would print. Exact is not needed, only enough
    /// to tell a short column from a long one.
    /// </summary>
    private static int Length(IReadOnlyList<MdInline> inlines) =>
        inlines.Sum(i => i switch
        {
            MdText text => text.Text.Length,
            MdCodeSpan code => code.Text.Length,
            MdStyle style => Length(style.Inner),
            MdLink link => Length(link.Inner),
            _ => 0,
        });

    /// <summary>
    /// Turns one inline piece into its WPF element. Links are the only live ones; they hand their target to
    /// `openLink`.
    /// </summary>
    private static Inline ToInline(MdInline inline, Action<System.Uri> openLink)
    {
        switch (inline)
        {
            case MdText text:
                return new Run(text.Text);

            case MdCodeSpan code:
            {
                var run = new Run(code.Text);
                run.SetResourceReference(TextElement.FontFamilyProperty, "Font.Mono");
                run.SetResourceReference(TextElement.BackgroundProperty, "Surface.2");
                return run;
            }

            case MdStyle style:
            {
                // A style that isn't bold is always set in italic.
                var span = style.Bold
                    ? new Span { FontWeight = FontWeights.Bold }
                    : new Span { FontStyle = FontStyles.Italic };
                span.Inlines.AddRange(style.Inner.Select(i => ToInline(i, openLink)));
                return span;
            }

            case MdLink link:
            {
                var hyperlink = new Hyperlink();
                // A link whose text is its own address already shows it; every other link gets the address as
                // its hover.
                if (!(link.Inner is [MdText { Text: var printed }]
                    && Uri.TryCreate(printed, UriKind.Absolute, out var printedAs)
                    && printedAs == link.Web))
                {
                    hyperlink.ToolTip = link.Web.AbsoluteUri;
                }

                hyperlink.SetResourceReference(TextElement.ForegroundProperty, "Primary");
                // No NavigateUri is set, so clicking does nothing but call `openLink`, which
                // decides how the target is opened.
                hyperlink.Click += (_, _) => openLink(link.Web);
                hyperlink.Inlines.AddRange(link.Inner.Select(i => ToInline(i, openLink)));
                return hyperlink;
            }

            default:
                // Any other inline kind becomes a line break.
                return new LineBreak();
        }
    }
}
