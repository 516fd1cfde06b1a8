/*
 * Produces and reads the one RSS shape accepted for .rss story sites. Example fills a host and
 * date into a ready-to-edit RSS document. Parse loads pasted XML with DTDs and external resolution
 * disabled, takes the first item, and maps its title, author, pubDate, location, description,
 * categories and enclosure URL into a StoryDraft. That draft keeps the original XML text.
 */
using System.Xml;
using System.Xml.Linq;
using Prisara.Core.Markup;

namespace Prisara.Core.Documents;

/// A deliberately rigid feed/story template. The author pastes RSS XML and
/// fills two template fields; there is no free-form markup for articles.
public static class RssTemplate
{
    /// One complete next-story RSS candidate for an author to paste and edit.
    /// KML stories intentionally keep their distinct story format.
    public static string Example(string host, string date)
    {
        // The host is trimmed and lowercased, so " News.RSS " becomes "news.rss" in the title,
        // link and description.
        var name = host.Trim().ToLowerInvariant();
        // The $$ raw string makes single braces literal, and only double-brace holes are
        // interpolated.
        return $$"""
            <?xml version="1.0" encoding="utf-8"?>
            <rss version="2.0">
              <channel>
                <title>{{name}}</title>
                <link>jttp://{{name}}/</link>
                <description>Next story for {{name}}</description>
                <item>
                  <title>Headline goes here</title>
                  <author>unnamed</author>
                  <pubDate>{{date}}</pubDate>
                  <location>The mesh</location>
                  <description><![CDATA[
            ## The story

            Write the next story for this feed.

            ## Why it matters

            Add the details, sources, and context.
                  ]]></description>
                  <category>rss</category>
                  <category>story</category>
                  <!-- Optional: an absolute path to a PNG/JPEG/GIF/WebP/SVG image. -->
                  <enclosure url="" type="image/png"/>
                </item>
              </channel>
            </rss>
            """;
    }

    public static StoryDraft Parse(string host, string xml)
    {
        // This is checked before any XML work, so a non-.rss name fails even when the XML is
        // valid.
        if (!host.Trim().EndsWith(".rss", StringComparison.OrdinalIgnoreCase)) throw new KmlException("RSS XML is only for .rss names.");
        if (string.IsNullOrWhiteSpace(xml)) throw new KmlException("RSS XML is empty.");
        // Any DOCTYPE raises an XmlException under Prohibit, and so does a document past 96 * 1024
        // = 98,304 characters. Both are rewrapped as KmlException below.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = 96 * 1024
        };
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (XmlException ex)
        {
            throw new KmlException("RSS XML is malformed: " + ex.Message);
        }
        var root = document.Root ?? throw new KmlException("RSS XML has no root element.");
        // Only the local name is compared, ignoring case and namespace, so <RSS> passes too.
        if (!string.Equals(root.Name.LocalName, "rss", StringComparison.OrdinalIgnoreCase)) throw new KmlException("RSS XML must have an <rss> root.");
        // Descendants searches at any depth in document order, so the first item wins and any
        // later items are ignored.
        var item = root.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("item", StringComparison.OrdinalIgnoreCase)) ?? throw new KmlException("RSS XML needs one <item>.");
        // Looks only at the item's direct children and takes the first match, whose Value includes
        // CDATA text. A missing field becomes "" rather than null.
        string Value(string name) => item.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? "";
        // Tags are lowercased, blanks dropped and duplicates removed in first-seen order, so
        // "RSS", "rss", " " and "Story" give ["rss", "story"].
        var tags = item.Elements().Where(e => e.Name.LocalName.Equals("category", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Value.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // The example's empty url attribute ends up as a null ImagePath below, so the template can
        // be pasted without an image.
        var imagePath = item.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("enclosure", StringComparison.OrdinalIgnoreCase))?.Attribute("url")?.Value.Trim();
        return new StoryDraft
        {
            Host = host.Trim().ToLowerInvariant(),
            Headline = Value("title"),
            Author = Value("author"),
            Date = Value("pubDate"),
            Location = Value("location"),
            Body = Value("description"),
            Tags = tags,
            ImagePath = string.IsNullOrWhiteSpace(imagePath) ? null : imagePath,
            RssXml = xml
        };
    }
}
