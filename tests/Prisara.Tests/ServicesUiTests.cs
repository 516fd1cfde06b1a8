using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.FreeChat;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.Ownership;
using Prisara.Core.Session;
using Prisara.Core.Trust;
using Prisara.Core.Util;
using Prisara.Stubs;

namespace Prisara.Tests;

/// <summary>
/// These tests point the app's static service settings at their own stand-ins, so they run alone,
/// after every other collection, and put the settings back.
/// </summary>
[CollectionDefinition(nameof(ServicesUiTests), DisableParallelization = true)]
public sealed class ServicesUiCollection;

/// <summary>Mail, chat, claims and games driven through the real window against the stand-ins.</summary>
[Collection(nameof(ServicesUiTests))]
public sealed class ServicesUiTests : IAsyncLifetime
{
    /// <summary>
    /// One user key unlocks every profile these tests create.
    /// </summary>
    private const string Key = "correct horse";
    private readonly TempDir _dir = new();
    private readonly TempDir _shop = new();
    /// <summary>
    /// Captured at construction, before InitializeAsync overwrites the static settings, so
    /// DisposeAsync can put them back.
    /// </summary>
    private readonly (string, string, string, string, bool) _saved =
        (CaPins.BaseUrl, MailClient.BaseUrl, FreeChatClient.BaseUrl, GameRegistryClient.BaseUrl, MailEndpoint.UseFreePortInstead);
    private readonly string _shopSpki;
    private WebApplication? _services;

    public ServicesUiTests() => _shopSpki = ShopSigningKey.Generate(_shop.Path);

    public async Task InitializeAsync()
    {
        // The CA trusts only the shop key this test made; no other shop key exists.
        _services = StandIns.Build(["--ca-dir", Path.Combine(_shop.Path, "ca"), "--ca-shop-key", _shopSpki], "http://127.0.0.1:0");
        // Port 0 lets the OS pick a free port. The real address is read from Urls only after
        // StartAsync.
        await _services.StartAsync();
        // Every client points at one host under its own path prefix.
        var url = _services.Urls.First();
        (CaPins.BaseUrl, MailClient.BaseUrl, FreeChatClient.BaseUrl, GameRegistryClient.BaseUrl, MailEndpoint.UseFreePortInstead) =
            (url + "/ca", url + "/mail/apicalls", url + "/freechat", url + "/games", true);
    }

    /// <summary>
    /// The settings are restored before the server stops, so nothing later can reach a stopped
    /// address.
    /// </summary>
    public async Task DisposeAsync()
    {
        (CaPins.BaseUrl, MailClient.BaseUrl, FreeChatClient.BaseUrl, GameRegistryClient.BaseUrl, MailEndpoint.UseFreePortInstead) = _saved;
        if (_services is not null) await _services.DisposeAsync();
        _shop.Dispose();
        _dir.Dispose();
    }

    private Window SignedIn()
    {
        var window = Ui.Open(_dir.Path);
        window.CreateProfileAndSignIn("Alice", Key);
        return window;
    }

