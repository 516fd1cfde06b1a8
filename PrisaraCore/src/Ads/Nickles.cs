/*
 * Publishes fixed, signed ad slots for Prisara sites from a small built-in creative pool. A
 * per-profile publisher record binds a random id to a host and a space, and an HMAC token signs
 * that triple. The record is kept in an encrypted store, and any older plaintext store is migrated
 * into it. When a page is published, ReadSnippet and ValidateSnippet find the loader script and
 * its ad-space div and check the token against the stored record. MarkSlot then swaps the div for
 * a slot marker, and ResolveSlot picks a creative that changes every ten minutes and signs the
 * pick.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Prisara.Core.Crypto;
using Prisara.Core.Markup;
using Prisara.Core.Names;
using Prisara.Core.Util;

namespace Prisara.Core.Ads;

/// <summary>
/// NCKL · that’s Nickles · that’s the nostalgic ads network path: /adnetworking.
///
/// A Prisara profile can publish approved static quiet ad slots on dalralio.com.
/// Sealed pages never execute third-party scripts, so the NCKL loader is a
/// signed native manifest: Publish recognises the exact placement and renders a
/// sanitised quiet slot. No tracking, cookies, auctions, identifiers, or bid code.
/// </summary>
public static class Nickles
{
    public const string NetworkHost = "dalralio.com";
    public const string NetworkRoot = "/adnetworking";
    public const string PublisherPath = NetworkRoot + "/publisher";
    /// <summary>
    /// IsLoaderSource compares a script's path to this value exactly and case-sensitively, so a
    /// trailing slash or query-only variant of the path does not count as a loader.
    /// </summary>
    public const string LoaderPath = NetworkRoot + "/nickles.js";
    public const string DefaultSpace = "site.inline";
    public const string Label = "AD";
    /// <summary>
    /// MarkSlot puts this marker where the ad-space div was.
    /// </summary>
    public const string SlotMarker = "<prisara-ad-slot></prisara-ad-slot>";
    /// <summary>
    /// Indented output is only used for the JSON that SavePublishers encrypts.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// A first letter or digit, then 1 to 47 more allowed characters, gives 2 to 48 in total. For
    /// example, "site.inline" passes, while "a" and ".x" fail.
    /// </summary>
    private static readonly Regex SpacePattern =
        new("^[a-z0-9][a-z0-9._-]{1,47}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The order of entries matters: ResolveSlot and ResolveHomeSlot pick a creative by index, so
    /// reordering or adding entries changes which creative shows in each ten-minute window.
    /// </summary>
    private static readonly (string Id, string Headline, string Support, string Dest, string Alt, string Accent)[] Seed =
    [
        ("quiet-slot", "YOUR AD HERE", "NCKL · quiet ads for sealed sites", "https://dalralio.com/adnetworking", "NCKL ad space", "#58a6ff"),
        ("sealed-hosting", "SEALED HOSTING", "Pinwheel blob storage for jttp sites", "https://dalralio.com/hosting", "Sealed hosting", "#78c8c8"),
        ("nickles-testnet", "NICKLES TESTNET", "No value. No promises. Just a ledger.", "https://dalralio.com/nickles", "Nickles testnet", "#f2cc60"),
        ("build-quiet", "BUILD A QUIET SITE", "Inline SVG. No scripts. No trackers.", "https://dalralio.com/start", "Build a quiet site", "#ff7a64"),
    ];

    /// <summary>The creative pool, with source-independent hashes for signing.</summary>
    public static IReadOnlyList<NicklesCreative> Creatives { get; } =
        Seed.Select(s => new NicklesCreative(
            s.Id, s.Headline, s.Support, s.Dest, s.Alt, s.Accent,
            HashCreative(s.Id, s.Headline, s.Support, s.Dest, s.Alt, s.Accent)))
        .ToList();

    /// <summary>Lists publisher records without requiring a sealed profile summary.</summary>
    public static IReadOnlyList<NicklesPublisher> Publishers(DataPaths paths, byte[] master)
    {
        // If the encrypted store exists it wins, and the legacy plaintext files below are never
        // looked at.
        var encrypted = paths.NicklesPublishers;
        if (File.Exists(encrypted))
        {
            var bytes = File.ReadAllBytes(encrypted);
            // The purpose label must match the one SavePublishers passes to Protect, or the stored
            // bytes cannot be opened.
            var clear = ProfileDataCipher.Open(master, "nickles-publishers", bytes);
            try
            {
                // A JSON literal null gives an empty list instead of null. The decrypted buffer is
                // zeroed in the finally block whether or not parsing succeeds.
                return JsonSerializer.Deserialize<List<NicklesPublisher>>(clear) ?? [];
            }
            catch (JsonException ex)
            {
                throw new KmlException("The NCKL publisher store is unreadable: " + ex.Message);
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }

        // One-way legacy reader: a plaintext store found here is migrated into
        // the encrypted store and then deleted.
        var hostedLegacy = Path.Combine(paths.ProfileRoot, "ads", "publishers.json");
        // This shared legacy file is only used when the profile id is exactly "local" and no
        // hosted legacy file exists.
        var localLegacy = Path.Combine(paths.Root, "shared", "ads", "publishers.json");
        var legacy = File.Exists(hostedLegacy)
            ? hostedLegacy
            : string.Equals(paths.ProfileId, "local", StringComparison.Ordinal)
                && File.Exists(localLegacy)
                ? localLegacy
                : null;
        // With no store at all, an empty list is returned and nothing is written.
        if (legacy is null) return [];
        try
        {
            var loaded = JsonSerializer.Deserialize<List<NicklesPublisher>>(File.ReadAllText(legacy)) ?? [];
            // The encrypted store is written before the plaintext file is deleted. If saving
            // throws, the legacy file stays in place and the next call tries again.
            SavePublishers(paths, master, loaded);
            File.Delete(legacy);
            return loaded;
        }
        catch (JsonException ex)
        {
            throw new KmlException("The legacy NCKL publisher store is unreadable: " + ex.Message);
        }
    }

    /// <summary>Creates or returns the instantly publishable placement for one host.</summary>
    public static NicklesPublisher CreatePublisher(DataPaths paths, byte[] master, string site, string space)
    {
        // Both inputs are normalised first so the lookup below compares canonical forms: a
        // lowercased space, and the host as JttpUrl parses it.
        site = NormalizeSite(site);
        space = NormalizeSpace(space);

        var publishers = Publishers(paths, master).ToList();
        // Site is matched case-insensitively and space ordinally; the space is already lowercased
        // by NormalizeSpace.
        var existing = publishers.FirstOrDefault(p =>
            string.Equals(p.Site, site, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Space, space, StringComparison.Ordinal));
        // Repeating a call returns the existing record with its original id and token, so snippets
        // already handed out stay valid.
        if (existing is not null) return existing;

        // The id is "pub_" followed by the hex form of 8 random bytes, and CreatedUtc is Unix
        // seconds.
        var publisher = new NicklesPublisher
        {
            Id = "pub_" + Hashing.Hex(RandomNumberGenerator.GetBytes(8)),
            Site = site,
            Space = space,
            CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        // The token is only set after Id, Site and Space are final, because it is an HMAC over
        // exactly those three values.
        publisher.Token = Sign(master, publisher.Id, publisher.Site, publisher.Space);

        publishers.Add(publisher);
        // The whole list is rewritten on each call. Two calls at once could each read the old list
        // and the later save would win.
        SavePublishers(paths, master, publishers);
        return publisher;
    }

    private static void SavePublishers(DataPaths paths, byte[] master, List<NicklesPublisher> publishers)
    {
        // The store's directory may not exist yet for a new profile.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.NicklesPublishers)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(publishers, Json);
        var sealedStore = ProfileDataCipher.Protect(master, "nickles-publishers", json);
        // The plaintext JSON is cleared as soon as it has been sealed.
        CryptographicOperations.ZeroMemory(json);
        // A unique temp name lets the sealed bytes be written in full before File.Move replaces
        // the store, so the store file is never partly written in place.
        var temp = paths.NicklesPublishers + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, sealedStore);
            File.Move(temp, paths.NicklesPublishers, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sealedStore);
            // The temp file still exists only if the write or the move failed, and then it is
            // removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Reads one NCKL placement from a sealed page's HTML.</summary>
    public static NicklesPlacement? ReadSnippet(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        // The same parser options as MarkSlot, so both methods see the same tree for the same
        // HTML.
        var doc = new HtmlDocument { OptionOutputOriginalCase = true, OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
        doc.LoadHtml(html);
        // Only scripts whose src points at the network host and loader path count; other scripts
        // are ignored.
        var loaders = doc.DocumentNode.Descendants("script")
            .Where(script => IsLoaderSource(script.GetAttributeValue("src", "")))
            .ToList();
        if (loaders.Count == 0) return null;
        // No loader means no ad and gives null, but two or more loaders is an error.
        if (loaders.Count > 1) throw new KmlException("Only one NCKL loader is allowed per page.");

        var loader = loaders[0];
        // Attribute values are HTML-decoded and trimmed, so entity-escaped values in the markup
        // still compare equal to the stored ones.
        var publisherId = Decode(loader.GetAttributeValue("data-nickles-publisher", ""));
        var site = Decode(loader.GetAttributeValue("data-nickles-site", ""));
        var space = Decode(loader.GetAttributeValue("data-nickles-space", ""));
        var token = Decode(loader.GetAttributeValue("data-nickles-token", ""));
        if (publisherId.Length == 0 || site.Length == 0 || space.Length == 0 || token.Length == 0)
            throw new KmlException("The NCKL loader is missing its publisher, site, space, or token.");
        site = NormalizeSite(site);
        space = NormalizeSpace(space);

        // Every div carrying the attribute counts, whatever its value, so the page must have
        // exactly one.
        var divs = doc.DocumentNode.Descendants("div")
            .Where(d => d.Attributes.Contains("data-nickles-space"))
            .ToList();
        if (divs.Count == 0) throw new KmlException("The NCKL loader needs an ad-space <div data-nickles-space=\"…\">.");
        if (divs.Count > 1) throw new KmlException("Only one NCKL ad space is allowed per page.");
        // The div's value is trimmed but not lowercased, while the loader's space was normalised.
        // A div reading "Site.Inline" therefore fails against a loader space of "site.inline".
        var divSpace = divs[0].GetAttributeValue("data-nickles-space", "").Trim();
        if (!string.Equals(divSpace, space, StringComparison.Ordinal))
            throw new KmlException("The NCKL loader and ad-space div disagree about the placement.");

        // Site and space are returned in normalised form, and the token exactly as read.
        return new NicklesPlacement(publisherId, site, space, token);
    }

    /// <summary>Replaces the ad-space div with a framework-owned slot marker.</summary>
    public static string MarkSlot(string html, string space)
    {
        // Blank input gives an empty string, not null.
        if (string.IsNullOrWhiteSpace(html)) return "";
        var doc = new HtmlDocument { OptionOutputOriginalCase = true, OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
        doc.LoadHtml(html);
        // If no div matches, nothing is replaced and the reparsed HTML is returned without a
        // marker.
        var div = doc.DocumentNode.Descendants("div")
            .FirstOrDefault(d => string.Equals(d.GetAttributeValue("data-nickles-space", "").Trim(), space, StringComparison.Ordinal));
        var parent = div?.ParentNode;
        parent?.ReplaceChild(HtmlNode.CreateNode(SlotMarker), div!);
        // Only the body's inner HTML is returned when a body element exists, so any head content
        // is dropped. Without a body, the whole parsed document is returned.
        return (doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode).InnerHtml.Trim();
    }

    /// <summary>Validates one NCKL placement without rendering or recording it.</summary>
    public static NicklesPlacement? ValidateSnippet(string html, string host, DataPaths paths, byte[] master)
    {
        // Pages without a loader pass as having no ad. Errors from ReadSnippet propagate.
        var placement = ReadSnippet(html);
        if (placement is null) return null;
        // A placement copied onto a different host is rejected here, before the store is read.
        if (!string.Equals(placement.Site, host, StringComparison.OrdinalIgnoreCase))
            throw new KmlException($"NCKL placement {placement.PublisherId} is married to {placement.Site}, not {host}.");
        var publisher = Publishers(paths, master).FirstOrDefault(p => p.Id == placement.PublisherId)
            ?? throw new KmlException("NCKL publisher " + placement.PublisherId + " is not in this profile.");
        // The stored record must agree on site, space and token; the fixed-time comparison avoids
        // timing that depends on how many characters match.
        if (!string.Equals(publisher.Site, placement.Site, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(publisher.Space, placement.Space, StringComparison.Ordinal)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(publisher.Token),
                Encoding.UTF8.GetBytes(placement.Token)))
            throw new KmlException("The NCKL placement does not match its signed publisher record.");

        // Verify the publisher signature using its immutable original triple.
        var expected = Sign(master, placement.PublisherId, placement.Site, placement.Space);
        // The signature is recomputed from the master secret, so the token must both match the
        // record and be a valid HMAC for this key.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(placement.Token)))
            throw new KmlException("The NCKL placement signature is invalid.");
        return placement;
    }

    /// <summary>Resolves the rotating creative for a placement. Throws on a bad token.</summary>
    public static NicklesSlot ResolveSlot(DataPaths paths, byte[] master, NicklesPlacement placement, DateTimeOffset? now = null)
    {
        // ResolveSlot repeats the record and signature checks itself and does not rely on
        // ValidateSnippet having run, so a rejected placement never gets a creative.
        var publisher = Publishers(paths, master).FirstOrDefault(p => p.Id == placement.PublisherId)
            ?? throw new KmlException("NCKL publisher is not known in this profile.");

        if (!string.Equals(publisher.Site, placement.Site, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(publisher.Space, placement.Space, StringComparison.Ordinal))
            throw new KmlException("NCKL placement is not bound to this site.");
        var expected = Sign(master, placement.PublisherId, placement.Site, placement.Space);
        // Both tests must pass: the token must equal the freshly computed signature and also equal
        // the stored token.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(placement.Token))
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(publisher.Token), Encoding.UTF8.GetBytes(placement.Token)))
            throw new KmlException("NCKL placement signature check failed.");

        // Integer division makes ten-minute windows. For example, 1200 and 1799 seconds both give
        // tick 2, and 1800 gives tick 3.
        var tick = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / 600;
        var key = AdKey(master);
        // Keying the pick on token and tick keeps one creative for a whole window. Different
        // placements can land on different creatives in the same window.
        var mac = HMACSHA256.HashData(key, Utf8.Bytes(placement.Token + "|" + tick));
        // The first four MAC bytes, read big-endian, are reduced modulo the pool size. A value of
        // 10 with four creatives gives index 2.
        var idx = (int)(BinaryPrimitives.ReadUInt32BigEndian(mac) % (uint)Creatives.Count);
        var creative = Creatives[idx];
        // The stored hash is recomputed from the creative's fields, and the slot is refused if
        // they differ.
        if (!string.Equals(creative.Hash, HashCreative(creative.Id, creative.Headline, creative.Support,
            creative.Dest, creative.Alt, creative.Accent), StringComparison.Ordinal))
            throw new KmlException("NCKL creative hash mismatch; the slot was not rendered.");

        // The slot signature binds the tick to the creative hash, under the same derived key as
        // the publisher tokens.
        var sig = B64u.Encode(HMACSHA256.HashData(key, Utf8.Bytes(tick + "|" + creative.Hash)));
        return new NicklesSlot(tick, creative, sig);
    }

    /// <summary>The central ad space on the Prisara home page (<c>prisara://</c>).
    /// Same creative pool and ten-minute rotation as a publisher space, but the
    /// creative is picked from a plain hash of the tick; only the slot signature
    /// uses the key derived from the master secret.</summary>
    public static NicklesSlot ResolveHomeSlot(byte[] master, DateTimeOffset? now = null)
    {
        var tick = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / 600;
        // A plain SHA-256 of a fixed label and the tick picks the home creative. It does not
        // depend on the profile, so every profile shows the same one in a given window.
        var digest = SHA256.HashData(Utf8.Bytes("prisara/v1/nckl/home.sidebar.lowerleft|" + tick));
        var idx = (int)(BinaryPrimitives.ReadUInt32BigEndian(digest) % (uint)Creatives.Count);
        var creative = Creatives[idx];
        var recompute = HashCreative(creative.Id, creative.Headline, creative.Support,
            creative.Dest, creative.Alt, creative.Accent);
        if (!string.Equals(creative.Hash, recompute, StringComparison.Ordinal))
            throw new KmlException("NCKL creative hash mismatch; the home slot was not rendered.");
        // The label is part of the signed message, so a home-slot signature is computed over
        // different bytes from a publisher-slot signature for the same tick and creative.
        var sig = B64u.Encode(HMACSHA256.HashData(AdKey(master), Utf8.Bytes($"home.sidebar.lowerleft|{tick}|{creative.Hash}")));
        return new NicklesSlot(tick, creative, sig);
    }

    /// <summary>
    /// Values are interpolated without escaping. This works for the ids, tokens and normalised
    /// sites and spaces this class produces, and ReadSnippet reads the same attributes back.
    /// </summary>
    public static string Snippet(NicklesPublisher publisher) => $$"""
        <div data-nickles-space="{{publisher.Space}}"></div>
        <script src="jttp://{{NetworkHost}}{{LoaderPath}}"
                data-nickles-publisher="{{publisher.Id}}"
                data-nickles-site="{{publisher.Site}}"
                data-nickles-space="{{publisher.Space}}"
                data-nickles-token="{{publisher.Token}}"></script>
        """;

    /// <summary>
    /// This script only carries the same values as the snippet; publishing reads the manifest from
    /// the attributes, not from this object.
    /// </summary>
    public static string LoaderJs(NicklesPublisher publisher) => $$"""
        /* NCKL publisher loader · dalralio.com/adnetworking
         * Sealed pages do not execute scripts. Prisara recognises this signed manifest while
         * publishing and mounts a native NCKL slot. No tracking, no cookies, no bids. */
        window.PrisaraNickles = Object.freeze({
          network: "{{NetworkHost}}",
          publisher: "{{publisher.Id}}",
          site: "{{publisher.Site}}",
          space: "{{publisher.Space}}",
          token: "{{publisher.Token}}"
        });
        """;

    /// <summary>Validates a bare host or URL and returns the lowercase host.</summary>
    public static string NormalizeSite(string site)
    {
        // Null is treated as empty, and an empty host then fails to parse.
        var value = (site ?? "").Trim();
        if (value.StartsWith("jttp://", StringComparison.OrdinalIgnoreCase)) value = value[7..];
        var slash = value.IndexOfAny(['/', '?', '#']);
        if (slash >= 0) value = value[..slash];
        if (!JttpUrl.TryParse("jttp://" + value + "/", out var url, out var error))
            throw new KmlException("Publisher site must be a jttp host: " + (error ?? "invalid host"));
        return url.Host;
    }

    public static string NormalizeSpace(string space)
    {
        // A blank space falls back to DefaultSpace; otherwise it is trimmed and lowercased before
        // the pattern check.
        var value = string.IsNullOrWhiteSpace(space) ? DefaultSpace : space.Trim().ToLowerInvariant();
        if (!SpacePattern.IsMatch(value))
            throw new KmlException("Ad space must be 2–48 lowercase letters, digits, dots, dashes, or underscores.");
        return value;
    }

    private static bool IsLoaderSource(string src)
    {
        // Relative or malformed src values are not loaders; only the jttp, http and https schemes
        // are accepted.
        if (!Uri.TryCreate(src.Trim(), UriKind.Absolute, out var uri)) return false;
        return string.Equals(uri.Host, NetworkHost, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.AbsolutePath, LoaderPath, StringComparison.Ordinal)
            && uri.Scheme is "jttp" or "http" or "https";
    }

    /// <summary>
    /// Null becomes an empty string, which ReadSnippet treats as a missing attribute.
    /// </summary>
    private static string Decode(string value) => WebUtility.HtmlDecode(value ?? "").Trim();
    /// <summary>
    /// Every token signs the versioned label plus id, site and space joined by "|". Changing the
    /// format or the key makes every issued token fail validation.
    /// </summary>
    private static string Sign(byte[] master, string id, string site, string space) =>
        B64u.Encode(HMACSHA256.HashData(AdKey(master), Utf8.Bytes("prisara/v1/nckl/publisher|" + id + "|" + site + "|" + space)));
    /// <summary>
    /// The key is derived from the master secret with fixed labels, so one master secret always
    /// gives the same 32-byte key.
    /// </summary>
    private static byte[] AdKey(byte[] master) => Hkdf.Derive(master, Utf8.Bytes("prisara/v1/nckl"), "nckl-publisher-key", 32);
    /// <summary>
    /// The six fields are joined with "|" and hashed with SHA-256, giving a hex digest per
    /// creative.
    /// </summary>
    private static string HashCreative(string id, string headline, string support, string dest, string alt, string accent) =>
        Hashing.Hex(Hashing.Sha256(Utf8.Bytes(string.Join("|", [id, headline, support, dest, alt, accent]))));
}
