/*
 * Turns an HTML fragment into a tree of Avalonia controls. Build sanitizes the markup through
 * InlineHtml, parses it with HtmlAgilityPack, and passes each top-level node to BuildBlock.
 * BuildBlock picks a control by tag: containers, text blocks, lists, tables, SVG or images. Inline
 * elements are flattened by AddInlines into the Runs of a single TextBlock. A Ctx record carries
 * brushes, fonts, size, centering, whitespace mode, the unlocked-visual map and the unlock
 * callback down the recursion, changed only through with-copies so a child's settings never reach
 * its siblings. Blob-referenced images are drawn from the visuals map when present; otherwise a
 * card's button hands the missing ids to the unlock callback.
 */
using System.Net;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using HtmlAgilityPack;
using Prisara.Core.Markup;

namespace Prisara.Browser;

internal static class HtmlBlockView
{
    /// <summary>
    /// A blob's content, keyed in the visuals map by its id. Mime is appended after "data:"
    /// wherever it is used, and Bytes are either base64-encoded into SVG markup or decoded as an
    /// image.
    /// </summary>
    public sealed record UnlockedVisual(string Mime, byte[] Bytes);

    /// <summary>
    /// Always returns a control: the panel of top-level blocks, a muted notice when no block
    /// produced one, or a small error text when sanitizing, parsing or building throws. visuals
    /// defaults to an empty ordinal map; a null unlock leaves every unlock button disabled.
    /// </summary>
    public static Control Build(
        string html,
        IBrush text,
        IBrush muted,
        IBrush accent,
        FontFamily body,
        FontFamily mono,
        double size,
        IReadOnlyDictionary<string, UnlockedVisual>? visuals = null,
        Action<IReadOnlyList<string>>? unlock = null)
    {
        try
        {
            // Sanitizing comes before parsing, so every later step only sees markup that
            // InlineHtml let through.
            html = InlineHtml.Sanitize(html);
            var document = new HtmlDocument
            {
                OptionOutputOriginalCase = true,
                OptionFixNestedTags = true,
                OptionAutoCloseOnEnd = true,
            };
            document.LoadHtml(html);
            // A fragment without a body element is walked from the document node itself.
            var root = document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode;
            // The starting context is not centered and collapses whitespace.
            var context = new Ctx(text, muted, accent, body, mono, size, false, false, visuals ?? NoVisuals, unlock);
            var panel = new StackPanel { Spacing = 8 };
            foreach (var child in root.ChildNodes)
            {
                var control = BuildBlock(child, context);
                if (control is not null) panel.Children.Add(control);
            }
            // Comments, whitespace-only text and images that BuildImage rejects add nothing, so a
            // fragment made only of those ends up with the notice.
            return panel.Children.Count == 0
                ? new TextBlock { Text = "(empty inline visual)", Foreground = muted, FontSize = size }
                : panel;
        }
        catch (Exception ex)
        {
            // The exception message is appended to the notice, and the font size is fixed at 10
            // instead of following size.
            return new TextBlock
            {
                Text = "inline html/svg could not be rendered · " + ex.Message,
                Foreground = muted,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }

    /// <summary>
    /// Render settings passed down by value. Elements change Center, Pre and Size through
    /// with-copies, so each change affects only that element's subtree.
    /// </summary>
    private sealed record Ctx(
        IBrush Text,
        IBrush Muted,
        IBrush Accent,
        FontFamily Body,
        FontFamily Mono,
        double Size,
        bool Center,
        bool Pre,
        IReadOnlyDictionary<string, UnlockedVisual> Visuals,
        Action<IReadOnlyList<string>>? Unlock);

    /// <summary>
    /// Maps one node to a control or null. Null means the node draws nothing, and callers either
    /// skip it or put an empty TextBlock in its place.
    /// </summary>
    private static Control? BuildBlock(HtmlNode node, Ctx ctx)
    {
        if (node.NodeType == HtmlNodeType.Comment) return null;
        if (node.NodeType == HtmlNodeType.Text)
        {
            var content = Normalize(node.InnerText, ctx.Pre);
            // Whitespace between block elements collapses to a space, which draws no text.
            return string.IsNullOrWhiteSpace(content) ? null : new TextBlock
            {
                Text = content,
                Foreground = ctx.Text,
                FontFamily = ctx.Body,
                FontSize = ctx.Size,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = ctx.Center ? TextAlignment.Center : TextAlignment.Left,
            };
        }
        // Any other node type produces nothing.
        if (node.NodeType != HtmlNodeType.Element) return null;

        var name = node.Name.ToLowerInvariant();
        switch (name)
        {
            case "svg":
                return BuildSvg(node, ctx);
            case "img":
                return BuildImage(node, ctx);
            case "br":
                // A block-level br becomes a one-space TextBlock that takes a line in the parent
                // panel. Inside text, AddInlines turns br into a LineBreak instead.
                return new TextBlock { Text = " " };
            case "hr":
                return new Border { Height = 1, Background = ctx.Muted, Opacity = 0.35, Margin = new Thickness(0, 4) };
            case "h1": case "h2": case "h3": case "h4":
                // Heading sizes add to the base size: with size 14, h1 is 27, h2 21, h3 17 and h4
                // 15. h5 and h6 are not listed, so they reach the default branch and become
                // containers.
                return TextBlockFor(node, ctx, ctx.Size + (name switch { "h1" => 13, "h2" => 7, "h3" => 3, _ => 1 }), bold: true);
            case "div": case "section": case "article": case "main": case "body": case "html":
            case "header": case "footer": case "nav": case "aside": case "figure": case "figcaption":
            case "blockquote": case "center": case "p":
                // Blockquote draws a 2-pixel accent bar on its left and turns centering off for
                // its content. Every other tag in this group can only turn centering on, so
                // centering from an outer center stays in force.
                if (name == "blockquote")
                    return new Border
                    {
                        BorderBrush = ctx.Accent,
                        BorderThickness = new Thickness(2, 0, 0, 0),
                        Padding = new Thickness(10, 0, 0, 0),
                        Child = Container(node, ctx with { Center = false }),
                    };
                return Container(node, ctx with { Center = ctx.Center || name == "center" });
            case "pre":
                // Pre keeps the text's whitespace and uses the mono font half a point below the
                // base size.
                return TextBlockFor(node, ctx with { Pre = true }, ctx.Size - 0.5, mono: true);
            case "ul": case "ol":
                return BuildList(node, ctx, ordered: name == "ol");
            case "table":
                return BuildTable(node, ctx);
            case "tr":
                // A tr reached as a block is laid out as a horizontal row of its cells. BuildTable
                // places the cells of a table's rows itself.
                return BuildTableRow(node, ctx);
            default:
                // Listed inline tags become one wrapped TextBlock. Every other tag, including li,
                // td and th, is treated as a container of blocks.
                if (IsInline(name)) return TextBlockFor(node, ctx, ctx.Size, mono: name == "code");
                return Container(node, ctx);
        }
    }

    /// <summary>
    /// Stacks each child's control vertically. Centering aligns the panel itself, while text blocks
    /// inside also center through TextAlignment.
    /// </summary>
    private static Control Container(HtmlNode node, Ctx ctx)
    {
        var panel = new StackPanel { Spacing = 6 };
        if (ctx.Center) panel.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var child in node.ChildNodes)
        {
            var c = BuildBlock(child, ctx);
            if (c is not null) panel.Children.Add(c);
        }
        return panel;
    }

    /// <summary>
    /// Line height is the size times 1.45, rounded to one decimal: size 14 gives 20.3. Whitespace
    /// is kept only when the incoming context already has Pre set.
    /// </summary>
    private static TextBlock TextBlockFor(HtmlNode node, Ctx ctx, double size, bool bold = false, bool mono = false)
    {
        var block = new TextBlock
        {
            Foreground = ctx.Text,
            FontFamily = mono ? ctx.Mono : ctx.Body,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = ctx.Center ? TextAlignment.Center : TextAlignment.Left,
            LineHeight = Math.Round(size * 1.45, 1),
        };
        // Runs take the block's size, so headings and pre keep theirs.
        AddInlines(block.Inlines, node, ctx with { Size = size }, new InlineStyle(Bold: bold, Code: mono), preserveWhitespace: ctx.Pre);
        return block;
    }

    /// <summary>
    /// Formatting flags gathered on the way down. Each nested element only adds flags through
    /// with-copies, so an inner element can never clear an outer one's flag.
    /// </summary>
    private sealed record InlineStyle(bool Bold = false, bool Italic = false, bool Underline = false, bool Strike = false, bool Code = false, bool Link = false);

    /// <summary>
    /// Appends Runs and LineBreaks for all text under the node to one InlineCollection. It recurses
    /// into nested elements, passing the style built so far.
    /// </summary>
    private static void AddInlines(InlineCollection inlines, HtmlNode node, Ctx ctx, InlineStyle style, bool preserveWhitespace)
    {
        // The element's own style applies to its text, whether it is a block's root or nested.
        style = node.Name.ToLowerInvariant() switch
        {
            "strong" or "b" => style with { Bold = true },
            "em" or "i" => style with { Italic = true },
            "u" => style with { Underline = true },
            "strike" or "del" or "s" => style with { Strike = true },
            "code" => style with { Code = true },
            "a" => style with { Link = true, Underline = true },
            _ => style,
        };
        foreach (var child in node.ChildNodes)
        {
            switch (child.NodeType)
            {
                case HtmlNodeType.Text:
                    var text = Normalize(child.InnerText, preserveWhitespace);
                    // Only empty text is dropped; a lone space is kept so words on either side of
                    // an inline tag stay apart.
                    if (text.Length == 0) break;
                    var inline = new Run
                    {
                        Text = text,
                        FontFamily = style.Code ? ctx.Mono : ctx.Body,
                        FontSize = ctx.Size,
                        FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal,
                        FontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal,
                        Foreground = style.Link ? ctx.Accent : ctx.Text,
                    };
                    // Underline takes precedence, so text that is struck and also underlined or
                    // linked shows only the underline.
                    if (style.Underline || style.Link) inline.TextDecorations = TextDecorations.Underline;
                    else if (style.Strike) inline.TextDecorations = TextDecorations.Strikethrough;
                    inlines.Add(inline);
                    break;
                case HtmlNodeType.Element:
                    var childName = child.Name.ToLowerInvariant();
                    if (childName == "br")
                    {
                        inlines.Add(new LineBreak());
                        break;
                    }
                    // These tags cannot be expressed as runs, so their whole subtree is left out
                    // of the text.
                    if (childName is "svg" or "img" or "table" or "ul" or "ol" or "div") break;
                    // A nested pre switches whitespace preservation on for its subtree, and it
                    // stays on for every deeper element.
                    AddInlines(inlines, child, ctx, style, preserveWhitespace || childName == "pre");
                    break;
            }
        }
    }

    /// <summary>
    /// Only direct li children become rows. Text and elements not wrapped in li are ignored.
    /// </summary>
    private static Control BuildList(HtmlNode node, Ctx ctx, bool ordered)
    {
        var stack = new StackPanel { Spacing = 4 };
        var items = node.ChildNodes
            .Where(n => n.NodeType == HtmlNodeType.Element && n.Name.Equals("li", StringComparison.OrdinalIgnoreCase))
            .ToList();
        for (var index = 0; index < items.Count; index++)
        {
            // The marker column is 22 pixels wide and the item takes the rest. Ordered markers
            // always count from 1.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*") };
            row.Children.Add(new TextBlock
            {
                Text = ordered ? (index + 1) + "." : "•",
                Foreground = ctx.Accent,
                FontFamily = ctx.Mono,
                FontSize = ctx.Size,
                Margin = new Thickness(0, 0, 4, 0),
            });
            // An li reaches the default branch of BuildBlock and becomes a Container, so its
            // content is laid out as blocks.
            var content = BuildBlock(items[index], ctx with { Center = false }) ?? new TextBlock { Text = "" };
            row.Children.Add(content);
            Grid.SetColumn(content, 1);
            stack.Children.Add(row);
        }
        return stack;
    }

    private static Control BuildTable(HtmlNode node, Ctx ctx)
    {
        // Descendants also finds rows inside thead, tbody or tfoot, not just direct children of
        // the table.
        var rows = node.Descendants()
            .Where(n => n.NodeType == HtmlNodeType.Element && n.Name.Equals("tr", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A table without any tr is rendered as a plain container of its children.
        if (rows.Count == 0) return Container(node, ctx);
        // The column count is the widest row's cell count, with a minimum of 1. Rows of 2, 3 and 1
        // cells give three star columns, and the shorter rows leave their trailing columns empty.
        var columns = Math.Max(1, rows.Max(r => Cells(r).Count));
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", columns))),
        };
        foreach (var _ in rows) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var r = 0; r < rows.Count; r++)
        {
            var cells = Cells(rows[r]);
            for (var c = 0; c < cells.Count && c < columns; c++)
            {
                var content = BuildBlock(cells[c], ctx with { Center = false }) ?? new TextBlock { Text = "" };
                // Each cell gets only a bottom border in the muted brush, which draws a horizontal
                // rule under every row.
                var border = new Border { Padding = new Thickness(6, 4), BorderBrush = ctx.Muted, BorderThickness = new Thickness(0, 0, 0, 1), Child = content };
                grid.Children.Add(border);
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
            }
        }
        return grid;
    }

    private static Control BuildTableRow(HtmlNode node, Ctx ctx)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var cell in Cells(node))
            panel.Children.Add(BuildBlock(cell, ctx) ?? new TextBlock { Text = "" });
        return panel;
    }

    /// <summary>
    /// Direct td and th children of a row, matched without regard to case.
    /// </summary>
    private static List<HtmlNode> Cells(HtmlNode row) => row.ChildNodes
        .Where(n => n.NodeType == HtmlNodeType.Element && (n.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || n.Name.Equals("th", StringComparison.OrdinalIgnoreCase)))
        .ToList();

    /// <summary>
    /// Works on the element's own markup string rather than on its parsed children.
    /// </summary>
    private static Control BuildSvg(HtmlNode node, Ctx ctx)
    {
        try
        {
            var markup = node.OuterHtml;
            // Sealed ids are taken from the markup before resolution, so the card lists exactly
            // the blob ids that had no entry in the visuals map.
            var sealedIds = SealedIds(markup, ctx.Visuals);
            var resolved = ResolveBlobReferences(markup, ctx.Visuals);
            // Adds the SVG namespace to the opening tag when no xmlns attribute appears anywhere
            // in the markup.
            if (!resolved.Contains("xmlns=", StringComparison.Ordinal))
                resolved = resolved.Replace("<svg", "<svg xmlns=\"http://www.w3.org/2000/svg\"", StringComparison.OrdinalIgnoreCase);
            var source = SvgSource.LoadFromSvg(resolved);
            var image = new Image
            {
                Source = new SvgImage { Source = source },
                Stretch = Stretch.Uniform,
                MaxWidth = 760,
                MaxHeight = 560,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // When every blob was resolved, the image stands alone; otherwise the unlock card goes
            // below it.
            if (sealedIds.Count == 0) return image;
            var column = new StackPanel { Spacing = 6 };
            column.Children.Add(image);
            column.Children.Add(SealedImageCard(sealedIds, ctx));
            return column;
        }
        catch (Exception ex)
        {
            return new TextBlock { Text = "inline svg could not be rendered · " + ex.Message, Foreground = ctx.Muted, FontSize = 9, TextWrapping = TextWrapping.Wrap };
        }
    }

    /// <summary>
    /// Returns null when SealedSurfacePolicy rejects the src, when a blob id is malformed, and for
    /// anything other than a blob or a data:image URL. In each of these cases the image leaves no
    /// trace.
    /// </summary>
    private static Control? BuildImage(HtmlNode node, Ctx ctx)
    {
        var src = node.GetAttributeValue("src", "");
        if (!SealedSurfacePolicy.AllowsSubresource(src)) return null;
        if (src.StartsWith(BlobPrefix, StringComparison.Ordinal))
        {
            // For src "prisara-blob:chart_1" the id is "chart_1". IsBlobId then applies the same 1
            // to 64 character rule as the BlobReference pattern.
            var id = src[BlobPrefix.Length..];
            if (!IsBlobId(id)) return null;
            if (ctx.Visuals.TryGetValue(id, out var visual)) return BuildUnlockedImage(visual, ctx);
            return SealedImageCard([id], ctx);
        }
        if (!src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // The header before the first comma decides the decoding. For
            // "data:image/svg+xml;base64,..." the header is "data:image/svg+xml;base64", so the
            // payload is base64-decoded.
            var comma = src.IndexOf(',');
            if (comma < 0) return null;
            var header = src[..comma];
            var data = src[(comma + 1)..];
            var bytes = header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(data)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
            return BuildImageFromBytes(header, bytes, ctx);
        }
        catch (Exception ex)
        {
            return new TextBlock { Text = "inline image could not be rendered · " + ex.Message, Foreground = ctx.Muted, FontSize = 9 };
        }
    }

    private static Control BuildUnlockedImage(UnlockedVisual visual, Ctx ctx)
    {
        // Prefixing "data:" gives the same header shape as a data URL, so BuildImageFromBytes can
        // look for svg+xml in it.
        try { return BuildImageFromBytes("data:" + visual.Mime, visual.Bytes, ctx); }
        catch (Exception ex) { return new TextBlock { Text = "sealed image could not be rendered · " + ex.Message, Foreground = ctx.Muted, FontSize = 9 }; }
    }

    private static Control BuildImageFromBytes(string header, byte[] bytes, Ctx ctx)
    {
        // SVG content is passed through InlineHtml.SanitizeSvgFile before it is loaded. Every
        // other type is decoded as a bitmap from the bytes.
        if (header.Contains("svg+xml", StringComparison.OrdinalIgnoreCase))
        {
            var source = SvgSource.LoadFromSvg(InlineHtml.SanitizeSvgFile(Encoding.UTF8.GetString(bytes)));
            return new Image { Source = new SvgImage { Source = source }, Stretch = Stretch.Uniform, MaxWidth = 760, MaxHeight = 560, HorizontalAlignment = HorizontalAlignment.Left };
        }
        using var stream = new MemoryStream(bytes);
        return new Image { Source = new Bitmap(stream), Stretch = Stretch.Uniform, MaxWidth = 760, MaxHeight = 560, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Label and button text turn plural for more than one id: ids "a" and "b" give "SEALED IMAGES
    /// · a, b" and "UNLOCK SEALED IMAGES".
    /// </summary>
    private static Control SealedImageCard(IReadOnlyList<string> ids, Ctx ctx)
    {
        var plural = ids.Count > 1;
        var label = "SEALED IMAGE" + (plural ? "S" : "") + " · " + string.Join(", ", ids);
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = label, Foreground = ctx.Muted, FontFamily = ctx.Mono, FontSize = 9.5, TextWrapping = TextWrapping.Wrap });
        var button = new Button
        {
            Content = "UNLOCK SEALED IMAGE" + (plural ? "S" : ""),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 5),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Background = ctx.Accent,
            Foreground = Brushes.Black,
            IsEnabled = ctx.Unlock is not null,
        };
        // The handler passes exactly the ids shown on the card, using the callback from the
        // context that built it.
        button.Click += (_, _) => ctx.Unlock?.Invoke(ids);
        stack.Children.Add(button);
        return stack;
    }

    /// <summary>
    /// Unresolved blob ids, each listed once in order of first appearance and compared ordinally.
    /// </summary>
    private static List<string> SealedIds(string markup, IReadOnlyDictionary<string, UnlockedVisual> visuals)
        => BlobReference.Matches(markup).Select(m => m.Groups[1].Value)
            .Where(id => !visuals.ContainsKey(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Replaces every blob reference, so the SVG loader never sees the blob scheme. Known ids
    /// become base64 data URLs built from their Mime and Bytes, and unknown ids become
    /// PlaceholderData.
    /// </summary>
    private static string ResolveBlobReferences(string markup, IReadOnlyDictionary<string, UnlockedVisual> visuals)
        => BlobReference.Replace(markup, match =>
        {
            var id = match.Groups[1].Value;
            return visuals.TryGetValue(id, out var visual)
                ? "data:" + visual.Mime + ";base64," + Convert.ToBase64String(visual.Bytes)
                : PlaceholderData;
        });

    /// <summary>
    /// Uses the same character set and length limits as the BlobReference pattern.
    /// </summary>
    private static bool IsBlobId(string id)
        => id.Length is >= 1 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private const string BlobPrefix = "prisara-blob:";
    private const string PlaceholderData = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAALSURBVBhXY2AAAgAABQABqtXIUQAAAABJRU5ErkJggg==";
    /// <summary>
    /// Capture group 1 holds the id. The pattern is unanchored, so it matches in any attribute or
    /// text within the markup.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BlobReference = new(@"prisara-blob:([A-Za-z0-9_-]{1,64})", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly IReadOnlyDictionary<string, UnlockedVisual> NoVisuals = new Dictionary<string, UnlockedVisual>(StringComparer.Ordinal);

    /// <summary>
    /// Tags rendered through TextBlockFor. AddInlines gives span, small, big, sub and sup no
    /// styling of their own, so they show as plain text.
    /// </summary>
    private static bool IsInline(string name) => name is "b" or "strong" or "i" or "em" or "u" or "s" or "strike" or "a" or "span" or "code" or "small" or "big" or "sub" or "sup" or "del";

    private static readonly System.Text.RegularExpressions.Regex Whitespace = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Decodes entities first. Unless preserve is set, it then collapses each run of whitespace,
    /// newlines included, to one space, so "a \n  b" becomes "a b".
    /// </summary>
    private static string Normalize(string value, bool preserve)
    {
        var decoded = WebUtility.HtmlDecode(value);
        return preserve ? decoded : Whitespace.Replace(decoded, " ");
    }
}
