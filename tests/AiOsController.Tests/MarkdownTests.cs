/*
 * Pins the behaviour of Markdown.Parse for blocks and Markdown.Inline for spans, using small
 * inputs. Plain flattens inlines back to text, so block assertions compare text only. Inline
 * results are checked as Text:Style pairs, where Style prints as a flags list such as "Bold,
 * Italic".
 */
using AiOsController.Core.Text;
using Xunit;

namespace AiOsController.Tests;

public class MarkdownTests
{
    private static string Plain(IReadOnlyList<MdInline> inl) => string.Concat(inl.Select(i => i.Text));

    [Fact]
    public void Parse_YieldsEachBlockKind()
    {
        // Covers: a closing "##" trimmed from the heading; two trailing spaces and a trailing
        // backslash as hard breaks (two LineBreak inlines); a fence with language "cs" keeping its
        // inner blank line; quote lines joined; "***" as a rule; and a table whose header plus one
        // row makes two rows.
        var b = Markdown.Parse("## Title ##\nline one  \nline two\\\nline three\n\n- item\n\n```cs\nvar x = 1;\n\n```\n> quoted\n> more\n\n***\n| a | b |\n|---|---|\n| 1 | 2 |");
        Assert.Collection(b,
            x => Assert.Equal((2, "Title"), (((MdHeading)x).Level, Plain(((MdHeading)x).Inlines))),
            x => Assert.Equal("line one\nline two\nline three", Plain(((MdParagraph)x).Inlines)),
            x => Assert.Single(((MdList)x).Items),
            x => Assert.Equal(new MdCode("var x = 1;\n", "cs"), x),
            x => Assert.Equal("quoted\nmore", Plain(((MdQuote)x).Inlines)),
            x => Assert.IsType<MdRule>(x),
            x => Assert.Equal(2, ((MdTable)x).Rows.Count));
        Assert.Equal(2, ((MdParagraph)b[1]).Inlines.Count(i => i.LineBreak));
    }

    [Theory]
    [InlineData("~~~\na\n  ```\nb", "a\n  ```\nb", "")]
    [InlineData("  ```py extra\n  a\n    b\n  ```\ntail", "a\n  b", "py")]
    public void Fence_KeepsContentAndRunsToEndWhenUnclosed(string md, string code, string lang) =>
        Assert.Equal(new MdCode(code, lang), Markdown.Parse(md)[0]);

    [Fact]
    public void Table_AlignsCellsAndAllowsRaggedRows()
    {
        // The header has no outer pipes. Row 2 has only two cells and row 3 has four, yet both are
        // kept as given. An escaped pipe stays inside its cell, and a code span keeps its Code
        // style.
        var t = Assert.IsType<MdTable>(Assert.Single(Markdown.Parse("l | c | r\n:--- | :---: | ---:\nx\\|y | `a`\n| 1 | 2 | 3 | 4 |")));
        Assert.Equal([MdAlign.Left, MdAlign.Center, MdAlign.Right], t.Align);
        Assert.Equal([3, 2, 4], t.Rows.Select(r => r.Count));
        Assert.Equal("x|y", Plain(t.Rows[1][0]));
        Assert.Equal(MdStyle.Code, t.Rows[1][1][0].Style);
    }

    [Theory]
    [InlineData("| h |\n|---|", true)]
    [InlineData("|---|", false)]
    [InlineData("a | b\ntext", false)]
    public void Table_NeedsHeaderAndAlignRow(string md, bool table)
    {
        var b = Markdown.Parse(md);
        Assert.Equal(table, b[0] is MdTable t && t.Rows.Count == 1);
        Assert.DoesNotContain(b, x => x is MdTable t && t.Rows.Count == 0);
    }

    [Fact]
    public void List_TracksNestingOrderAndTasks()
    {
        // A two-space continuation joins item a. Four spaces and a tab each nest one level.
        // Ordered markers with "." and ")" sit at level 0, and "[ ]" and "[x]" set Checked.
        var l = Assert.IsType<MdList>(Assert.Single(Markdown.Parse("- a\n  continued\n    * b\n\n\t+ c\n1. one\n2) two\n- [ ] todo\n- [x] done")));
        Assert.Equal([0, 1, 1, 0, 0, 0, 0], l.Items.Select(i => i.Indent));
        Assert.Equal("a\ncontinued", Plain(l.Items[0].Inlines));
        Assert.Equal(("2)", true), (l.Items[4].Marker, l.Items[4].Ordered));
        Assert.Equal([null, null, null, null, null, false, true], l.Items.Select(i => i.Checked));
        Assert.Equal("todo", Plain(l.Items[5].Inlines));
    }

    [Theory]
    [InlineData("**b** *i* __b__ _i_ ~~s~~ `c*`", "b:Bold| :None|i:Italic| :None|b:Bold| :None|i:Italic| :None|s:Strike| :None|c*:Code")]
    [InlineData("***bi*** **b `c`** snake_case_x 2 * 3", "bi:Bold, Italic| :None|b :Bold|c:Bold, Code| snake_case_x 2 * 3:None")]
    [InlineData("*a **b** c* **x *y*** ***p** q*", "a :Italic|b:Bold, Italic| c:Italic| :None|x :Bold|y:Bold, Italic| :None|p:Bold, Italic| q:Italic")]
    [InlineData(@"\*no\* **open", "*no* **open:None")]
    public void Inline_AppliesNestedStyles(string md, string expected) =>
        Assert.Equal(expected, string.Join("|", Markdown.Inline(md).Select(i => $"{i.Text}:{i.Style}")));

    [Theory]
    [InlineData("see [**docs**](https://a.io/x_(y)) now", "docs", "https://a.io/x_(y)")]
    [InlineData("go to https://a.io/p?q=1.", "https://a.io/p?q=1", "https://a.io/p?q=1")]
    [InlineData("(at https://a.io/w_(x)), ok", "https://a.io/w_(x)", "https://a.io/w_(x)")]
    public void Inline_FindsLinksAndTrimsTrailingPunctuation(string md, string text, string url)
    {
        var link = Assert.Single(Markdown.Inline(md), i => i.Link != null);
        Assert.Equal((text, url), (link.Text, link.Link));
    }
}
