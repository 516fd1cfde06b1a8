using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prisara.Core.Games;

/// <summary>A game registry call failed; the message is the registry's own where it gave one.</summary>
public sealed class GameRegistryException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
}

/// <summary>
/// The game registry: where cards are registered, listed and taken down, and where installs say
/// which modules they hold. JSON over HTTP; a refusal answers <c>{"error": "…"}</c>.
/// </summary>
public sealed class GameRegistryClient : IDisposable
{
    /// <summary>The registry's address, a placeholder; a setting, so it can point at the stand-in's (see the README).</summary>
    public static string BaseUrl { get; set; } = "https://games.example/registry";

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    /// <summary>baseUrl overrides <see cref="BaseUrl"/>.</summary>
    public GameRegistryClient(string? baseUrl = null)
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(3),
            AllowAutoRedirect = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
            // A page of 100 cards with their keys and signatures is well under this.
            MaxResponseContentBufferSize = 8 * 1024 * 1024,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PrisaraGames/0.1");
        var b = baseUrl ?? BaseUrl;
        // A trailing slash makes "v1/…" append to the base path rather than replace its last segment.
        _baseUri = new Uri(b.EndsWith('/') ? b : b + "/", UriKind.Absolute);
    }

    /// <summary>Registers a card; the first token hash a publisher registers with is the one it
    /// must present from then on.</summary>
    public Task PublishAsync(GameCard card, string tokenHash, CancellationToken cancellationToken = default)
        => PostAsync("v1/register", new JsonObject { ["card"] = JsonNode.Parse(card.ToJson()), ["tokenHash"] = tokenHash }, "register", cancellationToken);

    public Task RemoveAsync(string publisherId, string id, string tokenHash, CancellationToken cancellationToken = default)
        => PostAsync("v1/takedown", new JsonObject { ["publisherId"] = publisherId, ["id"] = id, ["tokenHash"] = tokenHash }, "takedown", cancellationToken);

    /// <summary>Says that the pinned <paramref name="endpoint"/> serves the module with this hash.</summary>
    public Task AnnounceAsync(string sha256, string endpoint, CancellationToken cancellationToken = default)
        => PostAsync("v1/announce", new JsonObject { ["sha256"] = sha256, ["endpoint"] = endpoint }, "announce", cancellationToken);

    /// <summary>
    /// The cards registered after <paramref name="since"/>, at most <paramref name="limit"/>, with
    /// the cursor to ask from next. A card whose signature does not verify is not returned, only
    /// counted in <c>Rejected</c>: the registry relays cards, it does not vouch for them.
    /// </summary>
    public async Task<(List<GameCard> Cards, long Next, bool HasMore, int Rejected)> ListAsync(long since, int limit, CancellationToken cancellationToken = default)
    {
        using var document = await GetAsync($"v1/list?since={since}&limit={limit}", "list", cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        var cards = new List<GameCard>();
        var rejected = 0;
        if (root.TryGetProperty("cards", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var element in list.EnumerateArray())
            {
                if (GameCard.FromElement(element) is { } card && card.TryVerify(out _)) cards.Add(card);
                else rejected++;
            }
        var next = root.TryGetProperty("next", out var n) && n.TryGetInt64(out var value) ? value : since;
        var hasMore = root.TryGetProperty("hasMore", out var more) && more.ValueKind == JsonValueKind.True;
        return (cards, next, hasMore, rejected);
    }

    /// <summary>The pinned addresses announced for the module with this hash.</summary>
    public async Task<List<string>> SourcesAsync(string sha256, CancellationToken cancellationToken = default)
    {
        using var document = await GetAsync("v1/sources?sha256=" + Uri.EscapeDataString(sha256), "sources", cancellationToken).ConfigureAwait(false);
        var sources = new List<string>();
        if (document.RootElement.TryGetProperty("sources", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var element in list.EnumerateArray())
                if (element.ValueKind == JsonValueKind.String) sources.Add(element.GetString()!);
        return sources;
    }

    private async Task PostAsync(string path, JsonObject body, string action, CancellationToken cancellationToken)
    {
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(new Uri(_baseUri, path), content, cancellationToken).ConfigureAwait(false);
        using var _ = await ParseAsync(response, action, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonDocument> GetAsync(string path, string action, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(new Uri(_baseUri, path), cancellationToken).ConfigureAwait(false);
        return await ParseAsync(response, action, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> ParseAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { throw new GameRegistryException($"The game registry returned an unreadable response for {action} ({(int)response.StatusCode}).", response.StatusCode); }
        if (response.IsSuccessStatusCode) return document;
        using (document)
        {
            var message = document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
            throw new GameRegistryException(message ?? $"The game registry returned {(int)response.StatusCode} for {action}.", response.StatusCode);
        }
    }

    public void Dispose() => _http.Dispose();
}
