/*
 * Turns a StoryDraft into KML markup and publishes it as a sealed document. Publish checks the
 * jttp name, reparses RSS drafts through RssTemplate and enforces the field rules. It then
 * collects image blobs from inline data images and an optional image file. BuildKml renders the
 * page and DocumentStore.PublishMarkup seals it. ShopFragment and the placement returned by
 * Nickles.ValidateSnippet decide what stands beside or instead of inline HTML, and AppendStory
 * turns the plain-text body into page elements. SiteStarter supplies fixed starter content for
 * authors.
 */
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using Prisara.Core.Ads;
using Prisara.Core.Markup;
using Prisara.Core.Names;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Core.Documents;

/// Composes a public site's markup. Regular jttp names use the KML story
/// layout. `.rss` is intentionally tiny and rigid: RSS XML in, typed story
/// fields extracted, one story template rendered. Raw RSS is never parsed by
/// the browser renderer.
public static class SiteComposer
{
    /// <summary>
    /// Publish stores the story image under this key and BuildKml points the img ref at it, so both
    /// must use the same id.
    /// </summary>
    public const string ImageBlobId = "image";
    /// <summary>
    /// Compared against a lowercased extension, so "photo.PNG" matches ".png".
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg"];

    /// Encrypts a site and publishes it under its jttp name.
    public static SealedDocument Publish(DataPaths paths, StoryDraft draft, byte[] master, Prisara.Core.Trust.CaSeal? seal = null)
    {
        // The later page is built for url.Host, the parsed form, not for the raw draft.Host
        // string.
        if (!JttpUrl.TryParse("jttp://" + draft.Host + "/", out var url, out var error)) throw new KmlException(error ?? "Invalid jttp name.");
        if (!string.IsNullOrWhiteSpace(draft.RssXml))
        {
            if (!draft.IsRss) throw new KmlException("RSS XML can only be used with a .rss name.");
            // The draft is replaced wholesale by what the XML yields, so headline, body, image
            // path or Html set directly on the incoming draft are discarded. Html comes back null.
            draft = RssTemplate.Parse(draft.Host, draft.RssXml!);
        }
        // Headlines are always required. RSS needs a body and rejects Html, while other names need
        // a body, Html, or both.
        if (string.IsNullOrWhiteSpace(draft.Headline)) throw new KmlException("A headline is required.");
        if (draft.IsRss && string.IsNullOrWhiteSpace(draft.Body)) throw new KmlException("An RSS story requires the story field.");
        if (!draft.IsRss && string.IsNullOrWhiteSpace(draft.Body) && string.IsNullOrWhiteSpace(draft.Html))
            throw new KmlException("Add inline HTML/SVG or a text body.");
        if (draft.IsRss && !string.IsNullOrWhiteSpace(draft.Html)) throw new KmlException("RSS stories follow the story template; inline HTML/SVG is for .com and custom names.");

        var siteHost = url.Host;
        // Null tags become empty and are dropped, and the rest are trimmed, lowercased and
        // de-duplicated. For an .rss name, ["Story"] becomes ["rss", "story"] once "rss" is
        // prepended.
        var tags = draft.Tags.Select(t => (t ?? "").Trim().ToLowerInvariant())
            .Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (draft.IsRss && !tags.Contains("rss", StringComparer.Ordinal)) tags.Insert(0, "rss");
        // Runs before any image is read or anything is encrypted, so a rejected headline or tag
        // set costs no work.
        Phonebook.ValidateMetadata(draft.Headline.Trim(), tags);

        var blobs = new Dictionary<string, PendingBlob>(StringComparer.Ordinal);
        // Every byte array handed to blobs is tracked here so the finally block can clear it
        // whether publishing returns or throws.
        var temporaryImages = new List<byte[]>();
        try
        {
            // A shop fragment takes the Html box, so ad validation and inline sanitizing are
            // skipped when one is found.
            var shop = ShopFragment(draft);
            var ad = shop == null ? Nickles.ValidateSnippet(draft.Html, siteHost, paths, master) : null;
            string? inlineHtml = null;
            if (shop == null && !string.IsNullOrWhiteSpace(draft.Html))
            {
                // When a placement is found, the slot is marked before sanitizing, and BuildKml
                // later splits the result at the <prisara-ad-slot> placeholder.
                var sanitized = InlineHtml.Sanitize(ad == null ? draft.Html! : Nickles.MarkSlot(draft.Html!, ad.Space));
                var extracted = InlineHtml.ExtractDataImages(sanitized);
                inlineHtml = extracted.Sanitized;
                foreach (var image in extracted.Images)
                {
                    // The first image with a given id is kept. Later copies are cleared at once
                    // and never tracked.
                    if (blobs.ContainsKey(image.Id)) { CryptographicOperations.ZeroMemory(image.Bytes); continue; }
                    blobs[image.Id] = new PendingBlob(image.Mime, image.Bytes);
                    temporaryImages.Add(image.Bytes);
                }
            }

            var hasImage = false;
            if (!string.IsNullOrWhiteSpace(draft.ImagePath))
            {
                // A relative path resolves against the process working directory.
                var imagePath = Path.GetFullPath(draft.ImagePath!);
                if (!File.Exists(imagePath)) throw new FileNotFoundException("Story image not found.", imagePath);
                var extension = Path.GetExtension(imagePath).ToLowerInvariant();
                if (!ImageExtensions.Contains(extension)) throw new KmlException("Story image must be PNG, JPEG, GIF, WebP, or SVG.");
                var bytes = File.ReadAllBytes(imagePath);
                // Assigning by key replaces any inline image extracted under the same id. The
                // replaced bytes are still in temporaryImages and still get cleared.
                blobs[ImageBlobId] = new PendingBlob(DocumentStore.MimeFor(extension), bytes);
                temporaryImages.Add(bytes);
                hasImage = true;
            }
            var markup = BuildKml(siteHost, draft, tags, hasImage, inlineHtml, ad, shop);
            return DocumentStore.PublishMarkup(paths, siteHost, markup, master, blobs, null, seal);
        }
        finally
        {
            // PublishMarkup has returned or thrown by now, so it must be done with these arrays
            // once it returns.
            foreach (var temp in temporaryImages) CryptographicOperations.ZeroMemory(temp);
        }
    }

