/*
 * Reduces untrusted inline HTML or SVG to a restricted subset. Sanitize parses the markup with
 * HtmlAgilityPack and checks node count and nesting depth before changing anything. It then walks
 * a snapshot of all nodes: comments and listed tags are removed, elements inside an svg are
 * filtered against the SVG allow-lists, and the rest against a short HTML list. Next,
 * ValidateExpansion bounds how many elements the remaining SVG id references would draw.
 * ExtractDataImages runs on already-sanitized markup, replaces raster data URIs with prisara-blob
 * references, and returns their bytes. Limit violations throw KmlException.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Prisara.Core.Markup;

public static class InlineHtml
{
    /// <summary>
    /// 96 * 1024 = 98,304 characters. The limit is checked on both the raw input and the sanitized
    /// output.
    /// </summary>
    public const int MaxChars = 96 * 1024;
    /// <summary>
    /// Node count and depth are enforced by ValidateTreeBudget before any rewriting.
    /// </summary>
    public const int MaxNodes = 8192;
    public const int MaxDepth = 48;
    /// <summary>
    /// MaxExpandedElements and MaxReferenceDepth bound ValidateExpansion's element total and
    /// reference chain length.
    /// </summary>
    public const int MaxExpandedElements = 8192;
    public const int MaxReferenceDepth = 128;
    /// <summary>
    /// Blob references take the form prefix plus blob id. IsSealedReference accepts them and
    /// ExtractDataImages writes them.
    /// </summary>
    public const string BlobPrefix = "prisara-blob:";
    /// <summary>
    /// Elements removed together with their subtree. Matching ignores case, so "foreignObject" and
    /// "SCRIPT" both match.
    /// </summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "link", "meta", "base", "iframe", "frame", "frameset", "object", "embed",
        "applet", "form", "input", "button", "textarea", "select", "option", "audio", "video", "source",
        "track", "canvas", "noscript", "template", "head", "foreignobject"
    };
    /// <summary>
    /// Only these attributes survive on non-SVG elements, and their values must still pass
    /// SafeValue.
    /// </summary>
    private static readonly HashSet<string> HtmlAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "colspan", "rowspan", "align", "valign", "width", "height", "alt", "title", "src"
    };
    /// <summary>
    /// Allowed SVG attributes. href, style and paint-like attributes get extra checks in
    /// SanitizeSvgElement.
    /// </summary>
    private static readonly HashSet<string> SvgAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "viewbox", "width", "height", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry", "d", "points",
        "fill", "stroke", "stroke-width", "opacity", "fill-opacity", "stroke-opacity", "transform", "offset",
        "stop-color", "stop-opacity", "font-size", "font-family", "font-weight", "text-anchor", "dominant-baseline",
        "gradientunits", "gradienttransform", "spreadmethod", "id", "href", "xlink:href", "style",
        "preserveaspectratio", "clip-path", "mask", "filter", "version", "xmlns", "xmlns:xlink",
        "stroke-linecap", "stroke-linejoin", "stroke-dasharray", "textlength", "lengthadjust", "pathlength"
    };
    /// <summary>
    /// Only declarations with these property names survive SafeStyle.
    /// </summary>
    private static readonly HashSet<string> SvgStyleProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "stop-color", "stop-opacity", "fill", "stroke", "stroke-width", "opacity", "fill-opacity", "stroke-opacity",
        "font-size", "font-family", "font-weight", "text-anchor", "color", "display", "visibility",
        "stroke-linecap", "stroke-linejoin", "stroke-dasharray"
    };
    /// <summary>
    /// Maps lower-case names to their camel-case SVG spellings. Element names are rewritten from
    /// every entry, but attribute names only from the stop-* entries.
    /// </summary>
    private static readonly Dictionary<string, string> SvgNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["lineargradient"] = "linearGradient",
        ["radialgradient"] = "radialGradient",
        ["clippath"] = "clipPath",
        ["textpath"] = "textPath",
        ["preserveaspectratio"] = "preserveAspectRatio",
        ["viewbox"] = "viewBox",
        ["gradientunits"] = "gradientUnits",
        ["gradienttransform"] = "gradientTransform",
        ["spreadmethod"] = "spreadMethod",
        ["stop-color"] = "stop-color",
        ["stop-opacity"] = "stop-opacity"
    };

    public static string Sanitize(string raw)
    {
        // Blank input returns an empty string without parsing.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        if (raw.Length > MaxChars) throw new KmlException($"Inline HTML exceeds {MaxChars / 1024} KiB.");
        var document = new HtmlDocument { OptionOutputOriginalCase = true, OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
        document.LoadHtml(raw);
        // The budget is checked on the freshly parsed tree, so oversized input fails before any
        // rewriting work.
        ValidateTreeBudget(document.DocumentNode);
        var root = document.DocumentNode;
        // The node list is snapshotted so that removals and replacements during the loop do not
        // disturb the walk. Descendants of removed nodes are still visited but are already
        // detached from the output.
        foreach (var node in root.DescendantsAndSelf().ToList())
        {
            if (node.NodeType == HtmlNodeType.Comment)
            {
                node.Remove();
                continue;
            }
            if (node.NodeType != HtmlNodeType.Element) continue;
            var name = node.Name;
            if (Dropped.Contains(name))
            {
                node.Remove();
                continue;
            }
            // An element gets SVG rules if it is an svg or sits inside one. So an "a" inside an
            // svg keeps href when IsSafeReference accepts it, whereas an HTML "a" loses it.
            if (string.Equals(name, "svg", StringComparison.OrdinalIgnoreCase) ||
                node.Ancestors().Any(a => string.Equals(a.Name, "svg", StringComparison.OrdinalIgnoreCase)))
            {
                SanitizeSvgElement(node);
                continue;
            }
            SanitizeHtmlElement(node);
        }
        // Runs on the filtered tree, so removed elements and stripped references do not count
        // toward the cost.
        ValidateExpansion(root);
        // The parser may wrap content in html/body. When a body exists, only its inner markup is
        // returned.
        var container = root.SelectSingleNode("//body") ?? root;
        var output = container.InnerHtml.Trim();
        // Output length can differ from input length (an added xmlns, re-encoded text), so the
        // limit is checked again.
        if (output.Length > MaxChars) throw new KmlException($"Sanitized inline HTML exceeds {MaxChars / 1024} KiB.");
        return output;
    }

    /// <summary>
    /// Sanitizes a standalone SVG and cuts away everything before the first "&lt;svg". A file with
    /// no svg element left after sanitizing is rejected.
    /// </summary>
    public static string SanitizeSvgFile(string svgText)
    {
        if (string.IsNullOrWhiteSpace(svgText)) throw new KmlException("The SVG is empty.");
        var sanitized = Sanitize(svgText);
        var start = sanitized.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
        if (start < 0) throw new KmlException("The file contains no usable <svg> element.");
        return sanitized[start..];
    }

    private static void SanitizeHtmlElement(HtmlNode node)
    {
        var name = node.Name.ToLowerInvariant();
        // Browsers load an "image" tag as img, so the alias gets the same source check.
        if (name is "img" or "image")
        {
            // A missing src reads as "", which fails both checks, so the image is replaced by its
            // alt text.
            var src = node.GetAttributeValue("src", "");
            if (!IsSafeImageData(src) && !IsSealedReference(src))
            {
                // Decoding before encoding avoids double escaping. An alt of "&amp;" stays
                // "&amp;", while a literal "<b>" becomes the text "&lt;b&gt;".
                var fallback = node.OwnerDocument.CreateTextNode(WebUtility.HtmlEncode(WebUtility.HtmlDecode(node.GetAttributeValue("alt", ""))));
                node.ParentNode?.ReplaceChild(fallback, node);
                return;
            }
        }
        foreach (var attr in node.Attributes.ToList())
        {
            var key = attr.Name.ToLowerInvariant();
            // An attribute is kept only if its name does not start with "on", it is in the
            // allow-list, and its value passes SafeValue.
            if (key.StartsWith("on", StringComparison.Ordinal) || !HtmlAttributes.Contains(key)) attr.Remove();
            else if (!SafeValue(attr.Value ?? "")) attr.Remove();
        }
        // Anchors keep no attributes at all, title included, so an HTML link renders without a
        // target.
        if (name == "a") node.Attributes.RemoveAll();
    }

    private static void SanitizeSvgElement(HtmlNode node)
    {
        // Element names are corrected first, so the xmlns check below sees the final name.
        if (SvgNames.TryGetValue(node.Name, out var correctedName)) node.Name = correctedName;
        foreach (var attr in node.Attributes.ToList())
        {
            var key = attr.Name.ToLowerInvariant();
            if (key.StartsWith("on", StringComparison.Ordinal)) { attr.Remove(); continue; }
            if (key == "class") { attr.Remove(); continue; }
            if (!SvgAttributes.Contains(key)) { attr.Remove(); continue; }
            // The stop-* entries map to themselves, and other mapped attributes such as viewbox
            // are not renamed here.
            if (SvgNames.TryGetValue(key, out var correctedAttr) && correctedAttr.StartsWith("stop", StringComparison.Ordinal))
                attr.Name = correctedAttr;
            if (key is "href" or "xlink:href")
            {
                // href survives only as a #fragment, a non-SVG image data URI, or a sealed blob
                // reference.
                if (!IsSafeReference(attr.Value ?? "")) attr.Remove();
                continue;
            }
            if (key == "style")
            {
                // The style value is rebuilt from its allowed declarations; if none remain, the
                // attribute is dropped.
                var cleaned = SafeStyle(attr.Value ?? "");
                if (cleaned.Length == 0) attr.Remove(); else attr.Value = cleaned;
                continue;
            }
            // The "is ... or ..." pattern binds before &&, so the paint check applies to all five
            // names. Their url() values may only point to #ids.
            if (key is "fill" or "stroke" or "filter" or "mask" or "clip-path" && !IsSafePaint(attr.Value ?? ""))
            {
                attr.Remove();
                continue;
            }
            if (!SafeValue(attr.Value ?? "")) attr.Remove();
        }
        // A root svg without xmlns gets the SVG namespace so it is recognized as SVG when served
        // on its own.
        if (string.Equals(node.Name, "svg", StringComparison.OrdinalIgnoreCase) && node.Attributes["xmlns"] is null)
            node.SetAttributeValue("xmlns", "http://www.w3.org/2000/svg");
    }

    private static bool SafeValue(string value)
    {
        // Trimming and lower-casing come before the substring checks, so "  JAVASCRIPT:x" is
        // caught the same as "javascript:x". A match anywhere in the value rejects it.
        var normalized = value.Trim().ToLowerInvariant();
        return !normalized.Contains("javascript:", StringComparison.Ordinal)
            && !normalized.Contains("vbscript:", StringComparison.Ordinal)
            && !normalized.Contains("data:text/html", StringComparison.Ordinal)
            && !normalized.Contains("expression(", StringComparison.Ordinal)
            && !normalized.Contains("@import", StringComparison.Ordinal);
    }

    private static bool IsSafeReference(string value)
    {
        var normalized = value.Trim();
        // Accepts a safe #fragment, a non-SVG image data URI, or a blob reference.
        return (normalized.StartsWith('#') && SafeValue(normalized)) ||
            IsSafeImageData(normalized) || IsSealedReference(normalized);
    }

    /// <summary>
    /// The prefix must match exactly, case included, and be followed by a valid blob id.
    /// </summary>
    public static bool IsSealedReference(string value)
    {
        var canon = value.Trim();
        return canon.StartsWith(BlobPrefix, StringComparison.Ordinal)
            && IsBlobId(canon[BlobPrefix.Length..]);
    }

    /// <summary>
    /// Allows 1 to 64 ASCII letters, digits, '-' or '_'. Ids made by ExtractDataImages are 17
    /// characters: "v" plus 16 hex digits.
    /// </summary>
    public static bool IsBlobId(string id) =>
        id.Length is >= 1 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    // Two-phase encode: data:image/* URIs become tiny internal references
    // and their bytes are returned alongside the rewritten markup.
    public static (string Sanitized, IReadOnlyList<InlineImage> Images) ExtractDataImages(string sanitized)
    {
        if (string.IsNullOrWhiteSpace(sanitized)) return ("", Array.Empty<InlineImage>());
        var document = new HtmlDocument { OptionOutputOriginalCase = true, OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
        document.LoadHtml(sanitized);
        // Images are keyed by a content hash, so identical images are stored once and the
        // duplicate buffer is zeroed.
        var images = new Dictionary<string, InlineImage>(StringComparer.Ordinal);
        foreach (var node in document.DocumentNode.DescendantsAndSelf().ToList())
        {
            if (node.NodeType != HtmlNodeType.Element) continue;
            // Only img/image elements are rewritten, and only in their src, href and xlink:href
            // attributes.
            if (node.Name.ToLowerInvariant() is not ("img" or "image")) continue;
            foreach (var attr in node.Attributes.ToList())
            {
                var key = attr.Name.ToLowerInvariant();
                if (key is not ("src" or "href" or "xlink:href")) continue;
                var value = (attr.Value ?? "").Trim();
                if (!value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) continue;
                var comma = value.IndexOf(',');
                if (comma < 0) continue;
                var meta = value[..comma].ToLowerInvariant();
                if (meta.Contains("svg+xml", StringComparison.Ordinal)) continue;
                // The MIME type is the text after "data:", cut at the first ';'. For example,
                // "data:image/png;base64" gives "image/png".
                var mime = meta["data:".Length..];
                var param = mime.IndexOf(';');
                if (param >= 0) mime = mime[..param];
                if (mime is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp")) continue;
                byte[] bytes;
                try
                {
                    // A header ending in ";base64" is base64-decoded; otherwise the payload is
                    // percent-decoded and UTF-8 encoded. Malformed base64 leaves the attribute
                    // unchanged.
                    bytes = meta.EndsWith(";base64", StringComparison.Ordinal)
                        ? Convert.FromBase64String(value[(comma + 1)..])
                        : System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(value[(comma + 1)..]));
                }
                catch (FormatException) { continue; }
                // The id is "v" plus the first 16 hex digits of the SHA-256 of the bytes,
                // lower-cased. This passes IsBlobId.
                var id = "v" + Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 16).ToLowerInvariant();
                if (!images.ContainsKey(id)) images[id] = new InlineImage(id, mime, bytes);
                else CryptographicOperations.ZeroMemory(bytes);
                // Duplicates are rewritten too, so every copy points at the same stored id.
                attr.Value = BlobPrefix + id;
            }
        }
        var container = document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode;
        return (container.InnerHtml.Trim(), images.Values.ToList());
    }

    public static bool IsSafeImageData(string value)
    {
        var normalized = value.Trim();
        // The data URI must start with "data:image/" and pass SafeValue. svg+xml is rejected only
        // in the header before the comma; with no comma, the whole value counts as header.
        if (!normalized.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || !SafeValue(normalized)) return false;
        var comma = normalized.IndexOf(',');
        var metadata = comma < 0 ? normalized : normalized[..comma];
        return !metadata.Contains("svg+xml", StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateTreeBudget(HtmlNode root)
    {
        // An explicit stack instead of recursion means deep input hits the depth limit rather than
        // the call stack. The root is depth 0, and text nodes count toward MaxNodes.
        var stack = new Stack<(HtmlNode Node, int Depth)>();
        stack.Push((root, 0));
        var count = 0;
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            if (++count > MaxNodes) throw new KmlException($"Inline HTML exceeds {MaxNodes} nodes.");
            if (depth > MaxDepth) throw new KmlException($"Inline HTML exceeds {MaxDepth} levels of nesting.");
            foreach (var child in node.ChildNodes) stack.Push((child, depth + 1));
        }
    }

    /// <summary>
    /// Estimates drawn elements: each element counts 1, plus the cost of its rendering children,
    /// plus the cost of every element its href="#id" or url(#id) values point to.
    /// </summary>
    private static void ValidateExpansion(HtmlNode root)
    {
        var elements = root.DescendantsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element).ToList();
        var byId = new Dictionary<string, HtmlNode>(StringComparer.Ordinal);
        foreach (var element in elements)
        {
            var id = element.GetAttributeValue("id", "");
            // TryAdd keeps the first element for a duplicated id.
            if (id.Length > 0) byId.TryAdd(id, element);
        }
        var memo = new Dictionary<HtmlNode, long>();
        var visiting = new HashSet<HtmlNode>();
        long Cost(HtmlNode node, int depth)
        {
            // A target's cost is memoized but added again at each reference. A 100-element group
            // referenced 100 times costs about 10,000 and throws.
            if (memo.TryGetValue(node, out var cached)) return cached;
            if (depth > MaxReferenceDepth)
                throw new KmlException($"Inline SVG references nest more than {MaxReferenceDepth} deep.");
            // visiting holds the current reference path; meeting a node already on it means a
            // cycle.
            if (!visiting.Add(node)) throw new KmlException("Inline SVG references form a cycle.");
            long total = 1;
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType != HtmlNodeType.Element) continue;
                // Non-rendering children count 1 without descending, since their content is costed
                // only when something references them.
                total += NonRendering.Contains(child.Name) ? 1 : Cost(child, depth + 1);
                // Checking after every addition stops a runaway total early.
                if (total > MaxExpandedElements) throw TooExpensive();
            }
            foreach (var target in ReferencedBy(node, byId))
            {
                total += Cost(target, depth + 1);
                if (total > MaxExpandedElements) throw TooExpensive();
            }
            visiting.Remove(node);
            return memo[node] = total;
        }
        // Elements that are non-rendering containers, or inside one, are skipped as roots; they
        // are costed only through references.
        foreach (var element in elements)
        {
            if (element.Ancestors().Any(a => NonRendering.Contains(a.Name)) || NonRendering.Contains(element.Name))
                continue;
            Cost(element, 0);
        }
    }

    private static KmlException TooExpensive() =>
        new($"Inline SVG would draw more than {MaxExpandedElements} elements once its references are expanded.");

    /// <summary>
    /// Yields the target for a href "#id" and for each url(#id) in any other attribute, style
    /// included. Unknown ids are ignored.
    /// </summary>
    private static IEnumerable<HtmlNode> ReferencedBy(HtmlNode node, Dictionary<string, HtmlNode> byId)
    {
        foreach (var attr in node.Attributes)
        {
            var value = attr.Value ?? "";
            var key = attr.Name.ToLowerInvariant();
            if (key is "href" or "xlink:href")
            {
                var trimmed = value.Trim();
                if (trimmed.StartsWith('#') && byId.TryGetValue(trimmed[1..], out var target))
                    yield return target;
            }
            else if (value.Contains("url(", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Match match in UrlRef.Matches(value))
                    if (byId.TryGetValue(match.Groups[1].Value, out var target))
                        yield return target;
            }
        }
    }

    /// <summary>
    /// Captures the id after "url(", an optional quote and '#', stopping at ')', a quote or
    /// whitespace. For example, url('#g1') gives g1.
    /// </summary>
    private static readonly Regex UrlRef = new(@"url\(\s*['""]?#([^)'""\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> NonRendering = new(StringComparer.OrdinalIgnoreCase)
    {
        "defs", "symbol", "pattern", "mask", "clippath", "marker", "lineargradient", "radialgradient", "filter"
    };

    /// <summary>
    /// Values without url() need only pass SafeValue. Otherwise every url( must close, and its
    /// target, with quotes trimmed, must start with '#'. "url(#grad) red" passes; "url(x.png)" and
    /// an unclosed "url(#a" fail.
    /// </summary>
    private static bool IsSafePaint(string value)
    {
        var normalized = value.Trim();
        if (!SafeValue(normalized)) return false;
        var lower = normalized.ToLowerInvariant();
        if (!lower.Contains("url(", StringComparison.Ordinal)) return true;
        var index = 0;
        while ((index = lower.IndexOf("url(", index, StringComparison.Ordinal)) >= 0)
        {
            var start = index + 4;
            var end = lower.IndexOf(')', start);
            if (end < 0 || !lower[start..end].Trim().Trim('"', '\'').StartsWith('#'))
                return false;
            index = end + 1;
        }
        return true;
    }

    /// <summary>
    /// Splits on ';' and drops declarations with no name before ':', disallowed properties, unsafe
    /// values and non-fragment url() targets. Survivors are rejoined as "prop: value; prop: value",
    /// so "fill: red; position: absolute" becomes "fill: red".
    /// </summary>
    private static string SafeStyle(string value)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var declaration in value.Split(';'))
        {
            var separator = declaration.IndexOf(':');
            if (separator <= 0) continue;
            var property = declaration[..separator].Trim();
            var propertyValue = declaration[(separator + 1)..].Trim();
            var hasUnsafePaintReference = propertyValue.Contains("url(", StringComparison.OrdinalIgnoreCase)
                && !IsSafePaint(propertyValue);
            if (!SvgStyleProperties.Contains(property) || !SafeValue(propertyValue) || hasUnsafePaintReference)
                continue;
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(property).Append(": ").Append(propertyValue);
        }
        return sb.ToString();
    }
}

/// <summary>
/// Carries only a message; it is thrown for every size, depth, cycle and expansion limit here, and
/// for unusable SVG files.
/// </summary>
public sealed class KmlException(string message) : Exception(message);
