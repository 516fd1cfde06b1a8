using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prisara.Core.Crypto;
using Prisara.Core.Trust;
using Prisara.Core.Util;

namespace Prisara.Core.Ownership;

/// <summary>
/// An ownership certificate: a site name is paid for at the official BTC shop and the shop attests,
/// with its own key, that one customer (identified by the hash of a token only they know) may
/// publish to it. Its wire form is JSON with two-space indentation.
/// </summary>
public sealed class OwnershipCert
{
    public string Prisara { get; set; } = "ownership-cert";
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public long Order { get; set; }
    public int Seq { get; set; }
    public long PaidAt { get; set; }
    public long Expires { get; set; }
    public string Token { get; set; } = "";
    public string Sig { get; set; } = "";
    public string? Txid { get; set; }
    /// <summary>
    /// The claim seal a certificate may carry; when present, its owner binding is checked by
    /// <see cref="global::Prisara.Core.Ownership.OwnerBinding.Verify(OwnershipCert, string)"/>.
    /// </summary>
    public CaSeal? Seal { get; set; }
    /// <summary>
    /// The owner's own sign-in to their site: a salt, then an HMAC of the claim under a key derived
    /// from the owner's passphrase.
    /// </summary>
    public string OwnerSalt { get; set; } = "";
    public string OwnerBinding { get; set; } = "";
    /// <summary>
    /// Key derivation of this owner's own sign-in: empty means the CA wire scheme, "pbkdf2-sha256-600k" for the
    /// site-scoped PBKDF2 scheme.
    /// </summary>
    public string OwnerKdf { get; set; } = "";
    /// <summary>
    /// Owner binding under a shop-bound site's own derivation (see <see cref="OwnerKdf"/>), used when the owner's sign-in
    /// is the same passphrase as their btcshop login. Empty for every other kind of site.
    /// </summary>
    public string BoundKdf { get; set; } = "";
    public string BoundSalt { get; set; } = "";
    public string BoundBinding { get; set; } = "";
    /// <summary>
    /// Only a non-empty BoundBinding makes a certificate shop-bound. A BoundKdf or BoundSalt on its
    /// own changes neither Parse nor Payload.
    /// </summary>
    public bool IsShopBound => !string.IsNullOrEmpty(BoundBinding);

    /// <summary>Filename of a site's certificate (<c>jttp-owner-{host}.kcert</c>).</summary>
    public static string FileName(string site) => $"jttp-owner-{site}{Extension}";

    /// <summary>File extension of an ownership certificate.</summary>
    public const string Extension = ".kcert";

    /// <summary>
    /// Expiry is inclusive: a certificate whose Expires equals the current second already counts as
    /// expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.FromUnixTimeSeconds(Expires) <= DateTimeOffset.UtcNow;

    /// <summary>
    /// This uses the shared options, so the bytes written are camelCase and indented. Those are the
    /// bytes Seal encrypts.
    /// </summary>
    public byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json));

    /// <summary>Parses and validates a certificate wire file. Throws <see cref="ClaimException"/> for junk.</summary>
    public static OwnershipCert Parse(byte[] file)
    {
        OwnershipCert? c;
        try { c = JsonSerializer.Deserialize<OwnershipCert>(file, Json); }
        catch (JsonException) { c = null; }
        // Parse accepts only prisara "ownership-cert", version 1, a non-empty site and signature,
        // and a token of exactly 64 characters. Malformed JSON, a null document and a missing
        // property all end in the same ClaimException, so callers never see a JsonException.
        if (c == null || c.Prisara != "ownership-cert" || c.V != 1 || (c.Site?.Length ?? 0) == 0 || c.Token?.Length != 64 || (c.Sig?.Length ?? 0) == 0)
            throw new ClaimException("That is not a Prisara ownership certificate.");
        if (c.IsShopBound)
        {
            // A certificate can say owner-binding without containing one, and then the binding
            // check below passes because there is nothing left to disagree about.
            if (c.BoundKdf != global::Prisara.Core.Ownership.OwnerBinding.WebKdfShop
                || !global::Prisara.Core.Ownership.OwnerBinding.IsWellFormed(c.BoundSalt, c.BoundBinding, c.BoundKdf))
                throw new ClaimException("That certificate's owner binding is malformed.");
        }
        return c;
    }

    // The bytes the shop signs.
    public string Payload() => string.Join('|', "prisara/v1/site-claim", Site, Order, Seq, PaidAt, Expires, Token)
        + (IsShopBound ? $"|bound:{BoundKdf}:{BoundSalt}:{BoundBinding}" : "");

    /// <summary>
    /// Reading is case-insensitive, so keys cased differently still parse. Writing always produces
    /// camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