    /// The optional `<shop>` fragment of a regular site page's markup. Its
    /// product text is sealed with the page like any other markup; a `blob`
    /// attribute is rejected because selling files needs a site folder.
    public static XElement? ShopFragment(StoryDraft draft)
    {
        // Anything that does not start with "<shop" after trimming, ignoring case, yields null and
        // is treated as ordinary inline HTML.
        var html = draft.Html?.Trim();
        if (string.IsNullOrEmpty(html) || !html.StartsWith("<shop", StringComparison.OrdinalIgnoreCase)) return null;
        if (draft.IsRss) throw new KmlException("A shop is for .com and custom names, not .rss stories.");
        XElement shop;
        try { shop = XElement.Parse(html, LoadOptions.None); }
        catch (System.Xml.XmlException ex) { throw new KmlException("The shop markup is not valid XML: " + ex.Message); }
        // The prefix test lets "<shopping>" through, but this exact, case-sensitive name check
        // rejects it.
        if (shop.Name.LocalName != "shop") throw new KmlException("The shop box must hold one <shop> element.");
        // Descendants excludes the shop element itself, so only nested elements are checked for a
        // blob attribute.
        if (shop.Descendants().Any(e => e.Attribute("blob") != null)) throw new KmlException("Selling a sealed file needs a site folder: publish it with `prisara publish --site`. See docs/27-shop-syntax.md.");
        return shop;
    }

