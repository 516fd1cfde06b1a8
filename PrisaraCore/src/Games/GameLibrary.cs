using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prisara.Core.Games;

/// <summary>
/// The games folder: one folder a game, <c>&lt;root&gt;/&lt;id&gt;/game.wasm</c> beside its
/// <c>game.json</c> (title, tagline, author, accent, order, and the card when it is shared).
/// </summary>
public static class GameLibrary
{
    private static readonly ConcurrentDictionary<string, (long Length, DateTime Written, string Sha)> Hashes = new();

    /// <summary>Where this data root keeps its games.</summary>
    public static string[] DefaultRoots(string dataRoot) => [Path.Combine(dataRoot, "games")];

    /// <summary>
    /// Every game under the roots, by order then title. A folder that cannot be played is listed
    /// with its Error; an id already found in an earlier root is skipped; a card that no longer
    /// describes the module beside it is dropped.
    /// </summary>
    public static List<GameEntry> Scan(params string[] roots)
    {
        var games = new List<GameEntry>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var dir in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
            {
                var id = Path.GetFileName(dir);
                if (ids.Add(id)) games.Add(Read(id, dir));
            }
        return games.OrderBy(g => g.Order).ThenBy(g => g.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static GameEntry Read(string id, string dir)
    {
        var wasm = Path.Combine(dir, "game.wasm");
        var manifest = Path.Combine(dir, "game.json");
        JsonObject node;
        try
        {
            node = File.Exists(manifest) ? JsonNode.Parse(File.ReadAllText(manifest)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new GameEntry(id, id, "", "", "#7be0ff", 150, null, 0, dir, "game.json is unreadable: " + ex.Message);
        }
        string Text(string key, string fallback) =>
            node[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
        var order = node["order"] is JsonValue o && o.TryGetValue<int>(out var n) ? n : 150;
        var title = Text("title", id);
        string? error = null;
        long bytes = 0;
        GameCard? card = null;
        if (!File.Exists(wasm)) error = "There is no game.wasm in this folder.";
        else
        {
            bytes = new FileInfo(wasm).Length;
            card = node["card"] is JsonObject c ? GameCard.TryParse(c.ToJsonString()) : null;
            if (card is not null && (card.Size != bytes || card.Sha256 != Sha256OfFile(wasm))) card = null;
        }
        return new GameEntry(id, title, Text("tagline", ""), Text("author", ""), Text("accent", "#7be0ff"),
            order, error is null ? wasm : null, bytes, dir, error, card);
    }

    /// <exception cref="GameRejectedException">The game cannot be played, or its module is too large.</exception>
    public static byte[] ReadModule(GameEntry entry)
    {
        if (entry.Error is not null || entry.WasmPath is null)
            throw new GameRejectedException(entry.Error ?? "This game has no module.");
        if (new FileInfo(entry.WasmPath).Length > GameCard.MaxGameBytes)
            throw new GameRejectedException($"{entry.Title} is larger than any game may be.");
        return File.ReadAllBytes(entry.WasmPath);
    }

    /// <summary>The module's SHA-256 as lowercase hex, kept while the file is unchanged.</summary>
    public static string Sha256Of(GameEntry entry) =>
        entry.WasmPath is null ? "" : Sha256OfFile(entry.WasmPath);

    private static string Sha256OfFile(string path)
    {
        var info = new FileInfo(path);
        if (Hashes.TryGetValue(path, out var known) && known.Length == info.Length && known.Written == info.LastWriteTimeUtc)
            return known.Sha;
        using var stream = File.OpenRead(path);
        var sha = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        Hashes[path] = (info.Length, info.LastWriteTimeUtc, sha);
        return sha;
    }

    /// <summary>The game with this id in the data root's games folders, if any.</summary>
    public static GameEntry? FindById(string id, string dataRoot) =>
        Scan(DefaultRoots(dataRoot)).FirstOrDefault(g => g.Id == id);

    /// <summary>The playable game whose module has this hash, if any.</summary>
    public static GameEntry? FindBySha(IReadOnlyList<GameEntry> games, string sha) =>
        games.FirstOrDefault(g => g.Error is null && string.Equals(Sha256Of(g), sha, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Installs a downloaded module under its card's id, as GameImport adds one: the bytes must be
    /// the card's and pass the same check. The card is kept beside the module.
    /// </summary>
    /// <exception cref="GameRejectedException">The module is not the card's, or does not run.</exception>
    public static GameEntry Install(string gamesRoot, GameCard card, byte[] module)
    {
        if (!card.Matches(module))
            throw new GameRejectedException("The download does not match its card; it was not installed.");
        var entry = GameImport.Add(gamesRoot, card.Id, module, card.Title, card.Tagline, card.Author, card.Accent);
        GameSharing.KeepCardBesideGame(entry, card);
        return Scan(gamesRoot).First(g => g.Id == card.Id);
    }
}
