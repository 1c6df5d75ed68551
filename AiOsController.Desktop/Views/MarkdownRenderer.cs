/*
 * Converts Markdown text into an Avalonia control tree. Render asks Core.Text.Markdown.Parse for a
 * block list and maps each block to a control, stacking them vertically. Paragraphs, headings,
 * list items, quotes and table cells all go through Text, which builds a wrapping, selectable text
 * block from inline runs, so inline styling is handled in one place. Code fences go to the
 * injected factory and link presses to the injected callback. Apart from the font size and those
 * two delegates, the only state is a set of static brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AiOsController.Core.Text;

namespace AiOsController.Desktop.Views;

/// <summary>
/// Turns Markdown into a native Avalonia control tree, so long reports no longer render as
/// raw `###` text, and every code fence goes through the supplied code-block factory.
/// Parsing and inline grammar live in Core.Text.Markdown; this class only maps the block
/// model onto controls. Scope: headings, lists, quotes, code, tables, rules;
/// bold/italic/strike/inline-code inside cells and paragraphs; clickable http(s) links with
/// the URL in the tooltip. Deliberately not a full CommonMark engine (no nested link text,
/// HTML pass-through, or image rendering).
/// </summary>
public sealed class MarkdownRenderer
{
    /// <summary>
    /// Base font size. Headings scale it up, and table cells use it minus one.
    /// </summary>
    private readonly double _fontSize;
    /// <summary>
    /// Receives the code text first and the language second, as passed for MdCode blocks.
    /// </summary>
    private readonly Func<string, string, Control> _codeBlock;
    /// <summary>
    /// Invoked with the URL when a rendered web link is pressed.
    /// </summary>
    private readonly Action<string> _openLink;

    public MarkdownRenderer(double fontSize, Func<string, string, Control> codeBlockFactory, Action<string> openLink)
    {
        _fontSize = fontSize;
        _codeBlock = codeBlockFactory;
        _openLink = openLink;
    }

    public Control Render(string markdown)
    {
        var root = new StackPanel { Spacing = 6 };
        foreach (MdBlock b in Core.Text.Markdown.Parse(markdown))
        {
            // Block kinds not matched here become null and are skipped below, so an unrecognised
            // block renders nothing instead of throwing.
            Control? c = b switch
            {
                MdHeading h => Heading(h),
                MdParagraph p => Text(p.Inlines, _fontSize),
                MdList l => List(l),
                MdCode code => _codeBlock(code.Code, code.Language),
                MdQuote q => QuoteBlock(q),
                MdRule => new Border { Height = 1, Background = LineBrush, Margin = new Thickness(0, 6) },
                MdTable t => Table(t),
                _ => null
            };
            if (c != null) root.Children.Add(c);
        }
        return root;
    }

    private Control Heading(MdHeading h)
    {
        // With a base of 14, a level-2 heading becomes Math.Round(14 * 1.3) = Math.Round(18.2) =
        // 18. Levels 4 and deeper all share 1.05.
        double scale = h.Level switch { 1 => 1.45, 2 => 1.3, 3 => 1.15, _ => 1.05 };
        var tb = Text(h.Inlines, Math.Round(_fontSize * scale));
        tb.FontWeight = FontWeight.Bold;
        // Levels 1 and 2 get a top margin of 8, and deeper levels get 4.
        tb.Margin = new Thickness(0, h.Level <= 2 ? 8 : 4, 0, 0);
        return tb;
    }

    private Control List(MdList list)
    {
        var panel = new StackPanel { Spacing = 3 };
        foreach (MdListItem item in list.Items)
        {
            // Task items show a ticked or empty box whether or not they are ordered. Other ordered
            // items keep the parser's marker text. Unordered bullets alternate with depth: filled
            // at even indents and hollow at odd ones.
            string marker = item.Checked switch
            {
                true => "☑",
                false => "☐",
                null => item.Ordered ? item.Marker : item.Indent % 2 == 0 ? "•" : "◦"
            };
            // Each indent level shifts the row 20 from a base of 4, so indent 2 starts at 44. The
            // marker sits in an Auto column and the body in a Star column, so wrapped body lines
            // stay aligned after the marker.
            var row = new Grid { Margin = new Thickness(4 + item.Indent * 20, 0, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

            var markerBlock = new TextBlock
            {
                Text = marker,
                FontSize = _fontSize,
                MinWidth = item.Ordered ? 26 : 18,
                Opacity = 0.8,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var body = Text(item.Inlines, _fontSize);
            Grid.SetColumn(body, 1);
            row.Children.Add(markerBlock);
            row.Children.Add(body);
            panel.Children.Add(row);
        }
        return panel;
    }

    private Control QuoteBlock(MdQuote q)
    {
        var body = Text(q.Inlines, _fontSize);
        body.Opacity = 0.9;
        return new Border
        {
            BorderBrush = QuoteBarBrush,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 4),
            Child = body
        };
    }

    /// <summary>Pipe tables: a bordered grid with a header row, per-column alignment, and
    /// inline markup in cells; scrolls horizontally when wider than the panel.</summary>
    private Control Table(MdTable t)
    {
        // The column count comes from the widest row. Cells missing from shorter rows are filled
        // with empty inline lists below.
        int cols = t.Rows.Max(r => r.Count);
        var grid = new Grid();
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (int r = 0; r < t.Rows.Count; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int r = 0; r < t.Rows.Count; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                IReadOnlyList<MdInline> inl = c < t.Rows[r].Count ? t.Rows[r][c] : [];
                var cell = Text(inl, _fontSize - 1);
                cell.MaxWidth = 420;
                if (r == 0) cell.FontWeight = FontWeight.SemiBold;
                // Columns beyond the alignment list fall back to Left.
                cell.TextAlignment = (c < t.Align.Count ? t.Align[c] : MdAlign.Left) switch
                {
                    MdAlign.Center => TextAlignment.Center,
                    MdAlign.Right => TextAlignment.Right,
                    _ => TextAlignment.Left
                };
                // Only the first column draws a left edge and only the header row draws a top
                // edge. Every cell draws right and bottom edges, so neighbouring cells share a
                // single line.
                var border = new Border
                {
                    BorderBrush = LineBrush,
                    BorderThickness = new Thickness(c == 0 ? 1 : 0, r == 0 ? 1 : 0, 1, 1),
                    Padding = new Thickness(8, 4),
                    Background = r == 0 ? HeaderCellBrush : null,
                    Child = cell
                };
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }
        // Only horizontal scrolling is enabled, so the table keeps its full height within the
        // outer stack. Left alignment stops a narrow table from stretching.
        return new ScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    private SelectableTextBlock Text(IReadOnlyList<MdInline> inlines, double size)
    {
        var tb = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size };
        var col = new InlineCollection();
        foreach (MdInline i in inlines)
        {
            // Line-break inlines become explicit breaks and carry no text of their own.
            if (i.LineBreak)
            {
                col.Add(new LineBreak());
                continue;
            }
            // Only absolute http or https links become clickable. Any other link renders as a
            // plain styled run without its URL.
            col.Add(i.Link != null && IsWebLink(i.Link) ? LinkInline(i, size) : RunFor(i));
        }
        tb.Inlines = col;
        return tb;
    }

    private static Run RunFor(MdInline x)
    {
        var run = new Run(x.Text);
        // Styles are flags and combine, so one inline can be bold, italic and code together.
        if (x.Style.HasFlag(MdStyle.Bold)) run.FontWeight = FontWeight.Bold;
        if (x.Style.HasFlag(MdStyle.Italic)) run.FontStyle = FontStyle.Italic;
        if (x.Style.HasFlag(MdStyle.Strike)) run.TextDecorations = TextDecorations.Strikethrough;
        if (x.Style.HasFlag(MdStyle.Code))
        {
            run.FontFamily = Dialogs.Mono;
            run.Background = InlineCodeBrush;
        }
        return run;
    }

    private Inline LinkInline(MdInline x, double size)
    {
        // A link is a TextBlock wrapped in an InlineUIContainer so it can take a tooltip, a hand
        // cursor and pointer events. Only the Bold flag carries over from the inline's style.
        var tb = new TextBlock
        {
            Text = x.Text,
            FontSize = size,
            Foreground = LinkBrush,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            FontWeight = x.Style.HasFlag(MdStyle.Bold) ? FontWeight.Bold : FontWeight.Normal
        };
        ToolTip.SetTip(tb, x.Link);
        string url = x.Link!;
        // Marking the event handled keeps the press from also reaching the surrounding selectable
        // text block.
        tb.PointerPressed += (_, e) => { _openLink(url); e.Handled = true; };
        // TextBottom alignment lines the embedded block up with the text around it.
        return new InlineUIContainer(tb) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    /// <summary>
    /// Relative or malformed URLs fail TryCreate with UriKind.Absolute and are rejected before the
    /// scheme check.
    /// </summary>
    private static bool IsWebLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Static brushes are parsed once and shared by every renderer instance.
    /// </summary>
    private static readonly IBrush InlineCodeBrush = SolidColorBrush.Parse("#26808080");
    private static readonly IBrush LinkBrush = SolidColorBrush.Parse("#FF3B82F6");
    private static readonly IBrush LineBrush = SolidColorBrush.Parse("#40808080");
    private static readonly IBrush HeaderCellBrush = SolidColorBrush.Parse("#1C808080");
    private static readonly IBrush QuoteBarBrush = SolidColorBrush.Parse("#803B82F6");
}
