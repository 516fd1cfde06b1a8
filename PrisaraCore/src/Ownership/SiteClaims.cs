using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Core.Ownership;

/// <summary>
/// Verifies and applies an ownership certificate for a jttp site name.
///
/// The shop signs a certificate for the buyer who paid. Accepting it records the buyer's title to the
/// name, and publishing to a claimed name then requires presenting that certificate.
/// </summary>
public static class SiteClaims
{
    /// <summary>
    /// The official BTC shop.
    /// </summary>
    public const string DefaultShopUrl = "https://dalralio.com/btcshop/";

    // Test-only override for the embedded key list. AsyncLocal so parallel tests each see their own
    // value. Production never sets it.
    internal static readonly AsyncLocal<IReadOnlyList<string>?> EmbeddedKeysOverride = new();

    // Test-only override for the embedded key list. Normally null.
    internal static IReadOnlyList<string>? EmbeddedDefaultOverride;

    public static string ShopUrl() => DefaultShopUrl;

    /// <summary>
    /// The shop URL is the trust root for ownership, so a shop key is only fetched from the official
    /// shop over https on its default port.
    /// </summary>
    public static Uri RequireOfficialShop(string url)
    {
        var u = new Uri(url);
        // The host is compared case-insensitively, and any explicit port other than the https
        // default is refused. The path is not checked.
        if (u.Scheme != Uri.UriSchemeHttps || !string.Equals(u.Host, "dalralio.com", StringComparison.OrdinalIgnoreCase)
            || !u.IsDefaultPort)
            throw new ClaimException(
                $"The shop's key is only trusted from {DefaultShopUrl} over https, not from {u.GetLeftPart(UriPartial.Path)}.");
        return u;
    }

    /// <summary>
    /// The link that claims a name, carried in #claim so it never reaches the server and lands the
    /// reader on the payment pane.
    /// </summary>
    public static string ClaimLink(string shopUrl, string site) =>
        shopUrl + "#claim=" + Uri.EscapeDataString(site);