    [AvaloniaFact]
    public async Task MailCreatedInTheOverlayDeliversAMessageToItsOwnId()
    {
        var window = SignedIn();
        window.Click("MAIL");
        window.Type("display handle", "alice");
        // "bob1" is under 8 characters, so the first attempt must be refused with the length
        // message. The retry then succeeds.
        window.Type("mail password (8+ chars)", "bob1");
        window.Type("confirm mail password", "bob1");
        window.Click("CREATE MAIL");
        await window.WaitFor("Mail password must be at least 8 characters.");
        window.Type("mail password (8+ chars)", "mail-password");
        window.Type("confirm mail password", "mail-password");
        window.Click("CREATE MAIL");
        await window.WaitFor("identity published");

        // The shown text starts with the 7-character prefix "PFS ID "; the slice below takes
        // characters 7 to 15, right after it.
        var identity = window.Texts().Single(t => t.StartsWith("PFS ID ", StringComparison.Ordinal));
        Assert.EndsWith("· @alice", identity);
        window.Click("COMPOSE");
        window.Type("eight-digit PFS id", identity[7..16]);
        window.Type("subject", "Note to self");
        // 130 repeats of a 19-character sentence make one 2470-character line, long enough to need
        // two pages.
        window.Type("write the message…", string.Concat(Enumerable.Repeat("Remember the milk. ", 130)));
        window.Click("SEND DIRECT");
        await window.WaitFor("delivered directly");

        Assert.True(window.Shows("TO @alice") && window.Shows("FROM @alice"));
        window.ClickRow("FROM @alice");
        Assert.True(window.Shows("page 1 / 2"));
        // The first page is a slice of one long line; its last wrapped line is drawn too, with its
        // baseline 30 pixels above the bottom.
        using var png = new MemoryStream();
        ((Avalonia.Media.Imaging.Bitmap)window.Shown<Image>().Single(i => i.Width == 620).Source!).Save(png);
        using var page = SkiaSharp.SKBitmap.Decode(png.ToArray());
        // Finds the lowest pixel row that holds near-white text, with every channel above 180.
        var lowestText = Enumerable.Range(0, page.Height).Last(y => Enumerable.Range(0, page.Width)
            .Any(x => page.GetPixel(x, y) is { Red: > 180, Green: > 180, Blue: > 180 }));
        // The baseline sits 30 pixels above the bottom. Any text row within the last 35 rows
        // therefore proves the last wrapped line was drawn.
        Assert.True(lowestText > page.Height - 35, $"lowest text row {lowestText} of {page.Height}");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChatAccountJoinsTheRoomAndItsMessageComesBack()
    {
        var window = SignedIn();
        window.Click("CHAT");
        window.Type("freechat username", "alice");
        window.Type("freechat PIN", "4321");
        window.Click("CREATE ACCOUNT");
        await window.WaitFor("member(s)");
        Assert.True(window.Shows("@alice · FREECHAT ID #"));

        window.Type("message the room…", "hello room");
        window.Click("SEND");
        await window.WaitFor("✓ SIGNED");
        Assert.Contains("@alice", window.Texts());

        // Another profile signs in to chat under its own signing key, not alice's.
        window.Click("LOCK");
        window.Click("CREATE NEW PROFILE");
        window.CreateProfileAndSignIn("Bob", Key);
        window.Click("CHAT");
        window.Type("freechat username", "bob");
        window.Type("freechat PIN", "4321");
        window.Click("CREATE ACCOUNT");
        await window.WaitFor("@bob · FREECHAT ID #");
        window.Close();
        // Both keys are read back from each profile's sealed preferences after the window closes.
        Assert.NotEqual(ChatSigningKey("alice"), ChatSigningKey("bob"));
    }

    /// <summary>The chat signing key saved in <paramref name="profile"/>'s sealed chat preferences.</summary>
    private string ChatSigningKey(string profile)
    {
        // A fresh session unlocks the profile to open its sealed file, separately from the window.
        using var session = new BrowserSession(_dir.Path, profile);
        session.Unlock(Key);
        var prefs = session.OpenProfileData("freechat-prefs",
            File.ReadAllBytes(Path.Combine(session.Paths.ProfileRoot, "private", "freechat-prefs.kpf")));
        return System.Text.Json.JsonDocument.Parse(prefs).RootElement.GetProperty("SigningKey").GetString()!;
    }

    [AvaloniaFact]
    public async Task ClaimedNameIsEditedOnlyByTheCertificateHolderWhomTheCaSeals()
    {
        // "owner" publishes the name and imports the shop's certificate; "alice" holds none.
        var shared = new DataPaths(_dir.Path);
        // The shop key and the CA root are pinned in the shared data root. Every profile on this
        // device then checks claims and seals against them.
        SiteClaims.PinShopKey(shared, _shopSpki);
        Directory.CreateDirectory(Path.Combine(shared.Root, "shared", "ca"));
        File.Copy(new CaLayout(Path.Combine(_shop.Path, "ca")).RootPublic, Path.Combine(shared.Root, "shared", "ca", "root-public.json"));
        using (var alice = new BrowserSession(_dir.Path, "alice")) alice.CreateProfile(Key);
        using (var owner = new BrowserSession(_dir.Path, "owner"))
        {
            owner.CreateProfile(Key);
            owner.Unlock(Key);
            DocumentStore.PublishMarkup(owner.Paths, "claimed.custom",
                "<kml v=\"1\"><head><title>Claimed</title><meta name=\"headline\" content=\"Claimed\"/><meta name=\"tags\" content=\"shop\"/></head><body><p>Owned page.</p></body></kml>", Keystore.Unlock(owner.Paths, Key));
            await owner.ImportCertAsync("claimed.custom", Certificate("claimed.custom").ToBytes());
        }

        var window = Ui.Open(_dir.Path);
        window.Type("user key", Key);
        window.Click("SIGN IN");
        window.Type("jttp://name.tld/path or search", "claimed.custom/edit");
        window.Enter("jttp://name.tld/path or search");
        Assert.True(window.Shows("This site is owned") && window.Shows("CLAIMED"));
        // The owner passphrase box is the only shown text box that masks its input.
        var ownerPassphrase = window.Shown<TextBox>().Single(b => b.PasswordChar == '●');
        ownerPassphrase.Text = "alice's guess";
        window.Click("CLAIM THIS SITE");
        // Alice's claim fails because another profile owns the name here, whatever passphrase she
        // types. She is never offered a CA submission.
        Assert.True(window.Shows("already has an active owner on this device"));
        Assert.DoesNotContain(window.Shown<Button>(), b => b.Content as string == "SEND TO CA");
        window.Click("CLOSE");

        window.Click("LOCK");
        // Locking must clear the owner passphrase typed under the previous profile.
        Assert.Equal("", ownerPassphrase.Text);
        window.Shown<ComboBox>().Single().SelectedItem = "owner";
        window.Type("user key", Key);
        window.Click("SIGN IN");
        window.Type("jttp://name.tld/path or search", "claimed.custom");
        window.Enter("jttp://name.tld/path or search");
        await window.WaitFor("✓ VERIFIED · TEST CA");
        Assert.True(window.Shows("sealed by the Prisara CA"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task GameAddedToTheGamesFolderPlaysFromItsArcadeTile()
    {
        // The game goes into the first default games folder, which the arcade scans at sign-in.
        GameImport.Add(GameLibrary.DefaultRoots(_dir.Path)[0], "red-screen", GameTests.Module(), "Red Screen", "All red", "tester", "#FF0000");
        // Another computer shares a game whose module the sandbox refuses at install.
        using var key = Prisara.Core.MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var spinning = GameTests.Spinning();
        var card = GameCard.Create(key, "spin", "Spinner", "Never starts", "tester", "#00ff00", spinning, 1, DateTimeOffset.UtcNow);
        using var registry = new GameRegistryClient(GameRegistryClient.BaseUrl);
        await registry.PublishAsync(card, "token-hash");
        using var cert = MailTls.CreateSelfSigned();
        // The seed server hands out the spinning module for every request.
        using var seed = new GameSeedServer(cert, MailEndpoint.PickFreePort(), _ => spinning);
        seed.Start();
        // The announced address carries the certificate pin, so the client can accept the
        // self-signed TLS certificate.
        await registry.AnnounceAsync(card.Sha256, MailEndpoint.WithPin("https://127.0.0.1:" + seed.Port, MailTls.PinOf(cert)));
        var window = SignedIn();
        Assert.True(window.Shows("PLAYABLE · wasm sandbox"));

        window.Press(window.Shown<TextBlock>().First(t => t.Text == "Red Screen"));
        Assert.True(window.Shows("RED SCREEN"));
        // Each tick of the player's 30 Hz timer runs a frame and draws it; a frame that fails stops the game.
        await Task.Delay(200);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("running", window.Texts());
        Assert.True(window.Shows("Red Screen running · sandboxed WebAssembly"));
        window.Click("STOP");
        Assert.Contains("stopped", window.Texts());
        window.Click("BACK TO HOME");
        Assert.True(window.Shows("PLAYABLE · wasm sandbox"));

        // The shared game appears only after the registry fetch finishes.
        await window.WaitFor("Spinner");
        window.Press(window.Shown<TextBlock>().First(t => t.Text == "Spinner"));
        window.Click("DOWNLOAD");
        await window.WaitFor("could not start");
        // Progress lines still queued from the finished download draw nothing over the failure.
        await Task.Delay(200);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("downloading …", window.Texts());
        Assert.True(window.Button("TRY AGAIN").IsEffectivelyVisible);
        window.Close();
    }

    /// <summary>A certificate for <paramref name="site"/> signed with the test's own shop key.</summary>
    private OwnershipCert Certificate(string site)
    {
        // The certificate expires one year later: 86,400 × 365 = 31,536,000 seconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var cert = new OwnershipCert
        {
            Site = site, Order = 101, Seq = 1, PaidAt = now, Expires = now + 86_400 * 365,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
        };
        cert.Sig = ShopSigningKey.Sign(_shop.Path, Encoding.UTF8.GetBytes(cert.Payload()));
        return cert;
    }
}

/// <summary>What a person does beyond <see cref="Ui"/>: wait for the network, click a row or a tile.</summary>
file static class ServicesUi
{
    /// <summary>Lets the window's awaits and timers run until <paramref name="text"/> shows.</summary>
    public static async Task WaitFor(this Window window, string text)
    {
        // Polls every 20 ms for up to 30 seconds and runs queued UI jobs each round. On timeout,
        // the failure lists every text the window shows.
        for (var until = DateTime.UtcNow.AddSeconds(30); !window.Shows(text); await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < until, $"waited for \"{text}\"; the window shows: {string.Join(" | ", window.Texts())}");
        }
    }

    /// <summary>
    /// Only controls that are effectively visible count, so hidden panels cannot satisfy a query.
    /// </summary>
    public static IEnumerable<T> Shown<T>(this Window window) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    /// <summary>Clicks the button whose content holds <paramref name="text"/>.</summary>
    public static void ClickRow(this Window window, string text)
    {
        // Raises Click directly instead of simulating a pointer. The first button whose text block
        // matches exactly wins.
        window.Shown<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses the mouse on <paramref name="target"/>, as on a tile that is not a button.</summary>
    public static void Press(this Window window, Control target)
    {
        // Two pixels inside the target's top-left corner, in window coordinates. TranslatePoint
        // gives null when the target is not in the window's tree.
        var at = target.TranslatePoint(new Point(2, 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
