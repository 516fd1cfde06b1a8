using System.Security.Cryptography;
using Prisara.Core.Documents;
using Prisara.Core.Markup;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class MarkupTests
{
    private const string Page = """
        <kml v="1">
          <head><title>Lab</title><meta name="headline" content="A lab page"/><meta name="tags" content="lab demo"/></head>
          <body>
            <h2>Welcome</h2>
            <p>Plain <b>text</b> here.</p>
            <code>let x = 1;</code>
            <hr/>
            <button>Lock now</button>
            <blob id="notes" mime="text/plain"/>
          </body>
        </kml>
        """;

    [Fact]
    public void KmlPageParsesIntoBlocksAndEnrichesFromItsSealedDocument()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        var master = RandomNumberGenerator.GetBytes(32);
        var blobs = new Dictionary<string, PendingBlob> { ["notes"] = new("text/plain", "hello notes"u8.ToArray()) };
        // The blob keyed "notes" fills the <blob id="notes"> element. Enrich reads its size from
        // the stored document.
        DocumentStore.PublishMarkup(paths, "lab.custom", Page, master, blobs);

        var doc = DocumentStore.Load(paths, "lab.custom");
        var page = Kml.Parse(Page, "lab.custom");
        Kml.Enrich(page, doc);

        Assert.Equal("Lab", page.Title);
        Assert.Equal(new[] { BlockKind.Heading, BlockKind.Paragraph, BlockKind.Code, BlockKind.Divider, BlockKind.Button, BlockKind.Blob },
            page.Blocks.Select(b => b.Kind));
        // Inline tags are flattened, so <b>text</b> contributes only its text.
        Assert.Equal("Plain text here.", page.Blocks[1].Text);
        // "hello notes" is 11 UTF-8 bytes.
        Assert.Equal(11, page.Blocks[5].Bytes);
    }

    [Fact]
    public void KmlRefusesWhatItDoesNotAllow()
    {
        // Only version 1 is accepted. A DTD, a script element and a shop element on this host are
        // each refused.
        Assert.Throws<KmlException>(() => Kml.Parse("<kml v=\"2\"><body/></kml>", "lab.custom"));
        Assert.Throws<KmlException>(() => Kml.Parse("<!DOCTYPE kml [<!ENTITY x \"y\">]><kml v=\"1\"><body><p>&x;</p></body></kml>", "lab.custom"));
        Assert.Throws<KmlException>(() => Kml.Parse("<kml v=\"1\"><body><script/></body></kml>", "lab.custom"));
        Assert.Throws<KmlException>(() => Kml.Parse("<kml v=\"1\"><body><shop address=\"1BoatSLRHtKNngkdXEeobR76b53LETtpyX\"/></body></kml>", "shop.custom"));
        // An image outside svg loads like img, so a remote source leaves only its alt text.
        var remote = Kml.Parse("<kml v=\"1\"><body><html>&lt;image src=\"https://example.org/cat.png\" alt=\"cat\"&gt;</html></body></kml>", "lab.custom");
        Assert.Equal("cat", remote.Blocks.Single().Html);
    }

    [Fact]
    public void LoadingATamperedOrUnknownSiteFails()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        // An unpublished host throws SiteNotFoundException naming that host.
        Assert.Equal("lab.custom", Assert.Throws<SiteNotFoundException>(() => DocumentStore.Load(paths, "lab.custom")).Host);

        var blobs = new Dictionary<string, PendingBlob> { ["notes"] = new("text/plain", "hello notes"u8.ToArray()) };
        DocumentStore.PublishMarkup(paths, "lab.custom", Page, RandomNumberGenerator.GetBytes(32), blobs);
        var file = paths.SiteDoc("lab.custom");
        var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!;
        // Changing the recorded hash of one blob is enough to make Load throw.
        node["Blobs"]!["notes"]!["PlainSha256"] = new string('0', 64);
        File.WriteAllText(file, node.ToJsonString());
        Assert.Throws<IntegrityException>(() => DocumentStore.Load(paths, "lab.custom"));
    }
}
