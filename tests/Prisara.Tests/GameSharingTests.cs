using System.Text.Json.Nodes;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.Session;

namespace Prisara.Tests;

/// <summary>Game sharing between two profiles, joined as the app joins it (BrowserSession, GameSharing).</summary>
public class GameSharingTests
{
    /// <summary>
    /// Each caller passes its own data root, so every session is a separate profile with its own
    /// keys.
    /// </summary>
    private static BrowserSession Unlocked(string dataRoot)
    {
        var session = new BrowserSession(dataRoot);
        session.CreateProfile("1234");
        session.Unlock("1234");
        return session;
    }

    private static List<GameEntry> Library(BrowserSession session) =>
        GameLibrary.Scan(GameLibrary.DefaultRoots(session.Paths.Root));

    [Fact]
    public async Task ProfileBDownloadsWhatProfileAPublishesAndSeedsUntilItIsTakenDown()
    {
        var (app, url) = await GameTests.StartRegistryAsync();
        await using var _ = app;
        using var a = new TempDir();
        using var b = new TempDir();
        using var sessionA = Unlocked(a.Path);
        using var sessionB = Unlocked(b.Path);
        using var registryA = new GameRegistryClient(url);
        using var registryB = new GameRegistryClient(url);
        using var sharingA = new GameSharing(sessionA, registryA);
        using var sharingB = new GameSharing(sessionB, registryB);

        var entry = GameImport.Add(sharingA.GamesRoot, "red-screen", GameTests.Module(), "Red Screen", "All red", "tester", "#ff0000");
        // Seeding starts before publishing, so the announcement gives B one source to download
        // from.
        Assert.True(sharingA.StartSeeding(() => Library(sessionA)));
        var card = await sharingA.PublishAsync(entry);
        Assert.Equal(sharingA.MyPublisherId(), card.PublisherId);

        Assert.Equal(1, await sharingB.RefreshAsync());
        var remote = Assert.Single(sharingB.Missing(Library(sessionB)));
        // Sources counts A's seeder. IsUpdate is false because B has no game under that id yet.
        Assert.Equal((card.Sha256, 1, false), (remote.Card.Sha256, remote.Card.Sources, remote.IsUpdate));
        var installed = await sharingB.DownloadAsync(remote.Card);
        Assert.Empty(sharingB.Missing(Library(sessionB)));
        using (var game = sessionB.LoadLibraryGame(installed))
            Assert.True(game.Frame(16, default));

        // The directory and its cursor outlive the GameSharing that walked it.
        using (var again = new GameSharing(sessionB, registryB))
        {
            Assert.Equal(card.Sha256, Assert.Single(again.Cards).Sha256);
            // Zero new cards, because the refresh cursor persisted by sharingB is reused rather
            // than restarted.
            Assert.Equal(0, await again.RefreshAsync());
        }

        // Unpublishing clears the card from the library entry and from game.json.
        await sharingA.UnpublishAsync(Library(sessionA).Single());
        Assert.Null(Library(sessionA).Single().Card);
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(entry.Folder, "game.json")))!["card"]);
        using var c = new TempDir();
        using var sessionC = Unlocked(c.Path);
        using var sharingC = new GameSharing(sessionC, registryB);
        // A profile that never saw the card gets nothing from the registry after the takedown.
        Assert.Equal(0, await sharingC.RefreshAsync());
        Assert.Empty(sharingC.Cards);
    }

    [Fact]
    public async Task DownloadRefusesAModuleThatIsNotTheCards()
    {
        var (app, url) = await GameTests.StartRegistryAsync();
        await using var _ = app;
        using var dir = new TempDir();
        using var session = Unlocked(dir.Path);
        using var registry = new GameRegistryClient(url);
        using var sharing = new GameSharing(session, registry);
        using var key = Prisara.Core.MLDsa.GenerateKey(System.Security.Cryptography.MLDsaAlgorithm.MLDsa65);
        var card = GameTests.Card(key, "red-screen", GameTests.Module());
        // The card is published directly through the client, so no seeder of the real module
        // exists.
        await registry.PublishAsync(card, "token-hash");

        // A seeder that answers the card's hash with other bytes of the same size.
        using var cert = MailTls.CreateSelfSigned();
        // Module(1) has the same length as Module() but a different hash.
        using var rogue = new GameSeedServer(cert, MailEndpoint.PickFreePort(), _ => GameTests.Module(1));
        rogue.Start();
        await registry.AnnounceAsync(card.Sha256, MailEndpoint.WithPin("https://127.0.0.1:" + rogue.Port, MailTls.PinOf(cert)));

        Assert.Equal(1, await sharing.RefreshAsync());
        var refused = await Assert.ThrowsAsync<GameCardException>(() => sharing.DownloadAsync(sharing.Cards.Single()));
        Assert.Contains("SHA-256 differs", refused.Message);
        // The refused download leaves nothing installed.
        Assert.Empty(Library(session));
    }
}
