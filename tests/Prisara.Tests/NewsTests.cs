using Prisara.Core.News;
using Prisara.Core.Registry;

namespace Prisara.Tests;

public class NewsTests
{
    [Fact]
    public void StreamIsBuiltFromTheRegistryAndFromRssAndAtomFeeds()
    {
        var registry = new RegistryFile
        {
            Records =
            {
                new RegistryRecord { Name = "quiet.custom", Title = "Quiet", Headline = "A quiet site", UpdatedUtc = 100, Tags = ["svg"] },
                new RegistryRecord { Name = "daily.rss", Title = "Daily", StoryAuthor = "Ann", UpdatedUtc = 300 },
                new RegistryRecord { Name = "gone.custom", Status = "closed", UpdatedUtc = 500 },
            },
        };
        // The closed record is left out, and the rest come newest first: 300 before 100.
        var sites = NewsFeed.FromRegistry(registry);
        Assert.Equal(new[] { "daily.rss", "quiet.custom" }, sites.Select(i => i.Host));
        Assert.Equal(new[] { "story", "site" }, sites.Select(i => i.Kind));
        Assert.Equal("A quiet site", sites[1].Summary);

        var rss = NewsFeed.ParseRss("""
            <rss version="2.0"><channel><title>Feed</title>
              <item><title>First &amp; best</title><link>https://example.org/1</link>
                <description>&lt;p&gt;Hello&lt;/p&gt;</description><pubDate>Tue, 10 Jun 2025 04:00:00 GMT</pubDate></item>
            </channel></rss>
            """, "example.org");
        var atom = NewsFeed.ParseRss("""
            <feed xmlns="http://www.w3.org/2005/Atom"><title>Atom</title>
              <entry><id>urn:1</id><title>Atom entry</title><link href="https://example.net/e"/>
                <summary>Sum</summary><updated>2025-06-11T00:00:00Z</updated></entry>
            </feed>
            """, "example.net");
        // Entities are decoded and HTML markup is stripped from the description. PublishedUtc is
        // in Unix seconds.
        Assert.Equal(("First & best", "Hello", "https://example.org/1", 1749528000L, "notice"),
            (rss[0].Title, rss[0].Summary, rss[0].Link, rss[0].PublishedUtc, rss[0].Kind));
        Assert.Equal(("Atom entry", "https://example.net/e", 1749600000L), (atom[0].Title, atom[0].Link, atom[0].PublishedUtc));

        // rss appears twice. Merge keeps one copy per id, orders by time descending and cuts to 3,
        // so quiet.custom at 100 drops out.
        var merged = NewsFeed.Merge(sites, rss.Concat(atom).Concat(rss), 3);
        Assert.Equal(new[] { atom[0].Id, rss[0].Id, sites[0].Id }, merged.Select(i => i.Id));
    }

    [Fact]
    public void RepublishingGivesANewIdAndFeedsWithADtdAreRefused()
    {
        var record = new RegistryRecord { Name = "quiet.custom", UpdatedUtc = 100 };
        var before = NewsFeed.FromRegistry(new RegistryFile { Records = { record } })[0].Id;
        // Bumping Version along with UpdatedUtc gives the item a new id.
        record.Version++;
        record.UpdatedUtc = 200;
        Assert.NotEqual(before, NewsFeed.FromRegistry(new RegistryFile { Records = { record } })[0].Id);

        // A DTD is refused outright, and a document that is neither RSS nor Atom throws
        // FormatException.
        Assert.ThrowsAny<System.Xml.XmlException>(() => NewsFeed.ParseRss(
            "<!DOCTYPE rss [<!ENTITY x \"y\">]><rss><channel><item><title>&x;</title></item></channel></rss>", "x"));
        Assert.Throws<FormatException>(() => NewsFeed.ParseRss("<html/>", "x"));
    }
}
