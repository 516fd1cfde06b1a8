using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Stubs;

namespace Prisara.Tests;

public class GameTests
{
    /// <summary>A tiny game meeting the ABI: fills the screen red, green while A is held.</summary>
    internal const string Wat = """
        (module
          (memory (export "memory") 3)
          (global $color (mut i32) (i32.const 0))
          (func (export "prisara_abi") (result i32) (i32.const 1))
          (func (export "init") (param $seed i32) (global.set $color (i32.const 0xff0000ff)))
          (func (export "frame") (param $dt i32) (param $buttons i32) (param $x i32) (param $y i32) (param $down i32)
            (local $i i32)
            (if (i32.and (local.get $buttons) (i32.const 16)) (then (global.set $color (i32.const 0xff00ff00))))
            (loop $fill
              (i32.store (local.get $i) (global.get $color))
              (local.set $i (i32.add (local.get $i) (i32.const 4)))
              (br_if $fill (i32.lt_u (local.get $i) (i32.const 153600)))))
          (func (export "framebuffer") (result i32) (i32.const 0)))
        """;

    /// <summary>
    /// Variant 1 turns 0xff0000ff into 0xff0000fe. The result is a module of the same size whose
    /// bytes, and so hash, differ.
    /// </summary>
    internal static byte[] Module(int variant = 0) =>
        Wasmtime.Module.ConvertText(Wat.Replace("0xff0000ff", "0xff0000" + (0xff - variant).ToString("x2")));

    /// <summary>A module whose prisara_abi probe never returns.</summary>
    internal static byte[] Spinning() =>
        Wasmtime.Module.ConvertText(Wat.Replace("(result i32) (i32.const 1)", "(result i32) (loop $spin (br $spin)) (i32.const 1)"));

    internal static GameCard Card(Prisara.Core.MLDsa key, string id, byte[] module, int version = 1) =>
        GameCard.Create(key, id, "Red Screen", "All red", "tester", "#ff0000", module, version, DateTimeOffset.UtcNow);

    internal static async Task<(WebApplication App, string Url)> StartRegistryAsync()
    {
        var app = StandIns.Build([], "http://127.0.0.1:0");
        await app.StartAsync();
        return (app, app.Urls.First() + "/games");
    }

    [Fact]
    public void AddedGameIsScannedAndPlaysFrames()
    {
        using var dir = new TempDir();
        var gamesRoot = GameLibrary.DefaultRoots(dir.Path)[0];
        // The accent is given in uppercase and read back in lowercase.
        GameImport.Add(gamesRoot, "red-screen", Module(), "Red Screen", "All red", "tester", "#FF0000");

        var entry = Assert.Single(GameLibrary.Scan(GameLibrary.DefaultRoots(dir.Path)));
        Assert.Null(entry.Error);
        Assert.Equal(("red-screen", "Red Screen", "#ff0000"), (entry.Id, entry.Title, entry.Accent));
        Assert.Equal(entry, GameLibrary.FindById("red-screen", dir.Path));

        using var game = WasmGame.Load(GameLibrary.ReadModule(entry), GameLimits.Unclaimed);
        game.Start(7);
        var frame = new byte[WasmGame.FrameBytes];
        Assert.True(game.Frame(16, default));
        Assert.True(game.CopyFrame(frame));
        // The module stores 0xff0000ff little-endian, so each red pixel reads ff 00 00 ff.
        // Checking the last four bytes shows the loop filled the whole buffer.
        Assert.Equal([0xff, 0, 0, 0xff], frame[^4..]);
        Assert.True(game.Frame(16, new GameInput(GameInput.A)));
        Assert.True(game.CopyFrame(frame));
        // With A held the colour becomes 0xff00ff00, which reads as 00 ff 00 ff, starting at the
        // first pixel.
        Assert.Equal([0, 0xff, 0, 0xff], frame[..4]);
    }

    [Fact]
    public void ImportRefusesAGameWhoseAbiProbeSpins()
    {
        using var dir = new TempDir();
        var spinning = Spinning();

        // The probe loops forever, yet inspection must still return and report that the game could
        // not start.
        var inspection = GameImport.Inspect(spinning);
        Assert.False(inspection.Ok);
        Assert.StartsWith("The game could not start", inspection.Error);
        Assert.Throws<GameRejectedException>(() => GameImport.Add(dir.Path, "spin", spinning, "Spin", "", "tester", "#ff0000"));
    }