    /// Renders plain content as KML body markup. The inline author sample
    /// escapes visible SVG/CSS/script text so it cannot become live markup.
    public static string BuildKml(string host, StoryDraft draft, IReadOnlyList<string> tags, bool hasImage, string? inlineHtml = null, NicklesPlacement? ad = null, XElement? shop = null)
    {
        // A missing date defaults to today's local date as yyyy-MM-dd.
        var date = string.IsNullOrWhiteSpace(draft.Date) ? DateTimeOffset.Now.ToString("yyyy-MM-dd") : draft.Date.Trim();
        var author = string.IsNullOrWhiteSpace(draft.Author) ? "unnamed" : draft.Author.Trim();
        var place = draft.Location.Trim();
        var headline = draft.Headline.Trim();
        // Blank parts are skipped, so an empty author and place with date D give "unnamed · D".
        // The author never drops out because it defaults to "unnamed".
        var meta = string.Join(" · ", new[] { author, date, place }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var hasBody = !string.IsNullOrWhiteSpace(draft.Body);
        var hasInline = !string.IsNullOrWhiteSpace(inlineHtml);

        var page = new XElement("page");
        // RSS pages always get the headline, badge and byline. Other pages get them only when
        // there is no inline HTML.
        if (draft.IsRss || !hasInline)
        {
            page.Add(
                new XElement("h1", headline),
                new XElement("badge", draft.IsRss ? "feed story · sealed · next story" : "sealed site · created in browser"),
                new XElement("p", meta));
        }
        if (hasImage) page.Add(new XElement("img", new XAttribute("ref", ImageBlobId), new XAttribute("alt", headline)));

        if (hasInline)
        {
            const string placeholder = "<prisara-ad-slot></prisara-ad-slot>";
            // Only the first placeholder is used to split the HTML.
            var slotAt = inlineHtml!.IndexOf(placeholder, StringComparison.Ordinal);
            if (ad != null && slotAt >= 0)
            {
                var before = inlineHtml[..slotAt].Trim();
                var after = inlineHtml[(slotAt + placeholder.Length)..].Trim();
                // Strings given as element content are stored as text and escaped on
                // serialization, so inline HTML sits inside <html> as text, not as child elements.
                // Empty halves are dropped.
                if (before.Length > 0) page.Add(new XElement("html", before));
                page.Add(new XElement("ad", new XAttribute("publisher", ad.PublisherId), new XAttribute("site", ad.Site),
                    new XAttribute("space", ad.Space), new XAttribute("token", ad.Token)));
                if (after.Length > 0) page.Add(new XElement("html", after));
            }
            else
            {
                // Without a placeholder, the whole HTML comes first and any ad element follows it.
                page.Add(new XElement("html", inlineHtml!.Trim()));
                if (ad != null) page.Add(new XElement("ad", new XAttribute("publisher", ad.PublisherId), new XAttribute("site", ad.Site),
                    new XAttribute("space", ad.Space), new XAttribute("token", ad.Token)));
            }
        }
        else if (shop != null) page.Add(shop);
        else if (ad != null) page.Add(new XElement("ad", new XAttribute("publisher", ad.PublisherId), new XAttribute("site", ad.Site),
            new XAttribute("space", ad.Space), new XAttribute("token", ad.Token)));
        // The story body always comes after any inline HTML, shop or ad content.
        if (hasBody) AppendStory(page, draft.Body);

        // Description and headline metadata both carry the headline, and tags are joined with ",
        // ".
        var head = new XElement("head",
            new XElement("title", headline),
            new XElement("meta", new XAttribute("name", "description"), new XAttribute("content", headline)),
            new XElement("meta", new XAttribute("name", "headline"), new XAttribute("content", headline)),
            new XElement("meta", new XAttribute("name", "author"), new XAttribute("content", author)),
            new XElement("meta", new XAttribute("name", "date"), new XAttribute("content", date)),
            new XElement("meta", new XAttribute("name", "location"), new XAttribute("content", place)),
            new XElement("meta", new XAttribute("name", "tags"), new XAttribute("content", string.Join(", ", tags))));
        // Version and epoch are fixed at "1" for every composed page.
        var kml = new XElement("kml",
            new XAttribute("v", "1"),
            new XAttribute("site", host),
            new XAttribute("epoch", "1"),
            head,
            new XElement("body", page));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), kml).ToString();
    }

    /// <summary>
    /// Walks the body line by line and collects consecutive plain lines into one paragraph. A blank
    /// line, a heading, a quote, a "---" rule or a "- " bullet closes the open paragraph, so
    /// "a\nb\n\n## Why" gives a paragraph "a b" then an h2 "Why".
    /// </summary>
    private static void AppendStory(XElement page, string body)
    {
        var paragraph = new List<string>();
        void Flush()
        {
            if (paragraph.Count == 0) return;
            page.Add(new XElement("p", string.Join(" ", paragraph)));
            paragraph.Clear();
        }
        // Only CRLF is normalized, so a lone CR stays inside a line.
        foreach (var raw in body.Replace("\r\n", "\n").Split('\n'))
        {
            // Only trailing space is removed, so "  ## x" misses every marker check and becomes
            // paragraph text "## x"; "---" is compared after a full trim.
            var line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line)) Flush();
            else if (line.StartsWith("### ", StringComparison.Ordinal)) { Flush(); page.Add(new XElement("h3", line[4..].Trim())); }
            else if (line.StartsWith("## ", StringComparison.Ordinal)) { Flush(); page.Add(new XElement("h2", line[3..].Trim())); }
            else if (line.StartsWith("# ", StringComparison.Ordinal)) { Flush(); page.Add(new XElement("h1", line[2..].Trim())); }
            else if (line.StartsWith("> ", StringComparison.Ordinal)) { Flush(); page.Add(new XElement("quote", line[2..].Trim())); }
            else if (line.Trim() == "---") { Flush(); page.Add(new XElement("hr")); }
            else if (line.StartsWith("- ", StringComparison.Ordinal)) { Flush(); page.Add(new XElement("p", "• " + line[2..].Trim())); }
            else paragraph.Add(line.Trim());
        }
        // Emits any paragraph still open when the body ends without a blank line.
        Flush();
    }
}

