using System.Security.Cryptography;
using Prisara.Core.Crypto;
using Prisara.Core.Trust;
using Prisara.Core.Util;

namespace Prisara.Core.Ownership;

/// <summary>Raised when a certificate or claim is refused.</summary>
public sealed class ClaimException : Exception
{
    public ClaimException(string message) : base(message) { }
}

/// <summary>
/// The owner passphrase binding over a certificate.
///
/// What is stored and shipped is only an HMAC under a key derived from the owner's passphrase, never the
/// passphrase itself and never the raw derived key. A shop-bound site derives that key from the passphrase the
/// buyer uses at the shop, with PBKDF2-SHA256 at 600,000 iterations and no pepper, and binds only the site name.
/// </summary>
public static class OwnerBinding
{
    /// <summary>The minimum owner passphrase length.</summary>
    public const int MinPassphrase = 8;

    /// <summary>The KDF tag for the site-scoped 600k PBKDF2-SHA256 binding (this exact scheme).</summary>
    public const string WebKdf = "pbkdf2-sha256-600k";

    /// <summary>
    /// The KDF tag for a shop-bound site's own owner sign-in: PBKDF2-SHA256 at 600,000 iterations over the
    /// btcshop passphrase directly.
    /// </summary>
    public const string WebKdfShop = "pbkdf2-sha256-600k-shop";

    /// <summary>What the binding authenticates: the site, the claim sequence, and the commitment, so a valid
    /// binding cannot be lifted onto another site, an older claim, or another token.</summary>
    private static byte[] Message(string site, int seq, string commitment) =>
        Utf8.Bytes($"prisara/v1/owner-binding|{site.ToLowerInvariant()}|{seq}|{commitment}");

    /// <summary>
    /// Derives a fresh salt and the binding for a passphrase over this seal's own scope.
    /// The passphrase never leaves this method: only the binding is stored or sent.
    /// </summary>
    public static (string Salt, string Binding) Create(string passphrase, string site, int seq, string tokenCommitment)
    {
        // The length is counted in UTF-16 chars, not bytes.
        if (passphrase.Length < MinPassphrase)
            throw new ClaimException($"The owner passphrase must be at least {MinPassphrase} characters.");
        var salt = RandomNumberGenerator.GetBytes(16);
        return (B64u.Encode(salt), Compute(passphrase, salt, site, seq, tokenCommitment));
    }

    /// <summary>
    /// Like <see cref="Create"/>, but for a shop-bound site: derives the binding under
    /// <see cref="WebKdfShop"/>, and returns the kdf tag alongside salt and binding so the caller can record
    /// which scheme it used.
    /// </summary>
    public static (string Kdf, string Salt, string Binding) CreateForShop(string passphrase, string site)
    {
        if (passphrase.Length < MinPassphrase)
            throw new ClaimException($"The owner passphrase must be at least {MinPassphrase} characters.");
        var salt = RandomNumberGenerator.GetBytes(16);
        // Under the shop scheme Compute ignores seq and commitment, so 0 and "" here are only
        // placeholders.
        return (WebKdfShop, B64u.Encode(salt), Compute(passphrase, salt, site, 0, "", WebKdfShop));
    }

    private static string Compute(string passphrase, byte[] salt, string site, int seq, string commitment, string kdf = "")
    {
        // An empty or unknown kdf tag falls back to PinKdf. Both PBKDF2 tags use 600,000
        // iterations.
        var key = kdf == WebKdf || kdf == WebKdfShop
            ? Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 600_000, HashAlgorithmName.SHA256, 32)
            : PinKdf.Derive(passphrase, salt, 32);
        // The shop-bound scheme binds only the site; every other scheme binds site, sequence and commitment.
        var message = kdf == WebKdfShop
            ? Utf8.Bytes("prisara/v1/owner-binding-shop|" + site.ToLowerInvariant())
            : Message(site, seq, commitment);
        try { return Convert.ToHexString(HMACSHA256.HashData(key, message)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// True unless the seal carries a binding that the passphrase does not reproduce. A seal with no binding verifies.
    /// An empty passphrase verifies nothing -- callers that insist on it check for that first.
    /// </summary>
    public static bool Verify(CaSeal seal, string passphrase)
    {
        // A seal without a binding verifies for any passphrase, including an empty one.
        if (seal.OwnerBinding.Length == 0) return true;
        if (passphrase.Length == 0) return false;
        try
        {
            var computed = Utf8.Bytes(Compute(passphrase, B64u.Decode(seal.OwnerSalt), seal.Site, seal.Seq, seal.TokenCommitment, seal.OwnerKdf));
            // Compute yields lowercase hex and the comparison is on text bytes, so a stored
            // binding in uppercase hex never matches.
            return CryptographicOperations.FixedTimeEquals(computed, Utf8.Bytes(seal.OwnerBinding));
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Verification of a whole certificate: a shop-bound certificate (<see cref="OwnershipCert.IsShopBound"/>) is
    /// checked against its own binding; any other certificate verifies through its embedded
    /// <see cref="OwnershipCert.Seal"/>, or verifies when it carries none.
    /// </summary>
    public static bool Verify(OwnershipCert cert, string passphrase)
    {
        if (cert.IsShopBound)
        {
            if (passphrase.Length == 0) return false;
            try
            {
                var tokenHash = Convert.ToHexString(SHA256.HashData(Utf8.Bytes(cert.Token))).ToLowerInvariant();
                // Only the site goes into the shop-scheme message, so tokenHash and Seq do not
                // affect this result. Parse has already required BoundKdf to be the shop tag.
                var computed = Utf8.Bytes(Compute(passphrase, B64u.Decode(cert.BoundSalt), cert.Site, cert.Seq, tokenHash, cert.BoundKdf));
                return CryptographicOperations.FixedTimeEquals(computed, Utf8.Bytes(cert.BoundBinding));
            }
            catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
        }
        return cert.Seal == null || Verify(cert.Seal, passphrase);
    }

    /// <summary>
    /// Whether the certificate carries an owner binding at all: its own shop binding, or else a binding in its
    /// embedded seal.
    /// </summary>
    public static bool IsBound(OwnershipCert cert) => cert.IsShopBound || cert.Seal?.OwnerBinding?.Length > 0;

    /// <summary>
    /// A well-formed stored binding, for a second machine merging a certificate.
    /// </summary>
    public static bool IsWellFormed(string? salt, string? binding, string? kdf = null)
    {
        // Empty means the CA scheme; otherwise only WebKdf or WebKdfShop is accepted.
        if (!string.IsNullOrEmpty(kdf) && kdf != WebKdf && kdf != WebKdfShop) return false;
        // The salt must be 1 to 64 base64url characters. The binding must be 64 hex characters,
        // i.e. a 32-byte HMAC-SHA256.
        return salt is { Length: > 0 and <= 64 } && binding is { Length: 64 } && binding.All(Uri.IsHexDigit)
            && salt.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }
}
