using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class BrowserUiTests
{
    private const string Key = "correct horse";

    /// <summary>A profile "alice" with a site published by the core, as a first run would leave it.</summary>
    private static void PublishSite(string dataRoot, string host, string title, string tags)
    {
        var paths = new DataPaths(dataRoot, "alice");
        if (!Keystore.Exists(paths)) Keystore.Create(paths, Key);
        DocumentStore.PublishMarkup(paths, host, $"""
            <kml v="1"><head><title>{title}</title><meta name="headline" content="{title} headline"/><meta name="tags" content="{tags}"/></head>
            <body><h1>{title}</h1><p>Hello from {host}.</p></body></kml>
            """, Keystore.Unlock(paths, Key));
    }

    private static BrowserWindowSession SignedIn(string dataRoot, string startUrl = "")
    {
        var window = Ui.Open(dataRoot, startUrl);
        window.Type("user key", Key);
        window.Click("SIGN IN");
        return new BrowserWindowSession(window);
    }

    public sealed record BrowserWindowSession(Prisara.Browser.BrowserWindow Window);

    [AvaloniaFact]
    public void FirstRunCreatesAProfileWhichLocksAndSignsIn()
    {
        using var dir = new TempDir();
        var window = Ui.Open(dir.Path);
        Assert.True(window.Shows("CREATE PROFILE"));

        window.CreateProfileAndSignIn("Alice", Key);

        Assert.True(window.Shows("UNLOCKED · PFS"));
        Assert.True(File.Exists(Path.Combine(dir.Path, "profiles", "alice", "keys", "keystore.json")));
        window.Click("LOCK");
        Assert.True(window.Shows("LOCKED"));
        window.Type("user key", "wrong horse");
        window.Click("SIGN IN");
        Assert.True(window.Shows("unlock failed"));
        window.Type("user key", Key);
        window.Click("SIGN IN");
        Assert.True(window.Shows("UNLOCKED · PFS"));
        Assert.False(window.Shows("blocked navigation"));
    }

    [AvaloniaFact]
    public void PublishedSiteOpensFromTheOmnibox()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "quiet.custom", "Quiet Lab", "svg demo");
        var window = SignedIn(dir.Path).Window;

        window.Type("jttp://name.tld/path or search", "quiet.custom");
        window.Enter("jttp://name.tld/path or search");

        Assert.True(window.Shows("Hello from quiet.custom."));
        Assert.Equal("jttp://quiet.custom/", window.Box("jttp://name.tld/path or search").Text);
    }

    [AvaloniaFact]
    public void SiteCreatedInTheEditorIsPublishedFoundByTagAndListedInTheNews()
    {
        using var dir = new TempDir();
        var window = Ui.Open(dir.Path);
        window.CreateProfileAndSignIn("Alice", Key);

        window.Type("jttp://name.tld/path or search", "jttp://fresh.custom/");
        window.Enter("jttp://name.tld/path or search");
        Assert.True(window.Shows("Create fresh.custom"));
        window.Type("headline · one line, this is the page title", "Fresh from the editor");
        window.Type("tags · comma separated, at least one", "garden, svg");
        window.Click("CREATE NAME");

        Assert.True(window.Shows("published jttp://fresh.custom/"));
        Assert.True(window.Shows("Fresh from the editor"));

        window.Click("⌂");
        window.Type("tags · e.g. svg, news, demo", "garden");
        window.Click("SEARCH");
        Assert.True(window.Shows("fresh.custom"));
    }
}