/// Starter content shown to authors before they write their own page.
public static class SiteStarter
{
    /// Generates a small `<shop>` starter with two products.
    public static string ShopExample(string host)
    {
        // Returns fixed text, and the host argument is not used.
        return """
               <shop name="My shop" address="tb1qw508d6qejxtdg4y5r3zarvary0c5xw7kxpjzsx">
                 <product id="sticker" name="Sticker pack" price="1500">Three vinyl stickers, shipped anywhere. Prices are in satoshis (1 BTC = 100,000,000).</product>
                 <product id="print" name="Poster print" price="25000">A3 print on thick matte paper.</product>
               </shop>
               """;
    }

    public static string Example(string host)
    {
        // The host is HTML-encoded before going into the SVG text, so "a&b" appears as "a&amp;b".
        var safeName = WebUtility.HtmlEncode(host.Trim());
        return $$"""
            <div>
              <svg xmlns="http://www.w3.org/2000/svg" width="660" height="230" viewBox="0 0 660 230">
                <defs>
                  <linearGradient id="starter-bg" x1="0" y1="0" x2="1" y2="1">
                    <stop offset="0%" stop-color="#162635"/>
                    <stop offset="100%" stop-color="#081018"/>
                  </linearGradient>
                </defs>
                <rect width="660" height="230" rx="14" fill="url(#starter-bg)"/>
                <circle cx="566" cy="42" r="105" fill="#78c8c8" opacity="0.14"/>
                <circle cx="606" cy="190" r="58" fill="#ff7a64" opacity="0.10"/>
                <text x="36" y="52" fill="#78c8c8" font-family="monospace" font-size="14">YOUR NEW SEALED PAGE</text>
                <text x="36" y="108" fill="#e8f1f8" font-family="monospace" font-size="30">{{safeName}}</text>
                <text x="36" y="150" fill="#a9bdd2" font-family="monospace" font-size="14">Change this drawing and the words below.</text>
                <text x="36" y="176" fill="#8fa8bd" font-family="monospace" font-size="12">Publish when it feels like yours.</text>
                <rect x="36" y="196" width="74" height="6" rx="3" fill="#78c8c8"/>
              </svg>
              <p>This is a working example, not a blank page. Edit the inline HTML/SVG above to learn how a sealed site is made: shapes, gradients, text, lists, tables, and raster images all live in one fragment.</p>
              <p><b>Headline</b> and <b>tags</b> are the only public parts. The page itself is sealed into the package, and every reader gets the package hash checked before it renders.</p>
              <p>To try a sealed image, paste a <code>data:image/png;base64,…</code> URL into an <code>&lt;image href="…"&gt;</code> inside the SVG. Publishing extracts it, encrypts it, and replaces it with a <code>prisara-blob:</code> reference; the reader clicks unlock before it appears.</p>
              <p><b>NCKL ads are optional.</b> Webmasters can open <code>jttp://ads.example/adnetworking/publisher</code>, mint a placement for this host, and paste the generated snippet into an ad-space div. Publishing validates the signed placement and mounts one native <b>AD</b> slot; no site script is ever executed.</p>
            </div>
            """;
    }
}