    /// <summary>
    /// Checks a certificate's shop signature against the shop's public key. This does not touch any
    /// key the device has pinned -- <see cref="Accept"/> decides which key is acceptable.
    /// </summary>
    public static bool Verify(OwnershipCert cert, string shopSpkiB64)
    {
        try
        {
            using var rsa = RSA.Create();
            // Any malformed key or signature returns false instead of throwing.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(shopSpkiB64), out _);
            return rsa.VerifyData(Utf8.Bytes(cert.Payload()), Convert.FromBase64String(cert.Sig),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    // ── keys ───────────────────────────────────────────────────────────────────

    /// <summary>The shop public keys embedded with this build. Empty in a build made without them.</summary>
    public static IReadOnlyList<string> EmbeddedShopKeys()
    {
        // The per-flow AsyncLocal override takes precedence over the static one.
        var overrideList = EmbeddedKeysOverride.Value;
        if (overrideList != null) return overrideList;
        var staticOverride = EmbeddedDefaultOverride;
        if (staticOverride != null) return staticOverride;
        using var s = typeof(SiteClaims).Assembly.GetManifestResourceStream("shop-keys.json");
        if (s == null) return Array.Empty<string>();
        var list = JsonSerializer.Deserialize<ShopKeyList>(s, Json);
        // Entries with an empty spki are dropped. A build without the resource yields an empty
        // list.
        return list?.Keys.Select(k => k.Spki).Where(k => k.Length > 0).ToList() ?? new List<string>();
    }

    /// <summary>The shop key this device has chosen to trust, or null when it has not chosen one yet.</summary>
    public static string? PinnedShopKey(DataPaths paths)
    {
        var p = PinPath(paths);
        if (!File.Exists(p)) return null;
        // A pin file holding JSON null reads as no pin, so the next certificate would pin afresh.
        return JsonSerializer.Deserialize<ShopKeyPin>(File.ReadAllText(p), Json)?.Spki;
    }

    // Where the pinned shop key is kept.
    private static string PinPath(DataPaths paths) => Path.Combine(paths.Root, "shared", "ownership", "shop-key.json");

    /// <summary>A human comparable fingerprint of a shop key.</summary>
    public static string Fingerprint(string spkiB64) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(spkiB64))).ToLowerInvariant();

    // ── acceptance ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Pins the shop key a certificate was issued under the first time one is seen, and refuses a different
    /// one afterwards.
    /// </summary>
    public static string PinShopKey(DataPaths paths, string spkiB64)
    {
        var existing = PinnedShopKey(paths);
        if (existing != null)
        {
            // This is an ordinal comparison of the base64 text. The same key in a different
            // encoding would count as a different key.
            if (!string.Equals(existing, spkiB64, StringComparison.Ordinal))
                throw new ClaimException("The shop is using a different signing key than the one this device pinned. Certificate refused.");
            return spkiB64;
        }
        // Pinning is trust on first use: with no pin file, whatever key is passed in becomes the
        // device's trusted key.
        var p = PinPath(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, JsonSerializer.Serialize(
            new ShopKeyPin { Spki = spkiB64, Fingerprint = Fingerprint(spkiB64) }, Json));
        return spkiB64;
    }

    public static async Task<string> FetchShopKeyAsync(HttpClient http, string shopUrl,
        CancellationToken ct = default)
    {
        // The origin is checked before any request is made, and api.php resolves relative to the
        // shop's path.
        var baseUri = RequireOfficialShop(shopUrl);
        using var response = await http.PostAsJsonAsync(new Uri(baseUri, "api.php"),
            new { action = "pubkey" }, ct);
        response.EnsureSuccessStatusCode();
        var key = (await response.Content.ReadFromJsonAsync<KeyWire>(Json, ct))?.Spki;
        if (key == null) throw new ClaimException("The shop returned no signing key.");
        return key;
    }

    /// <summary>
    /// The id is the first 16 hex characters (64 bits) of the commitment, e.g. "kb1c" followed by
    /// "0123456789abcdef".
    /// </summary>
    private static string OwnerIdFor(string commitmentHex) => "kb1c" + commitmentHex[..16];

    /// <summary>
    /// Cosmetic badge only; not used as an authority.
    /// </summary>
    private static string BadgeIdFor(string site, string ownerId, int seq, DateTimeOffset issued) =>
        "kb1b" + Convert.ToHexString(SHA256.HashData(Utf8.Bytes($"{site}|{ownerId}|{seq}|{issued:O}"))).ToLowerInvariant()[..16];

    /// <summary>
    /// Verifies a paid-btc ownership certificate and records its title, refusing one older than the title
    /// already held for that name.
    /// </summary>
    public static TitleRecord Accept(DataPaths paths, OwnershipCert cert, string shopSpkiB64,
        string? expectedHost = null, bool keyIsBuiltIn = false)
    {
        // The host check runs first, so a certificate for the wrong name never causes a key to be
        // pinned.
        if (expectedHost != null && !string.Equals(cert.Site, expectedHost, StringComparison.OrdinalIgnoreCase))
            throw new ClaimException($"This certificate is for jttp://{cert.Site}/, not jttp://{expectedHost}/.");
        // A built-in key bypasses pinning entirely, so no pin file is created or compared on that
        // path.
        if (!Verify(cert, keyIsBuiltIn ? shopSpkiB64 : PinShopKey(paths, shopSpkiB64)))
            throw new ClaimException("The shop's signature on this certificate does not verify. Nothing was applied.");
        if (cert.IsExpired)
            throw new ClaimException("This certificate has expired. Renew the claim at the shop.");

        var existingTitle = OwnershipAuthority.LoadTitle(paths, cert.Site);
        // An equal Seq is accepted, so reapplying the same claim overwrites the title. Only a
        // strictly older Seq is refused.
        if (existingTitle != null && existingTitle.Seq > cert.Seq)
            throw new ClaimException("This certificate is out of date: the name has been claimed again since.");

        // Only the SHA-256 hash of the token is kept in the title, never the token itself.
        var commitment = Convert.ToHexString(SHA256.HashData(Utf8.Bytes(cert.Token))).ToLowerInvariant();
        var issued = DateTimeOffset.FromUnixTimeSeconds(cert.PaidAt);
        var ownerId = OwnerIdFor(commitment);
        var title = new TitleRecord
        {
            Site = cert.Site,
            OwnerId = ownerId,
            TokenCommitment = commitment,
            BadgeId = BadgeIdFor(cert.Site, ownerId, cert.Seq, issued),
            Seq = cert.Seq,
            Status = "active",
            Tier = "paid-btc",
            PaymentRef = cert.Txid ?? $"order-{cert.Order}",
            IssuedUtc = issued.ToString("O"),
            ExpiresUtc = DateTimeOffset.FromUnixTimeSeconds(cert.Expires).ToString("O"),
            Issuer = "btcshop",
            IssuerSig = cert.Sig,
        };
        // The title is saved before the registry is updated, so ActiveTitle only finds it once
        // both steps have run.
        OwnershipAuthority.SaveTitle(paths, title);
        OwnershipAuthority.ApplyToRegistry(paths, title);
        return title;
    }

    // ── for the publish gate ───────────────────────────────────────────────────

    /// <summary>The title for <paramref name="host"/>, if this device holds an owned registry entry
    /// and an unexpired title that is neither closed nor transferred.</summary>
    public static TitleRecord? ActiveTitle(DataPaths paths, string host)
    {
        var row = LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), host);
        if (row == null || !LocalRegistry.IsOwned(row)) return null;
        var title = OwnershipAuthority.LoadTitle(paths, host);
        // Any other status, including an empty one, counts as active.
        if (title is null or { Status: "closed" or "transferred" }) return null;
        // An expiry that cannot be parsed is treated as not expired.
        if (DateTimeOffset.TryParse(title.ExpiresUtc, out var exp) && exp < DateTimeOffset.UtcNow) return null;
        return title;
    }

    /// <summary>
    /// Publishing to a claimed name is refused unless the caller can present that name's ownership
    /// certificate. A name that nobody claimed is unaffected.
    /// </summary>
    public static void EnsureMayPublish(DataPaths paths, string host, bool holdsCertificate)
    {
        // An unclaimed name returns here whatever holdsCertificate says.
        if (ActiveTitle(paths, host) is null || holdsCertificate) return;
        throw new ClaimException(
            $"jttp://{host}/ has been claimed. Open jttp://{host}/edit and present its ownership " +
            "certificate to publish to it.");
    }

    private sealed class ShopKeyList
    {
        public List<ShopKeyEntry> Keys { get; set; } = new();
    }

    private sealed class ShopKeyEntry
    {
        public string Name { get; set; } = "";
        public string Spki { get; set; } = "";
    }

    private sealed class ShopKeyPin
    {
        public string Spki { get; set; } = "";
        public string Fingerprint { get; set; } = "";
    }

    private sealed class KeyWire { public string Spki { get; set; } = ""; }

    // Indented so a pin file is still human readable.
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