    [Fact]
    public void InstallKeepsOnlyTheCardsOwnModule()
    {
        using var dir = new TempDir();
        using var key = Prisara.Core.MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var gamesRoot = GameLibrary.DefaultRoots(dir.Path)[0];
        var module = Module();
        var card = Card(key, "red-screen", module);

        // A module whose hash differs from the card is refused, and the games root stays empty.
        Assert.Throws<GameRejectedException>(() => GameLibrary.Install(gamesRoot, card, Module(1)));
        Assert.Empty(GameLibrary.Scan(gamesRoot));

        var installed = GameLibrary.Install(gamesRoot, card, module);
        Assert.Equal(card.Sha256, installed.Card?.Sha256);
        Assert.Equal(card.Sha256, GameLibrary.Sha256Of(installed));

        // New bytes under the same id keep game.json's old card, which no longer describes them.
        GameImport.Add(gamesRoot, "red-screen", Module(1), "Red Screen", "", "tester", "#ff0000");
        // Re-adding new bytes under the same id drops the card, because its hash no longer
        // matches.
        Assert.Null(Assert.Single(GameLibrary.Scan(gamesRoot)).Card);
    }

    [Fact]
    public async Task RegistryListsOnlyGenuineCardsAndTakesThemDown()
    {
        var (app, url) = await StartRegistryAsync();
        await using var _ = app;
        using var registry = new GameRegistryClient(url);
        using var key = Prisara.Core.MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var token = "token-hash-a";
        var first = Card(key, "red-screen", Module());
        var second = Card(key, "red-screen-2", Module(1));

        await registry.PublishAsync(first, token);
        await registry.PublishAsync(second, token);

        // Changing Id after signing breaks the signature. The registry takes the upload but leaves
        // it out of listings.
        var forged = GameCard.TryParse(first.ToJson())!;
        forged.Id = "forged";
        await registry.PublishAsync(forged, token);
        // A title replaced by null must fail verification.
        Assert.False(GameCard.TryParse(first.ToJson().Replace("\"Red Screen\"", "null"))!.TryVerify(out var nullTitle));

        // With a page size of 1 the first card comes back with a cursor. The forged card shows up
        // only in the rejected count, never as a card.
        var (page, next, hasMore, rejected) = await registry.ListAsync(0, 1);
        Assert.Equal(first.Sha256, Assert.Single(page).Sha256);
        Assert.True(hasMore);
        (page, next, hasMore, rejected) = await registry.ListAsync(next, 100);
        Assert.Equal(second.Sha256, Assert.Single(page).Sha256);
        Assert.Equal(1, rejected);
        Assert.False(hasMore);

        // Removal takes the same token that was used to publish.
        await registry.RemoveAsync(first.PublisherId, first.Id, token);
        Assert.DoesNotContain((await registry.ListAsync(0, 100)).Cards, c => c.Id == first.Id);
    }

    [Fact]
    public async Task SeedServerServesOnlyHeldModulesUnderItsPin()
    {
        using var key = Prisara.Core.MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var held = Module();
        var card = Card(key, "a", held);
        using var cert = MailTls.CreateSelfSigned();
        using var seed = new GameSeedServer(cert, MailEndpoint.PickFreePort(), sha => sha == card.Sha256 ? held : null);
        seed.Start();
        var endpoint = MailEndpoint.WithPin("https://127.0.0.1:" + seed.Port, MailTls.PinOf(cert));

        // Only a hash the callback knows is served. Any other hash gets a 404.
        Assert.Equal(held, await GameDownloader.FetchAsync(card, [endpoint]));
        var missing = await Assert.ThrowsAsync<GameCardException>(() => GameDownloader.FetchAsync(Card(key, "b", Module(1)), [endpoint]));
        Assert.Contains("404", missing.Message);
        using var other = MailTls.CreateSelfSigned();
        var wrongPin = MailEndpoint.WithPin("https://127.0.0.1:" + seed.Port, MailTls.PinOf(other));
        // A server whose certificate does not match the pinned key is refused.
        var refused = await Assert.ThrowsAsync<GameCardException>(() => GameDownloader.FetchAsync(card, [wrongPin]));
        Assert.Contains("did not present the key", refused.Message);

        // Binding a port that is already held throws SocketException and leaves the server not
        // running.
        using var taken = new GameSeedServer(cert, seed.Port, _ => null);
        Assert.Throws<SocketException>(taken.Start);
        Assert.False(taken.IsRunning);
    }
}
