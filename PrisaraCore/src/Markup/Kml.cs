/*
 * Turns a KML string into a PageView. Parse applies size limits, reads with a restricted XmlReader
 * and checks the root and version. Validate then runs an element and attribute allow-list over the
 * whole tree before Walk flattens the body into a list of PageBlocks. Layout containers disappear
 * in that flattening, and content blocks keep their document order. AddShop folds each shop into
 * one block plus a Blob block for each product picture. Enrich runs separately, copying byte sizes
 * from a SealedDocument into blocks that name one of its blobs.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Prisara.Core;
using Prisara.Core.Documents;

namespace Prisara.Core.Markup;

/// <summary>Parses KML v1 into a bounded, closed block tree and sanitises inline HTML.</summary>
public static class Kml
{
    /// <summary>The most product tags a page may declare.</summary>
    public const int MaxTags = 8;

    /// <summary>The most products one <c>&lt;shop&gt;</c> may list.</summary>
    public const int MaxProducts = 24;

    /// <summary>
    ///     <c>protected</c> material sits behind the consent gate.
    ///     <c>public</c> is the default a bare V1 page means.
    /// </summary>
    private static bool IsProtected(XElement e)
    {
        // Example: no access attribute or access="public" gives false, access="protected" gives
        // true, and access="Protected" throws, because the match is case-sensitive.
        return (string?)e.Attribute("access") switch
        {
            "public" or null => false,
            "protected" => true,
            var other => throw new KmlException($"access=\"{other}\" is not valid; use public or protected."),
        };
    }

    /// <summary>Parses and validates a KML document; the host marks where it was fetched from.</summary>
    public static PageView Parse(string xml, string host)
    {
        // Whitespace-only input is rejected here as well.
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new KmlException("Empty document.");
        }

        // Length counts UTF-16 characters, not bytes, so the 512 * 1024 = 524,288 limit applies to
        // characters; the same text can take more than 512 KiB once encoded.
        if (xml.Length > 512 * 1024)
        {
            throw new KmlException("Document exceeds 512 KiB.");
        }

        // With DTDs prohibited and no resolver, entity declarations and external references cannot
        // load. Comments and processing instructions are dropped before Validate sees the tree.
        // The 600,000-character cap applies while reading.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreProcessingInstructions = true, MaxCharactersInDocument = 600_000 };
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            throw new KmlException("Malformed XML: " + e.Message);
        }

        var root = document.Root ?? throw new KmlException("Missing root element.");
        // Only the local name is checked here; a namespaced root is rejected later by Validate.
        if (root.Name.LocalName != "kml")
        {
            throw new KmlException("Root element must be <kml>.");
        }

        // The version must be exactly the string "1"; "1.0" or a missing v fails.
        if ((string?)root.Attribute("v") != "1")
        {
            throw new KmlException("Only KML v=\"1\" is supported.");
        }

        // The allow-list covers head and body before any block is built, so Walk's default branch
        // only sees allowed names it has no case for.
        Validate(root);
        var head = root.Element("head");
        // A missing head or title gives "Untitled"; an empty title gives "" after Trim.
        var title = head?.Element("title")?.Value.Trim() ?? "Untitled";
        // Only the first body element is walked.
        var body = root.Element("body") ?? throw new KmlException("Missing <body>.");
        var blocks = new List<PageBlock>();
        Walk(body, blocks);
        // The suffix check ignores case, so a host ending in ".RSS" also counts.
        if (host.EndsWith(".rss", StringComparison.OrdinalIgnoreCase) && blocks.Any(b => b.Kind == BlockKind.Html))
        {
            throw new KmlException("RSS stories use the fixed story template and cannot contain inline HTML/SVG.");
        }

        if (host.EndsWith(".rss", StringComparison.OrdinalIgnoreCase) && blocks.Any(b => b.Kind == BlockKind.Ad))
        {
            throw new KmlException("RSS stories cannot carry an NCKL ad slot.");
        }

        // Missing meta entries become "" rather than null.
        return new PageView { Site = host, Title = title, Headline = Meta(head, "headline"), Author = Meta(head, "author"), Published = Meta(head, "date"), Location = Meta(head, "location"), Tags = SplitTags(Meta(head, "tags")), Blocks = blocks };
    }

    /// <summary>A valid product tag: 2–24 lowercase ASCII letters, digits or hyphens.</summary>
    public static bool IsValidTag(string tag)
    {
        // Example: "ai-news" passes; "a", "-tag", "tag-" and "Tech" fail, because the first and
        // last characters must be a lowercase letter or digit.
        return tag.Length is >= 2 and <= MaxProducts
            && IsLowerAsciiLetterOrDigit(tag[0])
            && IsLowerAsciiLetterOrDigit(tag[^1])
            && tag.All(c => IsLowerAsciiLetterOrDigit(c) || c == '-');
    }

    private static bool IsLowerAsciiLetterOrDigit(char c)
    {
        return c is >= 'a' and <= 'z' or >= '0' and <= '9';
    }

    private static string Meta(XElement? head, string name)
    {
        // Takes the first meta whose name matches ignoring case; a meta without content yields "",
        // the same as a missing one.
        return head?.Elements("meta").FirstOrDefault(m => string.Equals((string?)m.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))?.Attribute("content")?.Value.Trim() ?? "";
    }

    private static List<string> SplitTags(string raw)
    {
        // Example: "News, tech;news  AI" splits into "News", "tech", "news" and "AI", which are
        // lowercased and deduplicated to ["news", "tech", "ai"].
        return raw.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The ordinal comparers make both lists case-sensitive, so &lt;P&gt; is rejected even though
    /// &lt;p&gt; is allowed.
    /// </summary>
    private static readonly HashSet<string> AllowedElements = new(StringComparer.Ordinal) { "kml", "head", "title", "meta", "styles", "body", "page", "stack", "row", "grid", "card", "game", "shop", "product", "h1", "h2", "h3", "h4", "p", "text", "a", "code", "quote", "hr", "img", "blob", "file", "button", "badge", "b", "i", "u", "s", "span", "br", "html", "visual", "ad" };
    private static readonly HashSet<string> AllowedAttributes = new(StringComparer.Ordinal) { "v", "site", "epoch", "name", "content", "id", "ref", "mime", "w", "h", "label", "size", "href", "tone", "align", "class", "width", "cols", "gap", "pad", "src", "alt", "intent", "lang", "mono", "title", "publisher", "space", "token", "access", "address", "price", "blob" };

    /// <summary>
    /// Covers every descendant, including the root. The name check runs before the namespace check,
    /// so a namespaced element with an unlisted local name is reported as not allowed.
    /// </summary>
    private static void Validate(XElement element)
    {
        foreach (var node in element.DescendantsAndSelf())
        {
            var name = node.Name.LocalName;
            if (!AllowedElements.Contains(name))
            {
                throw new KmlException($"Element <{name}> is not allowed.");
            }

            if (node.Name.Namespace != XNamespace.None)
            {
                throw new KmlException($"Namespaces are not allowed (<{name}>).");
            }

            foreach (var attribute in node.Attributes())
            {
                var attrName = attribute.Name.LocalName;
                // Any attribute starting with "on" in any case, such as onclick or ONLOAD, and
                // style get their own message before the allow-list check.
                if (attrName.StartsWith("on", StringComparison.OrdinalIgnoreCase) || attrName == "style")
                {
                    throw new KmlException($"Attribute '{attrName}' is not allowed.");
                }

                if (!AllowedAttributes.Contains(attrName))
                {
                    throw new KmlException($"Attribute '{attrName}' on <{name}> is not allowed.");
                }
            }
        }
    }

    /// <summary>
    /// Recursive descent: containers pass their children into the same list, so nesting depth is
    /// lost while document order is kept.
    /// </summary>
    private static void Walk(XElement element, List<PageBlock> blocks)
    {
        foreach (var child in element.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "page" or "grid" or "card" or "body" or "stack" or "row":
                    Walk(child, blocks);
                    break;
                case "h1" or "h2" or "h3" or "h4":
                    // "h3"[1..] is "3", so the block gets Level 3.
                    blocks.Add(new PageBlock { Kind = BlockKind.Heading, Level = int.Parse(child.Name.LocalName[1..]), Text = TextOf(child) });
                    break;
                case "p" or "text" or "span":
                    // A span at block level becomes its own paragraph.
                    blocks.Add(new PageBlock { Kind = BlockKind.Paragraph, Text = TextOf(child) });
                    break;
                case "code":
                    // Verbatim text.
                    blocks.Add(new PageBlock { Kind = BlockKind.Code, Text = child.Value });
                    break;
                case "quote":
                    blocks.Add(new PageBlock { Kind = BlockKind.Quote, Text = TextOf(child) });
                    break;
                case "hr":
                    blocks.Add(new PageBlock { Kind = BlockKind.Divider });
                    break;
                case "blob":
                    // The id is required, and mime falls back to a generic binary type.
                    blocks.Add(new PageBlock { Kind = BlockKind.Blob, Id = (string?)child.Attribute("id") ?? throw new KmlException("<blob> needs an id."), Mime = (string?)child.Attribute("mime") ?? "application/octet-stream", Protected = IsProtected(child) });
                    break;
                case "file":
                    // A download, not an inline image.
                    blocks.Add(new PageBlock { Kind = BlockKind.File, Id = (string?)child.Attribute("id") ?? throw new KmlException("<file> needs an id."), Mime = (string?)child.Attribute("mime") ?? "application/octet-stream", Protected = IsProtected(child) });
                    break;
                case "game":
                    // A runnable WebAssembly blob; the label falls back to "Game".
                    blocks.Add(new PageBlock { Kind = BlockKind.Game, Id = (string?)child.Attribute("id") ?? throw new KmlException("<game> needs the id of its wasm blob."), Text = (string?)child.Attribute("label") ?? "Game", Mime = "application/wasm", Protected = IsProtected(child) });
                    break;
                case "shop":
                    AddShop(child, blocks);
                    break;
                case "button":
                    blocks.Add(new PageBlock { Kind = BlockKind.Button, Text = TextOf(child) });
                    break;
                case "badge":
                    // Badges become paragraphs with a dot on each side, e.g. "New" becomes "· New
                    // ·".
                    blocks.Add(new PageBlock { Kind = BlockKind.Paragraph, Text = "· " + TextOf(child) + " ·" });
                    break;
                case "img":
                    // ref takes precedence over src. With neither, Id stays null and Enrich skips
                    // the block.
                    blocks.Add(new PageBlock { Kind = BlockKind.Image, Id = (string?)child.Attribute("ref") ?? (string?)child.Attribute("src"), Text = (string?)child.Attribute("alt") ?? "", Mime = "image" });
                    break;
                case "html" or "visual":
                    // The inline escape hatch. Sanitise now so the block holds the cleaned code.
                    var html = InlineHtml.Sanitize(child.Value);
                    // If sanitising removes everything, no block is added, so such an element also
                    // does not count against the RSS rule in Parse.
                    if (html.Length > 0)
                    {
                        blocks.Add(new PageBlock { Kind = BlockKind.Html, Html = html });
                    }

                    break;
                case "ad":
                    // All four attributes are required; the first missing one aborts the whole
                    // parse.
                    blocks.Add(new PageBlock { Kind = BlockKind.Ad, Publisher = (string?)child.Attribute("publisher") ?? throw new KmlException("<ad> needs a publisher."), Site = (string?)child.Attribute("site") ?? throw new KmlException("<ad> needs a site."), Space = (string?)child.Attribute("space") ?? throw new KmlException("<ad> needs a space."), Token = (string?)child.Attribute("token") ?? throw new KmlException("<ad> needs a token.") });
                    break;
                // Their children are skipped too, so text inside an <a> or <b> that is not within
                // a paragraph produces no block.
                case "meta" or "title" or "br" or "styles" or "a" or "b" or "i" or "s" or "u":
                    // meta/title/styles are head-only; br/a/b… are rich-text inside <p>.
                    break;
                default:
                    // Reached for allowed names with no case: kml, head, or product outside a
                    // shop.
                    throw new KmlException("Unexpected element <" + child.Name.LocalName + ">.");
            }
        }
    }

    /// <summary>
    ///     Folds a <c>&lt;shop&gt;</c> element and its <c>&lt;product&gt;</c> children into one
    ///     <see cref="BlockKind.Shop" /> block, then adds every product picture to the page as
    ///     its own sealed blob.
    /// </summary>
    private static void AddShop(XElement shop, List<PageBlock> blocks)
    {
        // The address is trimmed before parsing, and the trimmed form is what the Shop block
        // stores.
        var address = ((string?)shop.Attribute("address"))?.Trim() ?? throw new KmlException("<shop> needs the seller's Bitcoin address.");

        // A null result means the address did not parse; otherwise its Network sets the Testnet
        // flag below.
        var parsed = BitcoinAddress.Parse(address) ?? throw new KmlException("<shop> address is not a valid Bitcoin address (the checksum does not match). Check it character by character.");
        var name = (string?)shop.Attribute("name") ?? "Shop";
        if (name.Length > 80)
        {
            throw new KmlException("<shop> name is longer than 80 characters.");
        }

        var products = new List<ProductInfo>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var child in shop.Elements())
        {
            if (child.Name.LocalName != "product")
            {
                throw new KmlException("A <shop> can only hold <product> elements, not <" + child.Name.LocalName + ">.");
            }

            // Checked before adding, so 24 products are accepted and the 25th throws.
            if (products.Count >= MaxProducts)
            {
                throw new KmlException($"A shop can list at most {MaxProducts} products.");
            }

            var id = (string?)child.Attribute("id") ?? throw new KmlException("<product> needs an id.");
            // Unlike IsValidTag, this has no rule for the first and last characters, so "-" on its
            // own is accepted.
            if (id is not { Length: >= 1 and <= 32 } || !id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
            {
                throw new KmlException("Product id \"" + id + "\" must be 1-32 lowercase letters, digits or hyphens.");
            }

            // Ids must be unique within one shop; separate shops may reuse them.
            if (!ids.Add(id))
            {
                throw new KmlException("Product id \"" + id + "\" is used twice.");
            }

            var productName = (string?)child.Attribute("name") ?? throw new KmlException("Product " + id + " needs a name.");
            if (productName is not { Length: >= 1 and <= 80 })
            {
                throw new KmlException("Product " + id + ": the name must be 1-80 characters.");
            }

            // NumberStyles.None accepts digits only: "1500" parses, while "1,500", " 1500",
            // "+1500" and "1.5" fail. The value must then lie between 1 and BtcAmount.MaxSats.
            if (!long.TryParse((string?)child.Attribute("price") ?? throw new KmlException("Product " + id + " needs a price in satoshis."), NumberStyles.None, CultureInfo.InvariantCulture, out var price) || price is < 1 or > BtcAmount.MaxSats)
            {
                throw new KmlException($"Product {id}: the price must be a whole number of satoshis between 1 and {BtcAmount.MaxSats:N0}.");
            }

            // The 500-character limit applies after TextOf has collapsed whitespace.
            var description = TextOf(child);
            if (description.Length > 500)
            {
                throw new KmlException("Product " + id + ": the description is longer than 500 characters.");
            }

            var blobId = (string?)child.Attribute("blob");
            // The blob attribute is optional; when present it must be 1 to 64 characters, with no
            // character rule.
            if (blobId is { Length: < 1 or > 64 })
            {
                throw new KmlException("Product " + id + ": the blob id is not valid.");
            }

            products.Add(new ProductInfo { Id = id, Name = productName, PriceSats = price, Description = description, BlobId = blobId });
        }

        if (products.Count == 0)
        {
            throw new KmlException("A <shop> needs at least one <product>.");
        }

        // The Shop block has no Id, so Enrich skips it; product pictures are enriched through the
        // Blob blocks added next.
        blocks.Add(new PageBlock { Kind = BlockKind.Shop, Text = name, Address = address, Testnet = parsed.Network == BitcoinNetwork.Testnet, Products = products });
        // Re-reads the XML in product order. Each product with a blob attribute gets its own Blob
        // block, using its mime attribute or a generic binary type and its own access setting.
        foreach (var product in shop.Elements().Where(p => p.Attribute("blob") is not null))
        {
            blocks.Add(new PageBlock { Kind = BlockKind.Blob, Id = (string?)product.Attribute("blob"), Mime = (string?)product.Attribute("mime") ?? "application/octet-stream", Protected = IsProtected(product) });
        }
    }

    private static string TextOf(XElement element)
    {
        // Text nodes are joined with nothing between them, then split on any whitespace and
        // rejoined with single spaces. For example, "<p> a\n  <b>b</b>c </p>" gives " a\n  bc ",
        // which becomes "a bc".
        return string.Join(' ', string.Concat(element.DescendantNodes().OfType<XText>().Select(t => t.Value)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Fills in the byte size and, where missing, the MIME type of every block that references a blob of the document.</summary>
    public static void Enrich(PageView page, SealedDocument doc)
    {
        // Only blocks with an Id are considered, and ids not found in doc.Blobs are left as they
        // are.
        foreach (var block in page.Blocks.Where(b => b.Id is not null))
        {
            if (doc.Blobs.TryGetValue(block.Id!, out var blob))
            {
                block.Bytes = blob.PlainLength;
                // A Mime already set by Walk is kept; the blob's own type fills in only a null.
                if (block.Mime is null)
                {
                    block.Mime = blob.Mime;
                }
            }
        }
    }
}
