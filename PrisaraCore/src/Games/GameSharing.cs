using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prisara.Core.Mail;
using Prisara.Core.Session;
using Prisara.Core.Util;

namespace Prisara.Core.Games;

/// <summary>A card placed where this install has not yet seen it, and whether it
/// replaces a game that is already here.</summary>
public sealed record RemoteGame(GameCard Card, bool IsUpdate);

/// <summary>
/// Finds games other people have, brings them over, and gives yours to others — with nothing
/// between but the registry, which knows where copies are and who each one comes from.
/// </summary>
/// <remarks>
/// <code>
/// register(card, sha-of-publisher-token)      # yours, by its signing public key
/// list(since, limit)             -> cards + cursor
/// takedown(publisher, id, sha-of-token)
///
/// announce(sha, my address)      # "I have this; pull it from me over my pinned address"
/// sources(sha)                   -> addresses
/// </code>
/// </remarks>
public sealed partial class GameSharing : IDisposable
{
    private readonly BrowserSession _session;
    private readonly GameRegistryClient _registry;
    private readonly object _gate = new();
    private readonly Dictionary<string, GameCard> _cards = new(StringComparer.Ordinal);
    private long _cursor;

    private GameSeedServer? _seed;
    private X509Certificate2? _seedCert;
    private string? _seedEndpoint;
    private Func<IReadOnlyList<GameEntry>>? _library;

    public GameSharing(BrowserSession session, GameRegistryClient registry)
    {
        _session = session;
        _registry = registry;
        LoadCardCache();
    }

    // ==== the directory =====================================================

