// Stand-in for the game registry, the outside server GameRegistryClient talks to. Held in memory:
// register binds a publisher id to the first token hash it comes with (later registers and
// takedowns must present it) and keeps the highest version of each (publisher, id); list walks the
// cards by a sequence number from a cursor; announce and sources keep the pinned addresses that hold
// each module. Like the registry the clients expect, it checks a card's shape but leaves its
// signature to them.
using System.Text.Json;
using System.Text.Json.Nodes;
using Prisara.Core.Games;

namespace Prisara.Stubs;

public static class GameRegistryStandIn
{
    private sealed record Entry(GameCard Card, long Seq);

    private sealed record Register(JsonElement Card, string? TokenHash);

    private sealed record Takedown(string? PublisherId, string? Id, string? TokenHash);

    private sealed record Announce(string? Sha256, string? Endpoint);

    /// <summary>Maps register, list, takedown, announce and sources under <paramref name="routes"/>.</summary>
    public static void Map(IEndpointRouteBuilder routes)
    {
        var gate = new object();
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var cards = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var sources = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        long seq = 0;

        static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        routes.MapPost("/v1/register", (Register body) =>
        {
            var card = body.Card.ValueKind == JsonValueKind.Object ? GameCard.FromElement(body.Card) : null;
            if (card is null || string.IsNullOrEmpty(body.TokenHash)) return Error(400, "A card and a token hash are needed.");
            try { card.CheckShape(); }
            catch (GameCardException ex) { return Error(400, ex.Message); }
            lock (gate)
            {
                if (tokens.TryGetValue(card.PublisherId, out var bound) && bound != body.TokenHash)
                    return Error(403, "This publisher registered with another token.");
                var key = card.PublisherId + "/" + card.Id;
                if (cards.TryGetValue(key, out var held) && held.Card.Version > card.Version)
                    return Error(409, $"Version {held.Card.Version} of this game is already registered.");
                tokens[card.PublisherId] = body.TokenHash;
                cards[key] = new Entry(card, ++seq);
                return Results.Json(new { ok = true, seq });
            }
        });

        routes.MapGet("/v1/list", (long? since, int? limit) =>
        {
            var from = since ?? 0;
            var take = Math.Clamp(limit ?? 100, 1, 100);
            lock (gate)
            {
                var after = cards.Values.Where(e => e.Seq > from).OrderBy(e => e.Seq).ToList();
                var page = after.Take(take).ToList();
                var list = new JsonArray();
                foreach (var entry in page)
                {
                    var node = JsonNode.Parse(entry.Card.ToJson())!;
                    node["sources"] = sources.TryGetValue(entry.Card.Sha256, out var set) ? set.Count : 0;
                    list.Add(node);
                }
                var next = page.Count > 0 ? page[^1].Seq : from;
                return Results.Json(new JsonObject { ["cards"] = list, ["next"] = next, ["hasMore"] = after.Count > page.Count });
            }
        });

        routes.MapPost("/v1/takedown", (Takedown body) =>
        {
            if (string.IsNullOrEmpty(body.PublisherId) || string.IsNullOrEmpty(body.Id) || string.IsNullOrEmpty(body.TokenHash))
                return Error(400, "A publisher id, a game id and a token hash are needed.");
            lock (gate)
            {
                if (tokens.TryGetValue(body.PublisherId, out var bound) && bound != body.TokenHash)
                    return Error(403, "This publisher registered with another token.");
                cards.Remove(body.PublisherId + "/" + body.Id);
                return Results.Json(new { ok = true });
            }
        });

        routes.MapPost("/v1/announce", (Announce body) =>
        {
            if (body.Sha256 is not { Length: 64 } sha || string.IsNullOrEmpty(body.Endpoint))
                return Error(400, "A SHA-256 and an endpoint are needed.");
            lock (gate)
            {
                if (!sources.TryGetValue(sha, out var set)) sources[sha] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(body.Endpoint);
                return Results.Json(new { ok = true });
            }
        });

        routes.MapGet("/v1/sources", (string? sha256) =>
        {
            lock (gate)
                return Results.Json(new { sources = sha256 is not null && sources.TryGetValue(sha256, out var set) ? set.ToList() : [] });
        });
    }
}
