using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Prisara.Core.Registry;

namespace Prisara.Core.News;

/// <summary>The news stream: site additions from the registry, and RSS or Atom feeds.</summary>
public static class NewsFeed
{
    /// <summary>
    /// One item per open record, newest first; a <c>.rss</c> name is a story. The id carries the
    /// record version, so a republished site reads as new.
    /// </summary>
    public static List<NewsItem> FromRegistry(RegistryFile registry, int max = 200) =>
        registry.Records
            .Where(r => !LocalRegistry.IsClosed(r))
            .Select(r => new NewsItem
            {
                Id = $"site:{r.Name.ToLowerInvariant()}:v{r.Version}:{r.UpdatedUtc}",
                Source = "pinwheel",
                Kind = r.Name.EndsWith(".rss", StringComparison.OrdinalIgnoreCase) ? "story" : "site",
                Host = r.Name,
                Title = string.IsNullOrWhiteSpace(r.Title) ? r.Name : r.Title,
                Summary = r.Headline,
                Link = $"jttp://{r.Name}/",
                PublishedUtc = r.UpdatedUtc,
                Author = r.StoryAuthor,
                StoryDate = r.StoryDate,
                Location = r.StoryLocation,
                Tags = r.Tags,
            })
            .OrderByDescending(i => i.PublishedUtc)
            .Take(max)
            .ToList();

    /// <summary>Both lists as one, each id once (the first wins), newest first.</summary>
    public static List<NewsItem> Merge(IEnumerable<NewsItem> first, IEnumerable<NewsItem> second, int max = 200)
    {
        // The filter runs in concatenation order before sorting, so the item kept for a duplicate
        // id is the one from first, not the newest. The stable sort keeps input order for equal
        // times.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return first.Concat(second)
            .Where(i => seen.Add(i.Id))
            .OrderByDescending(i => i.PublishedUtc)
            .Take(max)
            .ToList();
    }

    /// <summary>Parses an RSS 2.0 or Atom document. DTDs are refused.</summary>
    public static List<NewsItem> ParseRss(string xml, string source)
    {
        // A DTD makes the reader throw an XmlException, and with no resolver nothing external is
        // fetched.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        // Malformed XML surfaces as an XmlException from Load, not as a FormatException.
        var root = XDocument.Load(reader).Root ?? throw new FormatException("The feed is empty.");
        XNamespace atom = "http://www.w3.org/2005/Atom";
        var items = new List<NewsItem>();
        // Atom is matched by namespace, while RSS is matched by local name only.
        if (root.Name == atom + "feed")
        {
            foreach (var entry in root.Elements(atom + "entry"))
            {
                // Takes the first link with no rel or with rel "alternate". With none, the link is
                // empty.
                var link = entry.Elements(atom + "link")
                    .FirstOrDefault(l => (string?)l.Attribute("rel") is null or "alternate")?.Attribute("href")?.Value ?? "";
                items.Add(Item(source, (string?)entry.Element(atom + "id") ?? link,
                    (string?)entry.Element(atom + "title"),
                    (string?)entry.Element(atom + "summary") ?? (string?)entry.Element(atom + "content"),
                    link,
                    (string?)entry.Element(atom + "updated") ?? (string?)entry.Element(atom + "published"),
                    (string?)entry.Element(atom + "author")?.Element(atom + "name")));
            }
        }
        else if (root.Name.LocalName == "rss")
        {
            // Only unqualified channel and item elements are read, so an rss root in a namespace
            // yields an empty list.
            foreach (var item in root.Elements("channel").Elements("item"))
            {
                var link = ((string?)item.Element("link") ?? "").Trim();
                items.Add(Item(source, (string?)item.Element("guid") ?? link,
                    (string?)item.Element("title"), (string?)item.Element("description"), link,
                    (string?)item.Element("pubDate"), (string?)item.Element("author")));
            }
        }
        else throw new FormatException("The document is neither RSS nor Atom.");
        return items;
    }

    /// <summary>
    /// With an empty key the title is used, so entries lacking both id and title share one id and
    /// Merge keeps only the first.
    /// </summary>
    private static NewsItem Item(string source, string key, string? title, string? summary, string link, string? date, string? author) => new()
    {
        Id = $"rss:{source}:{(key.Length > 0 ? key : title)}",
        Source = source,
        Kind = "notice",
        Title = PlainText(title),
        Summary = PlainText(summary),
        Link = link,
        PublishedUtc = ParseDate(date),
        Author = PlainText(author),
    };

    /// <summary>
    /// Tags become spaces so neighbouring words stay apart: "&lt;p&gt;Hi&lt;/p&gt;there" gives "Hi
    /// there". Decoding runs after stripping, so "&amp;lt;b&amp;gt;" ends as a literal "&lt;b&gt;".
    /// </summary>
    private static string PlainText(string? html) =>
        WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]*>", " ")).Trim();

    /// <summary>RFC 822 (RSS) or ISO 8601 (Atom) dates; 0 when neither reads.</summary>
    private static long ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        var text = value.Trim();
        // AssumeUniversal applies only when the text has no offset. An explicit offset such as
        // "+0200" is honoured.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed.ToUnixTimeSeconds();
        // RFC 822 zone names such as "GMT" or "EST" are dropped and the time read as UTC.
        var cut = text.LastIndexOf(' ');
        // Cutting at the last space turns "… 04:00:00 EST" into 04:00 UTC, not 09:00 UTC.
        return cut > 0 && DateTimeOffset.TryParse(text[..cut], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed)
            ? parsed.ToUnixTimeSeconds() : 0;
    }
}
