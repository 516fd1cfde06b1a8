using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Prisara.Core.Util;

namespace Prisara.Core.Games;

/// <summary>
/// One game, described: what it is called, how large it is, and the name of its exact
/// bytes (SHA-256). Signed by its publisher like a mail card, so "what do you play?" can
/// be answered with "fifteen — alice.prisara, 9f2c…", checked on arrival — and "what did
/// we lose?" be answered with that name, no matter who still has a copy to give.
/// </summary>
public sealed partial class GameCard
{
    /// <summary>The upper bound every shipped component must audibly keep, and every
    /// downloaded game must pass under.</summary>
    public const int MaxGameBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Only version 1 is accepted by CheckShape, so any other value fails both verification and
    /// Create.
    /// </summary>
    public int V { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Author { get; set; } = "";
    public string Accent { get; set; } = "#7be0ff";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public int Version { get; set; } = 1;

    /// <summary>
    /// Base64url of the ML-DSA public key. TryVerify requires PublisherId to be the hash prefix of
    /// exactly these bytes.
    /// </summary>
    public string PublisherKey { get; set; } = "";
    public string PublisherId { get; set; } = "";
    public long Created { get; set; }
    public string Sig { get; set; } = "";

    /// <summary>
    /// Sources stays out of Canonical, so a relay may change it without breaking the signature.
    /// </summary>
    [JsonPropertyName("sources")]
    public int Sources { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string PublisherIdOf(byte[] publicKey)
        => Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant()[..16];

    /// <summary>
    /// Length-prefixing keeps the concatenation unambiguous: with it, ("ab","c") gives "2:ab1:c"
    /// and ("a","bc") gives "1:a2:bc".
    /// </summary>
    private static string LengthPrefixed(string value) => value.Length + ":" + value;

    /// <summary>
    /// The field order and the "prisara/v1/game-card|" prefix are part of the signed bytes, so
    /// reordering or renaming them invalidates every existing signature. PublisherKey, Sig and
    /// Sources are excluded.
    /// </summary>
    public byte[] Canonical() =>
        Encoding.UTF8.GetBytes(
            "prisara/v1/game-card|" + LengthPrefixed(Id) + LengthPrefixed(Title) + LengthPrefixed(Tagline) + LengthPrefixed(Author) + LengthPrefixed(Accent) +
            LengthPrefixed(Sha256) + LengthPrefixed(Size.ToString()) + LengthPrefixed(Version.ToString()) + LengthPrefixed(PublisherId) + LengthPrefixed(Created.ToString()));

    /// <summary>Creates and signs a card.</summary>
    public static GameCard Create(MLDsa publisher, string id, string title, string tagline,
        string author, string accent, byte[] wasm, int version, DateTimeOffset now)
    {
        // The exported key is hashed into PublisherId, so the key and the id cannot drift apart on
        // a fresh card.
        var publicKey = publisher.ExportMLDsaPublicKey();
        var card = new GameCard
        {
            Id = id,
            Title = title,
            Tagline = tagline,
            Author = author,
            Accent = accent.ToLowerInvariant(),
            Sha256 = Convert.ToHexString(SHA256.HashData(wasm)).ToLowerInvariant(),
            Size = wasm.Length,
            Version = version,
            PublisherKey = B64u.Encode(publicKey),
            PublisherId = PublisherIdOf(publicKey),
            Created = now.ToUnixTimeSeconds(),
        };
        // Sig must be set after every other field, because Canonical reads them all.
        card.Sig = B64u.Encode(publisher.SignData(card.Canonical()));
        // Running the shape checks after signing lets a bad title or an oversize wasm fail at
        // creation rather than on other computers.
        card.CheckShape();
        return card;
    }

    /// <summary>
    /// The card as parsed from the grandstand was sent, so every field and its bound is
    /// checked before anything relies on it — and again when the bytes behind it arrive.
    /// </summary>
    public void CheckShape()
    {
        if (V != 1) throw new GameCardException("Only game card version 1 is supported.");
        if (!IdPattern().IsMatch(Id))
            throw new GameCardException("The game id must be 1-40 lowercase letters, digits or hyphens.");
        CheckText(Title, 1, 40, "title");
        CheckText(Tagline, 0, 90, "tagline");
        CheckText(Author, 1, 24, "author");
        if (!ColorPattern().IsMatch(Accent))
            throw new GameCardException("The accent colour must look like #7be0ff.");
        if (!Sha256Pattern().IsMatch(Sha256))
            throw new GameCardException("The card's SHA-256 is malformed.");
        // The 8-byte floor and MaxGameBytes bound both this field and the buffer GameDownloader
        // allocates from it.
        if (Size is < 8 or > MaxGameBytes)
            throw new GameCardException("A game must be between 8 bytes and 2 MiB.");
        if (Version is < 1 or > 1_000_000)
            throw new GameCardException("The card's version is out of range.");
        // These are lengths of base64url text, not raw byte counts. They reject absurd inputs
        // before decoding.
        if (PublisherKey is null || Sig is null || PublisherKey.Length is < 100 or > 4000 || Sig.Length is < 3000 or > 6000)
            throw new GameCardException("The card's key or signature has the wrong size.");
    }

    private static void CheckText(string value, int min, int max, string name)
    {
        // A JSON null fails like a missing field.
        if (value is null || value.Length < min || value.Length > max)
            throw new GameCardException($"The card's {name} must be {min}-{max} characters.");
        // Any control character fails, including newline and tab.
        if (value.Any(char.IsControl))
            throw new GameCardException($"The card's {name} contains control characters.");
    }

    /// <summary>Does the signature verify over every shown field?</summary>
    public bool TryVerify(out string reason)
    {
        try
        {
            // CheckShape throws GameCardException, which the catch below turns into its message as
            // the reason.
            CheckShape();
            var publisher = B64u.Decode(PublisherKey);
            // Comparing the id before the signature check stops a card from claiming one
            // publisher's id with another publisher's key.
            if (!string.Equals(PublisherIdOf(publisher), PublisherId, StringComparison.Ordinal))
            {
                reason = "The publisher id does not match the publisher key.";
                return false;
            }
            // Only ML-DSA-65 keys are accepted. A key of another size throws
            // CryptographicException and becomes "malformed".
            using var mld = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, publisher);
            if (!mld.VerifyData(Canonical(), B64u.Decode(Sig)))
            {
                reason = "The signature does not verify.";
                return false;
            }
            reason = "";
            return true;
        }
        catch (Exception ex) when (ex is GameCardException or FormatException
                                     or CryptographicException or ArgumentException)
        {
            // Only GameCardException messages are passed on. Every other caught exception becomes
            // the same generic reason.
            reason = ex is GameCardException ? ex.Message : "The card is malformed.";
            return false;
        }
    }

    /// <summary>Do these bytes and this name describe the same game?</summary>
    public bool Matches(byte[] wasm) =>
        wasm.Length == Size
        && string.Equals(Convert.ToHexString(SHA256.HashData(wasm)).ToLowerInvariant(), Sha256,
            StringComparison.Ordinal);

    /// <summary>
    /// The first eight hex characters of the id, or all of it when shorter.
    /// </summary>
    public string PublisherShort => PublisherId.Length < 8 ? PublisherId : PublisherId[..8];

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Parses the card; returns null when the JSON is malformed.</summary>
    public static GameCard? TryParse(string json)
    {
        // A literal JSON null yields null here without throwing.
        try { return JsonSerializer.Deserialize<GameCard>(json, Json) ; }
        catch (JsonException) { return null; }
    }

    public static GameCard? FromElement(JsonElement element)
    {
        try { return JsonSerializer.Deserialize<GameCard>(element, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The first character cannot be a hyphen, and the whole id is 1 to 40 characters.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,39}$")]
    private static partial Regex IdPattern();

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex ColorPattern();

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();
}