    /// <summary>Everything this install has ever been told about, newest version of each game,
    /// alphabetical so the list reads the same twice.</summary>
    public IReadOnlyList<GameCard> Cards
    {
        get { lock (_gate) return _cards.Values.OrderBy(c => c.Title, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    public string GamesRoot => Path.Combine(_session.Paths.Root, "games");

    /// <summary>The pinned address other installs can fetch from, or null when not seeding.</summary>
    public string? SeedEndpoint => _seedEndpoint;

    public bool IsSeeding => _seed is { IsRunning: true };

    private string CachePath => Path.Combine(_session.Paths.Root, "shared", "game-cards.json");

    private void LoadCardCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            var node = JsonNode.Parse(File.ReadAllText(CachePath));
            // A missing "next" starts the walk from zero, which re-reads the whole registry but
            // loses nothing.
            _cursor = node?["next"]?.GetValue<long>() ?? 0;
            foreach (var obj in node?["cards"]?.AsArray() ?? new JsonArray())
            {
                if (obj is null) continue;
                var card = GameCard.TryParse(obj.ToJsonString());
                // Cards from disk are checked again before use, so an edited cache file cannot add
                // a card that fails its signature.
                if (card is not null && card.TryVerify(out _)) Remember(card);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException) { }
    }

    private bool Remember(GameCard card)
    {
        lock (_gate)
        {
            // Publisher and id together name a game, so two publishers using the same id never
            // overwrite each other.
            var key = card.PublisherId + "/" + card.Id;
            if (_cards.TryGetValue(key, out var have))
            {
                // A card for a version we already hold with the same bytes only refreshes the
                // source count; same version with different bytes falls through and replaces the
                // one held.
                if (have.Version >= card.Version && have.Sha256 == card.Sha256)
                {
                    // Same module, possibly one more place to get it.
                    have.Sources = card.Sources;
                    return false;
                }
                // An equal version with different bytes is not caught here, so the later arrival
                // wins.
                if (have.Version > card.Version) return false;   // a replay of something older
            }
            _cards[key] = card;
            return true;
        }
    }

    /// <summary>Walks the registry forward from where it was last asked, and returns how many cards
    /// were new or changed.</summary>
    public async Task<int> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var changed = 0;
        // Several pages, not one: a registry that has been running a while can have far more than
        // fits in one. Bounded so a hostile registry cannot keep this busy forever.
        for (var page = 0; page < 10; page++)
        {
            // At most 10 pages of 100, so one refresh takes in up to 1,000 cards; the rest wait
            // for the next call from the saved cursor.
            var (cards, next, hasMore, _) = await _registry.ListAsync(_cursor, 100, cancellationToken).ConfigureAwait(false);
            foreach (var card in cards)
                if (Remember(card)) changed++;
            // Max keeps the cursor from moving backwards if a registry returns a smaller cursor.
            _cursor = Math.Max(_cursor, next);
            if (!hasMore) break;
        }
        // Saved even when nothing changed, so the cursor persists across restarts.
        SaveCardCache();
        return changed;
    }

    // ==== what is here and what is not ======================================

    /// <summary>Cards worth offering to download: one this install has no module for, or had an
    /// older one of. Bytes we already hold are bytes we do not need to fetch again.</summary>
    public List<RemoteGame> Missing(IReadOnlyList<GameEntry> local)
    {
        // Games with an error are left out, so a broken local copy does not hide the card that
        // could replace it.
        var have = new HashSet<string>(local.Where(g => g.Error is null).Select(GameLibrary.Sha256Of), StringComparer.Ordinal);
        var missing = new List<RemoteGame>();
        foreach (var card in Cards)
        {
            if (have.Contains(card.Sha256)) continue;
            // Matched by publisher and id, not title, so a game of the same name from someone else
            // is offered as new rather than as an update.
            var localGame = local.FirstOrDefault(g => g.Card is { } c && c.PublisherId == card.PublisherId && c.Id == card.Id);
            // Offer it if we have nothing by this publisher and id, or theirs is newer than ours.
            if (localGame?.Card is not { } mine || mine.Version < card.Version)
                missing.Add(new RemoteGame(card, localGame is not null));
        }
        return missing;
    }

    // ==== this profile's publisher identity =================================

    private string PublisherPath => Path.Combine(_session.Paths.ProfileRoot, "private", "game-publisher.kpf");

    /// <summary>Loads — generating on first use — the ML-DSA-65 key that signs every card of
    /// ours, together with its registration token.</summary>
    public (MLDsa Key, string Token) Publisher()
    {
        if (File.Exists(PublisherPath))
        {
            // The file is decrypted with the profile's protection; the plaintext is wiped in
            // finally even when parsing throws.
            var dec = _session.OpenProfileData("game-publisher", File.ReadAllBytes(PublisherPath));
            try
            {
                var node = JsonNode.Parse(dec)!;
                return (MLDsa.ImportPkcs8PrivateKey(Convert.FromBase64String(node["pkcs8"]!.GetValue<string>())),
                        node["token"]!.GetValue<string>());
            }
            finally { CryptographicOperations.ZeroMemory(dec); }
        }

        // First use only: from here on the same key and token are read back, so the publisher id
        // stays stable for this profile.
        var key = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var token = B64u.Encode(RandomNumberGenerator.GetBytes(32));
        var pkcs8 = key.ExportPkcs8PrivateKey();
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["pkcs8"] = Convert.ToBase64String(pkcs8), ["token"] = token }.ToJsonString());
        Directory.CreateDirectory(Path.GetDirectoryName(PublisherPath)!);
        File.WriteAllBytes(PublisherPath, _session.ProtectProfileData("game-publisher", bytes));
        // Written before restricting, so the encrypted file briefly has default permissions.
        FileProtection.Restrict(PublisherPath);
        CryptographicOperations.ZeroMemory(bytes);
        CryptographicOperations.ZeroMemory(pkcs8);
        return (key, token);
    }

    public string MyPublisherId()
    {
        var (key, _) = Publisher();
        using (key) return GameCard.PublisherIdOf(key.ExportMLDsaPublicKey());
    }

    /// <summary>True when <paramref name="game"/> carries a card signed by
    /// <paramref name="myPublisherId"/>.</summary>
    public bool IsMine(GameEntry game, string myPublisherId) => game.Card is { } c && c.PublisherId == myPublisherId;

    /// <summary>Removes one of our own games from the registry, and forgets its card here. The
    /// game still works locally afterwards — only the sharing is revoked, which is all that can be
    /// honestly promised once the bytes have been handed out.</summary>
    public async Task UnpublishAsync(GameEntry game, CancellationToken cancellationToken = default)
    {
        var (key, token) = Publisher();
        using (key)
        {
            var pub = GameCard.PublisherIdOf(key.ExportMLDsaPublicKey());
            // Only cards signed by this profile's key can be removed; the registry is never asked
            // about anyone else's.
            if (game.Card is null || game.Card.PublisherId != pub)
                throw new GameCardException("This game was not published by this profile.");

            // The registry is told first; if that throws, the local card and game.json are left as
            // they were.
            await _registry.RemoveAsync(pub, game.Card.Id, TokenHash(token), cancellationToken).ConfigureAwait(false);
            lock (_gate) _cards.Remove(pub + "/" + game.Card.Id);
            SaveCardCache();

            // The card left in game.json is what would re-publish it by accident.
            var jsonPath = Path.Combine(game.Folder, "game.json");
            // A game.json that is not a JSON object is left untouched.
            if (File.Exists(jsonPath) && JsonNode.Parse(File.ReadAllText(jsonPath)) is JsonObject node)
            {
                node.Remove("card");
                File.WriteAllText(jsonPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    /// <summary>Sent instead of the raw registration token: identifies the publisher's right to
    /// re-register and remove without handing the registry the token itself.</summary>
    public static string TokenHash(string token)
        => Hashing.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Signs a new version of one of our games, uploads it, and keeps the card beside
    /// the game so this install can serve it back. Returns the card.</summary>
    public async Task<GameCard> PublishAsync(GameEntry entry, CancellationToken cancellationToken = default)
    {
        var module = GameLibrary.ReadModule(entry);
        var (key, token) = Publisher();
        using (key)
        {
            var publisherId = GameCard.PublisherIdOf(key.ExportMLDsaPublicKey());
            var sha = Convert.ToHexString(SHA256.HashData(module)).ToLowerInvariant();

            // If the bytes are what the card already says, the card stands — publishing twice
            // should not be how anyone tells their version from a copy of a copy.
            GameCard? existing;
            // The directory's copy is preferred, since it may carry a higher version than the one
            // kept beside the game.
            lock (_gate) _cards.TryGetValue(publisherId + "/" + entry.Id, out existing);
            existing ??= entry.Card is { } held && held.PublisherId == publisherId ? held : null;

            // Unchanged bytes reuse the card as signed; changed bytes get version one above the
            // last known, starting at 1 when none exists.
            var card = existing is not null && existing.Sha256 == sha
                ? existing
                : GameCard.Create(key, entry.Id, entry.Title, entry.Tagline, entry.Author, entry.Accent,
                    module, (existing?.Version ?? 0) + 1, DateTimeOffset.UtcNow);

            await _registry.PublishAsync(card, TokenHash(token), cancellationToken).ConfigureAwait(false);
            Remember(card);
            SaveCardCache();
            KeepCardBesideGame(entry, card);

            // Announced only while seeding, because the address is what other installs pull from.
            if (_seedEndpoint is not null)
                await _registry.AnnounceAsync(card.Sha256, _seedEndpoint, cancellationToken).ConfigureAwait(false);

            return card;
        }
    }

    /// <summary>Embeds the card in <c>game.json</c> next to the module, unencrypted.</summary>
    internal static void KeepCardBesideGame(GameEntry entry, GameCard card)
    {
        var jsonPath = Path.Combine(entry.Folder, "game.json");
        var node = File.Exists(jsonPath)
            ? JsonNode.Parse(File.ReadAllText(jsonPath)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        // Round-tripping through JSON gives a separate card, so zeroing Sources does not touch the
        // one remembered in the directory.
        var copy = GameCard.TryParse(card.ToJson())!;
        copy.Sources = 0;                       // how many places someone ELSE got it — not a claim on my own install
        node["card"] = JsonNode.Parse(copy.ToJson());
        File.WriteAllText(jsonPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    // ==== coming over =======================================================

    /// <summary>Fetches, verifies, and installs one card, then announces the copy to the registry.
    /// Fetching from the sources is <see cref="GameDownloader"/>'s job; this is the end-to-end
    /// call the UI wants.</summary>
    /// <exception cref="GameCardException">The card's own signature is bad — never retried.</exception>
    public async Task<GameEntry> DownloadAsync(GameCard card, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The signature is checked before any network work, so a forged card never reaches a
        // source.
        if (!card.TryVerify(out var why))
            throw new GameCardException("This card is not genuine: " + why);

        progress?.Invoke("looking for computers that have it …");
        var sources = await _registry.SourcesAsync(card.Sha256, cancellationToken).ConfigureAwait(false);
        // Our own address may already be listed from an earlier announce.
        sources.RemoveAll(s => s == _seedEndpoint);        // never fetch from ourselves
        var module = await GameDownloader.FetchAsync(card, sources, progress, cancellationToken).ConfigureAwait(false);

        progress?.Invoke("checking and installing …");
        // Announced only after install succeeds, so a failed fetch never claims a copy.
        var entry = GameLibrary.Install(GamesRoot, card, module);

        // We now have it too; saying so is what makes this install a source for the next person.
        try
        {
            if (_seedEndpoint is not null)
                await _registry.AnnounceAsync(card.Sha256, _seedEndpoint, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is GameRegistryException or HttpRequestException or TaskCanceledException) { }

        return entry;
    }

    // ==== giving ============================================================

    private string SeedPath => Path.Combine(_session.Paths.ProfileRoot, "private", "game-seed.kpf");

    /// <summary>Brings the game-blob server up so other installs can take copies, and returns
    /// whether it came up; its address is then <see cref="SeedEndpoint"/>. <paramref name="library"/>
    /// is asked for the current set each time a request arrives, so a game installed afterwards is
    /// served without restarting anything.</summary>
    public bool StartSeeding(Func<IReadOnlyList<GameEntry>> library)
    {
        void Save(int savePort, X509Certificate2 saveCert)
        {
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["port"] = savePort, ["pkcs12"] = Convert.ToBase64String(MailTls.Export(saveCert)) }.ToJsonString());
            Directory.CreateDirectory(Path.GetDirectoryName(SeedPath)!);
            File.WriteAllBytes(SeedPath, _session.ProtectProfileData("game-seed", bytes));
            FileProtection.Restrict(SeedPath);
            CryptographicOperations.ZeroMemory(bytes);
        }

        // Any earlier server and certificate are disposed first, so restarting never leaves two
        // listeners.
        StopSeeding();
        _library = library;
        try
        {
            int port;
            X509Certificate2 cert;
            if (File.Exists(SeedPath))
            {
                var dec = _session.OpenProfileData("game-seed", File.ReadAllBytes(SeedPath));
                try
                {
                    var node = JsonNode.Parse(dec)!;
                    // Reusing the saved port and certificate keeps the pinned address the same
                    // across restarts, so earlier announcements stay valid.
                    port = (int)node["port"]!;
                    cert = MailTls.Import(Convert.FromBase64String(node["pkcs12"]!.GetValue<string>()));
                }
                finally { CryptographicOperations.ZeroMemory(dec); }
            }
            else
            {
                port = MailEndpoint.PickFreePort();
                cert = MailTls.CreateSelfSigned();
                Save(port, cert);
            }

            GameSeedServer server;
            try
            {
                server = new GameSeedServer(cert, port, ServeByHash);
                server.Start();
            }
            catch (System.Net.Sockets.SocketException)
            {
                port = MailEndpoint.PickFreePort();
                Save(port, cert);
                server = new GameSeedServer(cert, port, ServeByHash);
                server.Start();
            }

            _seedCert = cert;
            _seed = server;
            // The pin binds the address to this certificate, so a fetcher accepts only this
            // server.
            _seedEndpoint = MailEndpoint.WithPin(MailEndpoint.LocalBaseOn(server.Port), MailTls.PinOf(cert));
            return true;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or CryptographicException or IOException or JsonException or FormatException)
        {
            return false;
        }
    }

    private byte[]? ServeByHash(string sha)
    {
        // Asked on every request, so games installed after seeding started are served too.
        var lib = _library?.Invoke();
        if (lib is null) return null;
        var game = GameLibrary.FindBySha(lib, sha);
        if (game is null) return null;
        try { return GameLibrary.ReadModule(game); }
        catch (Exception ex) when (ex is IOException or GameRejectedException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Re-announces every game this install can serve that the directory has a card for.
    /// Announcing is idempotent, so calling it freely is fine.</summary>
    public async Task<int> AnnounceAllAsync(CancellationToken cancellationToken = default)
    {
        if (_seedEndpoint is null || _library is null) return 0;
        // Only hashes the directory has a card for are announced; unshared local games stay
        // unadvertised.
        var known = Cards.Select(c => c.Sha256).ToHashSet(StringComparer.Ordinal);
        var announced = 0;
        // Only games whose module matches a card in the directory.
        foreach (var game in _library().Where(g => g.Error is null))
        {
            var sha = GameLibrary.Sha256Of(game);
            if (!known.Contains(sha)) continue;
            try { await _registry.AnnounceAsync(sha, _seedEndpoint, cancellationToken).ConfigureAwait(false); announced++; }
            catch (Exception ex) when (ex is GameRegistryException or HttpRequestException or TaskCanceledException) { }
        }
        return announced;
    }

    public void StopSeeding()
    {
        // The server goes before its certificate, so nothing is still serving with a disposed
        // certificate.
        _seed?.Dispose(); _seed = null;
        _seedCert?.Dispose(); _seedCert = null;
        _seedEndpoint = null;
    }

    public void Dispose() => StopSeeding();
}
