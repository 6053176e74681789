using Provenance.Common.Game.ThirdParty;

namespace Provenance.Tests.Game;

public class ReadmeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("readme").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AnAddonsReadmeIsFoundReadAndParsedIntoBlocks()
    {
        File.WriteAllText(Path.Combine(_dir, "README.html"), "<p>page</p>");
        File.WriteAllText(Path.Combine(_dir, "readme.md"),
            "# Rings\r\n\r\nA **ring** [site](https://example.org/x) and [bad](javascript:alert(1)) ![logo](https://example.org/l.png).\n\n"
            + "- one\n- two\n\n```\ncode\n```\n\n> quoted\n\n---\n\n| a | b |\n|---|---|\n| 1 | 2 |\n");

        var docs = ReadmeFiles.Find(_dir);

        Assert.Equal(AddonDocsKind.Text, docs!.Kind);
        Assert.True(ReadmeFiles.IsMarkdown(docs.Target));
        var doc = Markdown.Parse(ReadmeFiles.ReadText(docs.Target)!);
        Assert.False(doc.Truncated);
        Assert.Collection(doc.Blocks,
            b => Assert.Equal(1, Assert.IsType<MdHeading>(b).Level),
            b =>
            {
                var text = Assert.IsType<MdParagraph>(b).Text;
                Assert.Contains(text, i => i is MdStyle { Bold: true });
                Assert.Equal(new Uri("https://example.org/x"), Assert.Single(text.OfType<MdLink>()).Web);
            },
            b => Assert.Equal(2, Assert.IsType<MdList>(b).Items.Count),
            b => Assert.Equal("code", Assert.IsType<MdCode>(b).Text),
            b => Assert.IsType<MdParagraph>(Assert.Single(Assert.IsType<MdQuote>(b).Blocks)),
            b => Assert.IsType<MdRule>(b),
            b => Assert.Single(Assert.IsType<MdTable>(b).Rows));
    }

    [Fact]
    public void AnEmptyReadmeGivesWayToTheNextName()
    {
        File.WriteAllText(Path.Combine(_dir, "readme.md"), "");
        File.WriteAllText(Path.Combine(_dir, "readme.htm"), "<p>page</p>");

        Assert.Equal(new AddonDocs(AddonDocsKind.Page, Path.Combine(_dir, "readme.htm")), ReadmeFiles.Find(_dir));
    }

    [Fact]
    public void TextPastTheLimitIsCutAtALineAndMarkedTruncated()
    {
        var doc = Markdown.Parse(string.Concat(Enumerable.Repeat("para\n\n", Markdown.MaxChars / 6 + 10)));

        Assert.True(doc.Truncated);
        Assert.All(doc.Blocks, b => Assert.Equal("para", ((MdText)Assert.Single(((MdParagraph)b).Text)).Text));
    }
}
