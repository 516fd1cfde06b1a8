using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class BrowserUiTests
{
    /// <summary>
    /// Every profile here shares this key, except bob's profile, which is made with its own key.
    /// </summary>
    private const string Key = "correct horse";

    /// <summary>The home page's arcade asks the game registry; here nothing answers it.</summary>
    static BrowserUiTests() => GameRegistryClient.BaseUrl = "http://127.0.0.1:" + MailEndpoint.PickFreePort() + "/games";

    /// <summary>A profile "alice" with a site published by the core, as a first run would leave it.</summary>
    private static void PublishSite(string dataRoot, string host, string title, string tags, string html = "")
    {
        // The "alice" folder is the one CreateProfileAndSignIn("Alice") also uses, so the window
        // signs into this profile.
        var paths = new DataPaths(dataRoot, "alice");
        // The keystore is created only once, so a second site published into the same data root is
        // published under the same unlocked key.
        if (!Keystore.Exists(paths)) Keystore.Create(paths, Key);
        DocumentStore.PublishMarkup(paths, host, $"""
            <kml v="1"><head><title>{title}</title><meta name="headline" content="{title} headline"/><meta name="tags" content="{tags}"/></head>
            <body><h1>{title}</h1><p>Hello from {host}.</p>{html}</body></kml>
            """, Keystore.Unlock(paths, Key));
    }

    /// <summary>
    /// Opens the window at startUrl, or at the default page when it is empty, and unlocks with Key,
    /// skipping the create-profile flow.
    /// </summary>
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
        // The display name "Alice" is stored under the lower-case folder "alice".
        Assert.True(File.Exists(Path.Combine(dir.Path, "profiles", "alice", "keys", "keystore.json")));
        window.Click("LOCK");
        Assert.True(window.Shows("LOCKED"));
        window.Type("user key", "wrong horse");
        window.Click("SIGN IN");
        Assert.True(window.Shows("unlock failed"));
        window.Type("user key", Key);
        window.Click("SIGN IN");
        Assert.True(window.Shows("UNLOCKED · PFS"));
        // The unlock that follows a wrong key must not leave a navigation block behind.
        Assert.False(window.Shows("blocked navigation"));
    }

    [AvaloniaFact]
    public void PublishedSiteOpensFromTheOmnibox()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "quiet.custom", "Quiet Lab", "svg demo",
            "<html><![CDATA[<h1>Big</h1><p><b>Bold</b></p><pre>a &amp; b</pre>]]></html>");
        var window = SignedIn(dir.Path).Window;

        window.Type("jttp://name.tld/path or search", "quiet.custom");
        window.Enter("jttp://name.tld/path or search");

        Assert.True(window.Shows("Hello from quiet.custom."));
        Assert.Equal("jttp://quiet.custom/", window.Box("jttp://name.tld/path or search").Text);
        // The inline html block: a heading keeps its size, bold its weight, pre its decoded text.
        var runs = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<Avalonia.Controls.TextBlock>()
            .SelectMany(t => t.Inlines?.OfType<Avalonia.Controls.Documents.Run>() ?? []).ToDictionary(r => r.Text ?? "");
        // The runs above are keyed by their text, and ToDictionary throws on a repeat, so the
        // inline block must not render the same text twice.
        Assert.True(runs["Big"].FontSize > runs["Bold"].FontSize);
        Assert.Equal(Avalonia.Media.FontWeight.Bold, runs["Bold"].FontWeight);
        // "&amp;" inside the CDATA must reach the screen decoded as "&".
        Assert.Contains("a & b", runs.Keys);
    }

    [AvaloniaFact]
    public void SiteCreatedInTheEditorIsPublishedFoundByTagAndListedInTheNews()
    {
        using var dir = new TempDir();
        var window = Ui.Open(dir.Path);
        window.CreateProfileAndSignIn("Alice", Key);

        // A name with no published site opens the editor and does not report a failed load.
        window.Type("jttp://name.tld/path or search", "jttp://fresh.custom/");
        window.Enter("jttp://name.tld/path or search");
        Assert.True(window.Shows("Create fresh.custom"));
        window.Type("headline · one line, this is the page title", "Fresh from the editor");
        window.Type("tags · comma separated, at least one", "garden, svg");
        window.Click("CREATE NAME");

        Assert.True(window.Shows("published jttp://fresh.custom/"));
        Assert.True(window.Shows("NEW · SITE ADDITION · PINWHEEL"));
        Assert.True(window.Shows("Fresh from the editor"));

        // "⌂" returns home, where the tag search lives; "garden" is one of the tags given above.
        window.Click("⌂");
        window.Type("tags · e.g. svg, news, demo", "garden");
        window.Click("SEARCH");
        Assert.True(window.Shows("fresh.custom"));
    }

    [AvaloniaFact]
    public async Task NewsPaneShowsSiteAdditionsAndAnRssFeedAndKeepsASavedItem()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "quiet.custom", "Quiet Lab", "svg");
        // Port 0 lets the OS pick a free port. After StartAsync, Urls holds the bound address,
        // which the feed URL below is built from.
        await using var feed = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder().Build();
        feed.Urls.Add("http://127.0.0.1:0");
        Microsoft.AspNetCore.Builder.EndpointRouteBuilderExtensions.MapGet(feed, "/feed.xml", () => Microsoft.AspNetCore.Http.Results.Text(
            "<rss version=\"2.0\"><channel><title>Wire</title><item><title>Loopback story</title><link>https://example.org/story</link>" +
            "<pubDate>Tue, 10 Jun 2025 04:00:00 GMT</pubDate></item></channel></rss>", "application/rss+xml"));
        await feed.StartAsync();
        var window = SignedIn(dir.Path).Window;
        Assert.True(window.Shows("SITE ADDITION · PINWHEEL"));

        window.Type("add RSS/Atom URL (https://…)", feed.Urls.First() + "/feed.xml");
        window.Enter("add RSS/Atom URL (https://…)");
        // The feed is fetched over HTTP after Enter, so the test waits for the item instead of
        // checking once.
        Assert.True(window.WaitFor("Loopback story"));

        window.Click("SAVE");
        // SAVED opens the saved list, whose count must include the item saved just before.
        window.Click("SAVED");
        Assert.True(window.Shows("1 saved"));
    }

    [AvaloniaFact]
    public void TabsOpenCloseReopenAndWalkTheirHistory()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "one.custom", "Page One", "svg");
        PublishSite(dir.Path, "two.custom", "Page Two", "svg");
        var window = SignedIn(dir.Path, "jttp://one.custom/").Window;
        window.Type("jttp://name.tld/path or search", "two.custom");
        window.Enter("jttp://name.tld/path or search");
        Assert.True(window.Shows("Hello from two.custom."));

        // "‹" and "›" walk this tab's own history: back to one.custom, then forward again.
        window.Click("‹");
        Assert.True(window.Shows("Hello from one.custom."));
        window.Click("›");
        Assert.True(window.Shows("Hello from two.custom."));

        // A new tab opens empty. Ctrl+1 goes back to the first tab, Ctrl+W closes it, and
        // Ctrl+Shift+T must bring it back with its page.
        window.Click("+");
        Assert.False(window.Shows("Hello from two.custom."));
        window.Press(Avalonia.Input.Key.D1, Avalonia.Input.KeyModifiers.Control);
        Assert.True(window.Shows("Hello from two.custom."));
        window.Press(Avalonia.Input.Key.W, Avalonia.Input.KeyModifiers.Control);
        Assert.False(window.Shows("Hello from two.custom."));
        window.Press(Avalonia.Input.Key.T, Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift);
        Assert.True(window.Shows("Hello from two.custom."));

        // Through the keyboard, where focus navigation would take Tab first.
        window.KeyPress(Avalonia.Input.Key.Tab, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.Tab, null);
        // RunJobs drains the dispatcher so the tab switch has happened before the check.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(window.Shows("Hello from two.custom."));
        window.KeyPress(Avalonia.Input.Key.Tab, Avalonia.Input.RawInputModifiers.Control | Avalonia.Input.RawInputModifiers.Shift, Avalonia.Input.PhysicalKey.Tab, null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(window.Shows("Hello from two.custom."));
    }

    [AvaloniaFact]
    public void LockingAndSwitchingProfileKeepsEachProfileToItsOwnKey()
    {
        using var dir = new TempDir();
        // With bob already on disk, the gate opens on sign-in, so alice has to come from CREATE
        // NEW PROFILE.
        Keystore.Create(new DataPaths(dir.Path, "bob"), "bob's own key");
        var window = Ui.Open(dir.Path);
        // Keys typed at once go to the gate, not to the home page's tag search behind it.
        Assert.True(window.Box("user key").IsFocused);
        window.Click("CREATE NEW PROFILE");
        window.CreateProfileAndSignIn("Alice", Key);
        Assert.True(window.Shows("UNLOCKED · PFS"));

        window.Click("LOCK");
        // Only the picker on the lock screen is visible now; hidden ComboBoxes elsewhere in the
        // tree are passed over.
        var picker = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<Avalonia.Controls.ComboBox>().First(c => c.IsEffectivelyVisible);
        picker.SelectedItem = picker.Items.OfType<string>().First(i => i.Equals("bob", StringComparison.OrdinalIgnoreCase));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Alice's key must not open bob's keystore: each profile unlocks only with its own key.
        window.Type("user key", Key);
        window.Click("SIGN IN");
        Assert.True(window.Shows("unlock failed"));
        window.Type("user key", "bob's own key");
        window.Click("SIGN IN");
        Assert.True(window.Shows("UNLOCKED · PFS"));
    }

    [AvaloniaFact]
    public void ShieldListsRegistryPinsAndApprovesAChangedKey()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "quiet.custom", "Quiet Lab", "svg");
        var paths = new DataPaths(dir.Path, "alice");
        // Saved before sign-in so the shield reads this state. Version 3 is what the header shows
        // as "v3".
        var state = new Prisara.Core.Registry.MirrorState { Version = 3, RootHash = new string('a', 64) };
        // A pending fingerprint gives the pin a changed key to approve. Approving moves "f2" into
        // OwnerFingerprint.
        state.Pins["quiet.custom"] = new Prisara.Core.Registry.RegistryPin { Name = "quiet.custom", OwnerFingerprint = "f1", PendingFingerprint = "f2" };
        Prisara.Core.Registry.RegistryStateStore.Save(paths, state);
        var window = SignedIn(dir.Path).Window;

        window.Click("SHIELD");
        Assert.True(window.Shows("REGISTRY TRUST · v3"));
        Assert.True(window.Shows("quiet.custom"));
        window.Click("APPROVE");
        Assert.True(window.Shows("owner key approved · quiet.custom"));
        Assert.Equal("f2", Prisara.Core.Registry.RegistryStateStore.Load(paths).Pins["quiet.custom"].OwnerFingerprint);
    }

    [AvaloniaFact]
    public void PublisherConsoleMintsAPlacementForASite()
    {
        using var dir = new TempDir();
        PublishSite(dir.Path, "quiet.custom", "Quiet Lab", "svg");
        // Opening the console while locked shows the unlock prompt instead of the mint form.
        var window = Ui.Open(dir.Path, "jttp://secupgrade.com/adnetworking/publisher");
        Assert.True(window.Shows("Unlock the profile to mint and list NCKL placements."));
        window.Type("user key", Key);
        window.Click("SIGN IN");

        window.Type("your-name.custom or your-name.com", "quiet.custom");
        window.Click("MINT NCKL.JS");
        Assert.True(window.Shows("minted · the token is bound to quiet.custom / site.inline"));
        // Minting stores exactly one publisher, readable only with the profile's unlocked master
        // key.
        Assert.Single(Prisara.Core.Ads.Nickles.Publishers(new DataPaths(dir.Path, "alice"), Keystore.Unlock(new DataPaths(dir.Path, "alice"), Key)));
    }

    [AvaloniaFact]
    public void ShopBlockShowsItsProductsAndThePaymentDetails()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path, "alice");
        Keystore.Create(paths, Key);
        DocumentStore.PublishMarkup(paths, "shop.custom",
            $"<kml v=\"1\"><head><title>Shop</title><meta name=\"headline\" content=\"Stickers\"/><meta name=\"tags\" content=\"shop\"/></head><body>{SiteStarter.ShopExample("shop.custom")}</body></kml>", Keystore.Unlock(paths, Key));
        var window = SignedIn(dir.Path, "jttp://shop.custom/").Window;

        Assert.True(window.Shows("Sticker pack"));
        Assert.True(window.Shows("Poster print"));
        // The shop block comes from SiteStarter.ShopExample; its products, the testnet label and,
        // after BUY, the payment address must all render.
        Assert.True(window.Shows("TESTNET · NO REAL MONEY"));
        window.Click("BUY");
        Assert.True(window.Shows("tb1qw508d6qejxtdg4y5r3zarvary0c5xw7kxpjzsx"));
    }
}
