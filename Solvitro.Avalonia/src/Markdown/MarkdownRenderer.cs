/*
 * Converts a markdown string into an Avalonia control tree. Markdig parses the text with HTML
 * disabled and pipe tables on, and RenderBlocks walks the block tree recursively, turning each
 * block kind into a text block, panel, border, grid or scroll viewer added to its parent's
 * children. Each leaf block's inlines are flattened by InlineWriter into one selectable text
 * block, which records the character ranges of links and passes them to MarkdownLinks.Attach. A
 * RenderContext carries the body font size and the inter-block gap down the recursion, and tight
 * lists and table cells pass a zero gap. Colours and the corner radius are bound as dynamic
 * resources, so they follow resource changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Solvitro.Avalonia.Markdown;

// What the bubble's preview renders: the prompt's own GitHub-flavoured
// markdown (headings, emphasis, lists, code, tables, links), composed directly
// in the chat surface's type ramp.
public static class MarkdownRenderer
{
    /// <summary>
    /// A comma-separated fallback list: the first installed family in the list is used.
    /// </summary>
    static readonly FontFamily MonoFamily = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");

    /// <summary>
    /// Built once and shared by every Render call; DisableHtml keeps raw HTML from becoming HTML
    /// blocks or inlines, so the writer needs no HTML case.
    /// </summary>
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().DisableHtml().UsePipeTables().Build();

    // Between a block and the next sibling.
    const double BlockGap = 8;
    /// <summary>
    /// Minimum marker widths, so the content of every item in one list starts at the same x.
    /// </summary>
    const double BulletColumn = 16;
    const double NumberColumn = 22;
    const double CodeScale = 0.92; // mono at body size reads too heavy
    const double CellPadding = 4;
    const double CellGutter = 14;

    /// <summary>
    /// Passed by value down the recursion; callers derive variants with "with" (for example Gap =
    /// 0) without affecting siblings.
    /// </summary>
    readonly record struct RenderContext(double FontSize, double Gap);

    /// <summary>
    /// Returns null for blank input, or when no block produced a control, so callers can skip the
    /// preview entirely.
    /// </summary>
    public static Control? Render(string markdown, MarkdownTypography typography)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return null;
        var document = Markdig.Markdown.Parse(markdown, Pipeline);
        var root = NewRoot(typography);
        var children = root.Children;
        var context = new RenderContext(typography.FontSize, BlockGap);
        RenderBlocks(document, children, context);
        // TrimTrailingGap indexes the last child, so the empty case must return first.
        if (children.Count == 0) return null;
        TrimTrailingGap(root.Children);
        return root;
    }

    static StackPanel NewRoot(MarkdownTypography typography)
    {
        var root = new StackPanel();
        root.SetValue(TextElement.FontFamilyProperty, typography.FontFamily); // inherited by all text descendants
        root.SetValue(TextElement.FontSizeProperty, typography.FontSize);
        root.SetValue(TextBlock.LineHeightProperty, typography.LineHeight);
        root.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("App.Text"));
        return root;
    }

    /// <summary>
    /// Precondition: children is non-empty. Only the bottom margin is zeroed, so a closing
    /// paragraph with margin (0,0,0,8) ends flush and the outer container decides the spacing below
    /// it.
    /// </summary>
    static void TrimTrailingGap(Controls children)
    {
        var last = children[children.Count - 1];
        var margin = last.Margin;
        if (margin.Bottom > 0)
            last.Margin = new Thickness(margin.Left, margin.Top, margin.Right, 0);
    }

    static void RenderBlocks(ContainerBlock blocks, Controls into, RenderContext ctx)
    {
        foreach (var block in blocks)
            RenderBlock(block, into, ctx);
    }

    /// <summary>
    /// Case order matters: ListBlock, QuoteBlock and Table are ContainerBlocks, and HeadingBlock,
    /// ParagraphBlock and CodeBlock are LeafBlocks, so they must precede the generic container and
    /// leaf cases. A leaf with no inlines matches nothing and is dropped.
    /// </summary>
    static void RenderBlock(Block block, Controls into, RenderContext ctx)
    {
        switch (block)
        {
            case HeadingBlock heading:
                into.Add(Heading(heading));
                break;
            case ParagraphBlock paragraph:
                into.Add(Paragraph(paragraph, ctx));
                break;
            case ListBlock list:
                into.Add(List(list, ctx));
                break;
            case QuoteBlock quote:
                into.Add(Quote(quote, ctx));
                break;
            case Table table:
                into.Add(Table(table, ctx));
                break;
            case CodeBlock code:
                into.Add(Code(code, ctx));
                break;
            case ThematicBreakBlock:
                into.Add(Rule());
                break;
            // Other containers add no chrome; their children render straight into the same parent.
            case ContainerBlock container:
                RenderBlocks(container, into, ctx);
                break;
            case LeafBlock leaf when leaf.Inline is not null:
                into.Add(Text(leaf.Inline, new Thickness(0, 0, 0, ctx.Gap)));
                break;
        }
    }

    static Control Heading(HeadingBlock heading)
    {
        // Levels 3 to 6 all share the smallest size.
        var (size, weight, margin) = heading.Level switch
        {
            1 => (21d, FontWeight.Bold, new Thickness(0, 4, 0, 4)),
            2 => (18d, FontWeight.Bold, new Thickness(0, 4, 0, 3)),
            _ => (16d, FontWeight.SemiBold, new Thickness(0, 3, 0, 3)),
        };
        var text = Text(heading.Inline, margin);
        text.FontSize = size;
        text.FontWeight = weight;
        // NaN overrides the line height inherited from the root, falling back to the font's
        // natural height.
        text.LineHeight = double.NaN; // headings sit snug; body lines breathe
        return text;
    }

    static Control Paragraph(ParagraphBlock paragraph, RenderContext ctx)
        => Text(paragraph.Inline, new Thickness(0, 0, 0, ctx.Gap));

    // Markers live in a fixed column beside each item's content (DockPanel,
    // so the content wraps to the column's width), with gaps between items
    // suppressed on tight lists.
    static Control List(ListBlock list, RenderContext ctx)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, ctx.Gap) };
        // In a tight list, blocks inside an item get no gap and items sit 2 apart; in a loose
        // list, items get no extra margin but their inner blocks keep the full gap.
        var tight = !list.IsLoose;
        var nested = tight ? ctx with { Gap = 0 } : ctx;
        var itemGap = tight ? new Thickness(0, 0, 0, 2) : default;
        // Running counter for ordered markers; unused for bullets.
        int number = list.IsOrdered ? OrderedStart(list) : 0;
        foreach (var item in list)
        {
            // Non-item children are skipped without advancing the counter.
            if (item is not ListItemBlock li) continue;
            var marker = Selectable();
            marker.TextWrapping = TextWrapping.NoWrap;
            marker.VerticalAlignment = VerticalAlignment.Top;
            marker.Margin = new Thickness(0, 0, 6, 0);
            if (list.IsOrdered)
            {
                // Post-increment: a list starting at 3 shows "3.", "4.", "5.".
                marker.Text = number++.ToString(CultureInfo.InvariantCulture) + ".";
                marker.MinWidth = NumberColumn;
                marker.TextAlignment = TextAlignment.Right;
            }
            else
            {
                marker.Text = "•";
                marker.MinWidth = BulletColumn;
            }

            var content = new StackPanel();
            // Items render recursively, so a nested list is indented by the parent's marker column
            // plus its 6 margin.
            RenderBlocks(li, content.Children, nested);

            // The content is added after the docked marker, so as the DockPanel's last child it
            // fills the remaining width and wraps there.
            var row = new DockPanel { Margin = itemGap };
            DockPanel.SetDock(marker, Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(content);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// OrderedStart is text; a null, non-numeric or out-of-range value falls back to 1.
    /// </summary>
    static int OrderedStart(ListBlock list)
        => int.TryParse(list.OrderedStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1;

    // Quoted blocks take the muted colour and a rule down the left side.
    static Control Quote(QuoteBlock quote, RenderContext ctx)
    {
        var content = new StackPanel();
        // Bound on the panel, so descendants inherit the muted colour unless they set their own,
        // as link spans do.
        content.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("App.TextMuted"));
        RenderBlocks(quote, content.Children, ctx);
        // A quote can render no children, and TrimTrailingGap needs at least one.
        if (content.Children.Count > 0)
            TrimTrailingGap(content.Children);
        var border = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 2, 0, 2),
            Margin = new Thickness(0, 2, 0, ctx.Gap),
            Child = content,
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("App.Border"));
        return border;
    }

    // A Grid with one row definition per markdig table row and star-free
    // auto-sized columns. Widths come from content; the ScrollViewer scrolls
    // horizontally when the table is wider than the bubble.
    static Control Table(Table table, RenderContext ctx)
    {
        // Counted up front because the auto-sized column definitions must exist before any cell is
        // placed.
        var columns = ColumnCount(table);
        var grid = new Grid();
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        int row = 0;
        bool headerDrawn = false;
        foreach (var block in table)
        {
            if (block is not TableRow tr) continue;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            int col = 0;
            foreach (var cellBlock in tr)
            {
                if (cellBlock is not TableCell cell) continue;
                // A cell with no column index takes the running position, so three unindexed cells
                // land in columns 0, 1 and 2.
                int column = cell.ColumnIndex >= 0 ? cell.ColumnIndex : col;
                int span = Math.Max(1, cell.ColumnSpan);
                // The next unindexed cell starts after this cell's span: a cell at 0 spanning 2
                // puts the next one at 2.
                col = column + span;
                // last is true when the cell reaches the final column (with 3 columns, a cell at 2
                // with span 1 gives col 3), so it drops the right gutter.
                var view = Cell(cell, Alignment(table, column), tr.IsHeader, last: col >= columns, ctx);
                Grid.SetRow(view, row);
                Grid.SetColumn(view, column);
                if (span > 1) Grid.SetColumnSpan(view, span);
                grid.Children.Add(view);
            }
            row++;
            // Only the first header row gets a rule; the rule takes its own grid row, so row
            // advances a second time.
            if (tr.IsHeader && !headerDrawn)
            {
                headerDrawn = true;
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var rule = new Border { Height = 1, Margin = new Thickness(0, 1, 0, CellPadding + 1) };
                rule.Bind(Border.BackgroundProperty, new DynamicResourceExtension("App.Border"));
                Grid.SetRow(rule, row);
                // Spanning every column makes the rule as wide as the whole table.
                Grid.SetColumnSpan(rule, columns);
                grid.Children.Add(rule);
                row++;
            }
        }

        // Vertical scrolling is disabled, so the table's height follows its content and the chat
        // surface scrolls vertically instead.
        return new ScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 2, 0, ctx.Gap),
        };
    }

    static Control Cell(TableCell cell, TextAlignment alignment, bool header, bool last, RenderContext ctx)
    {
        // The gutter is right padding on every cell except the last column, which keeps the
        // table's right edge flush.
        var padding = new Thickness(0, CellPadding, last ? 0 : CellGutter, CellPadding);

        // A single-paragraph cell is exactly a selectable text cell, minus the
        // stretch of the block layout — short cells stay short.
        if (cell.Count == 1 && cell[0] is ParagraphBlock p)
        {
            var leaf = Text(p.Inline, padding);
            leaf.TextAlignment = alignment;
            if (header) leaf.FontWeight = FontWeight.SemiBold;
            return leaf;
        }

        var panel = new StackPanel { Margin = padding };
        // Set as an inherited value on the panel so every text block inside is semibold.
        if (header) panel.SetValue(TextElement.FontWeightProperty, FontWeight.SemiBold);
        // Blocks inside a multi-block cell stack with no gap between them.
        RenderBlocks(cell, panel.Children, ctx with { Gap = 0 });
        return panel;
    }

    /// <summary>
    /// The result is the larger of the declared column count and the furthest cell end in any row,
    /// and at least 1. With 2 definitions and a row holding 3 unindexed cells, it returns 3.
    /// </summary>
    static int ColumnCount(Table table)
    {
        int columns = table.ColumnDefinitions.Count;
        foreach (var rowBlock in table)
        {
            if (rowBlock is not TableRow tr) continue;
            int col = 0;
            foreach (var cellBlock in tr)
                if (cellBlock is TableCell cell)
                    col = (cell.ColumnIndex >= 0 ? cell.ColumnIndex : col) + Math.Max(1, cell.ColumnSpan);
            columns = Math.Max(columns, col);
        }
        return Math.Max(columns, 1);
    }

    /// <summary>
    /// Columns beyond the declared definitions, and unaligned or left-aligned ones, all map to
    /// Left.
    /// </summary>
    static TextAlignment Alignment(Table table, int column)
        => column < table.ColumnDefinitions.Count
            ? table.ColumnDefinitions[column].Alignment switch
            {
                TableColumnAlign.Center => TextAlignment.Center,
                TableColumnAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            }
            : TextAlignment.Left;

    // A filled block with a soft corner, monospace, no frame.
    static Control Code(CodeBlock code, RenderContext ctx)
    {
        var body = Selectable();
        body.Text = CodeText(code);
        body.FontFamily = MonoFamily;
        // Rounded to a whole size: a body size of 14 gives 14 × 0.92 = 12.88, so 13.
        body.FontSize = Math.Round(ctx.FontSize * CodeScale);
        body.LineHeight = double.NaN;
        body.TextWrapping = TextWrapping.Wrap;
        var border = new Border
        {
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 2, 0, ctx.Gap),
            Child = body,
        };
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("App.SurfaceAlt"));
        border.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("Radius.Sm"));
        return border;
    }

    /// <summary>
    /// Joins the code lines with "\n" and strips trailing newlines, so lines "a" and "" yield "a".
    /// The loop is bounded by Count rather than the length of the backing line array.
    /// </summary>
    static string CodeText(CodeBlock code)
    {
        var lines = code.Lines;
        var sb = new StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(lines.Lines[i].Slice.ToString());
        }
        while (sb.Length > 0 && sb[sb.Length - 1] == '\n')
            sb.Length--;
        return sb.ToString();
    }

    static Control Rule()
    {
        var rule = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 10) };
        rule.Bind(Border.BackgroundProperty, new DynamicResourceExtension("App.Border"));
        return rule;
    }

    static SelectableTextBlock Selectable()
    {
        var text = new SelectableTextBlock();
        // Clears any context flyout set on the control, so right-click opens none.
        text.ContextFlyout = null;
        return text;
    }

    // Inlines compose into ONE SelectableTextBlock per markdown block.
    static SelectableTextBlock Text(ContainerInline inlines, Thickness margin)
    {
        var text = Selectable();
        text.TextWrapping = TextWrapping.Wrap;
        text.Margin = margin;

        // The writer keeps the root collection so link offsets are measured against the block's
        // whole text, even while writing into nested spans.
        var writer = new InlineWriter(text.Inlines);
        // At the top level the root is also the target; nested emphasis and links pass their
        // span's collection instead.
        writer.WriteChildren(inlines, text.Inlines);

        // Links are resolved from the recorded text spans.
        if (writer.Links is { Count: > 0 } links)
            MarkdownLinks.Attach(text, links);
        return text;
    }

    sealed class InlineWriter
    {
        readonly InlineCollection _root;
        /// <summary>
        /// Allocated only when the first link is recorded; it stays null for text with no links.
        /// </summary>
        List<MarkdownLinkSpan>? _links;

        public InlineWriter(InlineCollection root) => _root = root;

        public List<MarkdownLinkSpan>? Links => _links;

        // Current output length of the whole text root.
        int Offset => _root.Text?.Length ?? 0;

        public void WriteChildren(ContainerInline? container, InlineCollection target)
        {
            if (container is null) return;
            for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
                Write(inline, target);
        }

        /// <summary>
        /// Images must be matched before ordinary links, since both are LinkInline. The generic
        /// container case comes last because emphasis and links are containers too. Any other
        /// inline writes nothing.
        /// </summary>
        void Write(Markdig.Syntax.Inlines.Inline inline, InlineCollection target)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    Append(target, literal.Content.ToString());
                    break;
                case EmphasisInline emphasis:
                    WriteEmphasis(emphasis, target);
                    break;
                case CodeInline code:
                    WriteCode(code, target);
                    break;
                case LinkInline image when image.IsImage:
                    WriteChildren(image, target); // alt text only
                    break;
                case LinkInline link:
                    // A dynamic URL, when the parser provides one, takes precedence over the
                    // static Url.
                    WriteLink(link, link.GetDynamicUrl?.Invoke() ?? link.Url, target);
                    break;
                case AutolinkInline auto:
                    // An email autolink displays the address as written but records it with a
                    // "mailto:" prefix.
                    var url = auto.IsEmail ? "mailto:" + auto.Url : auto.Url!;
                    WriteLinkText(auto.Url!, url, target);
                    break;
                case LineBreakInline br:
                    if (br.IsHard) target.Add(new LineBreak());
                    else Append(target, " "); // CommonMark soft break in a wrapped block
                    break;
                case HtmlEntityInline entity:
                    Append(target, entity.Transcoded.ToString());
                    break;
                case ContainerInline container:
                    WriteChildren(container, target);
                    break;
            }
        }

        void WriteEmphasis(EmphasisInline emphasis, InlineCollection target)
        {
            var span = new Span();
            // The delimiter count picks the style: three or more give bold italic, two give bold
            // and one gives italic.
            if (emphasis.DelimiterCount >= 3)
            {
                span.FontWeight = FontWeight.Bold;
                span.FontStyle = FontStyle.Italic;
            }
            else if (emphasis.DelimiterCount == 2)
                span.FontWeight = FontWeight.Bold;
            else
                span.FontStyle = FontStyle.Italic;
            // The span is attached before its children are written into it.
            target.Add(span);
            WriteChildren(emphasis, span.Inlines);
        }

        void WriteCode(CodeInline code, InlineCollection target)
        {
            var run = new Run(code.Content) { FontFamily = MonoFamily };
            target.Add(run);
            // The background binding is made after the run joins the collection.
            run.Bind(TextElement.BackgroundProperty, new DynamicResourceExtension("App.SurfaceAlt"));
        }

        void WriteLink(LinkInline link, string? url, InlineCollection target)
        {
            var span = new Span { TextDecorations = TextDecorations.Underline };
            // The span is added to the tree before its text is written, so the text counts toward
            // Offset and the recorded end lands after it.
            target.Add(span);
            span.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("App.Accent"));
            // Text with no recorded URL is inert: spans record only while they
            // carry a non-empty URL.
            int start = Offset;
            WriteChildren(link, span.Inlines);
            RecordLink(start, url);
        }

        // Autolinks display their raw text as a single run.
        void WriteLinkText(string text, string url, InlineCollection target)
        {
            var run = new Run { TextDecorations = TextDecorations.Underline };
            // The run is added empty, then the start is taken, then the text is set, so end minus
            // start equals the text's length.
            target.Add(run);
            run.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("App.Accent"));
            int start = Offset;
            run.Text = text;
            RecordLink(start, url);
        }

        void RecordLink(int start, string? url)
        {
            int end = Offset;
            // A link with an empty URL, or one that rendered no text (for example, an image with
            // no alt text inside a link), records nothing.
            if (string.IsNullOrEmpty(url) || end <= start)
                return;
            (_links ??= []).Add(new MarkdownLinkSpan(start, end, url));
        }

        static void Append(InlineCollection target, string text)
        {
            // Empty literals are skipped rather than added as empty runs.
            if (text.Length == 0) return;
            target.Add(new Run(text));
        }
    }
}
