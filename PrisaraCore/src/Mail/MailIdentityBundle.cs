/*
 * A signed mail identity. Its fields form a canonical string, signed with an ML-DSA-65 key carried
 * in the bundle itself, and the hex SHA-256 of that string is the Fingerprint. Parse deserializes
 * the bundle and then runs Validate. Validate runs the shape checks, the self-signature check and
 * the key length checks, and throws on the first failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// Publicly signed mail address.
/// </summary>
public sealed class MailIdentityBundle
{
    public int V { get; set; } = 1;
    public string Id { get; set; } = "";
    public string ShortId { get; set; } = "";
    /// <summary>User-visible address. Not an authentication anchor.</summary>
    public string Handle { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string RsaPublicKey { get; set; } = "";
    public string MlDsaPublicKey { get; set; } = "";
    public long CreatedAt { get; set; }
    public string Sig { get; set; } = "";

    public byte[] CanonicalBytes()
    {
        // A bundle that fails the shape checks throws here instead of yielding bytes, so
        // Fingerprint and signing both depend on it; Sig is not part of the string.
        ValidateShape();
        return Encoding.UTF8.GetBytes(
            $"prisara/v1/mail-identity|{V}|{Id}|{ShortId}|{Handle}|{Endpoint}|{RsaPublicKey}|{MlDsaPublicKey}|{CreatedAt}");
    }

    public string Fingerprint =>
        Hashing.Hex(SHA256.HashData(CanonicalBytes()));

    /// <summary>
    /// Shape, decoding and key-import failures of the listed types return false; other exception
    /// types propagate.
    /// </summary>
    public bool VerifySignature()
    {
        try
        {
            var key = B64u.Decode(MlDsaPublicKey);
            using var pq = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, key);
            return pq.VerifyData(CanonicalBytes(), B64u.Decode(Sig));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    public void Validate()
    {
        ValidateShape();
        // An empty Sig fails at once, without a key import.
        if (Sig.Length == 0 || !VerifySignature())
            throw new CryptographicException("The mail identity signature did not verify.");
        // Lengths are of the decoded bytes: the RSA key data must be at least 256 bytes, and the
        // ML-DSA key exactly 1952.
        if (B64u.Decode(RsaPublicKey).Length < 256)
            throw new FormatException("The mail RSA key is too short.");
        if (B64u.Decode(MlDsaPublicKey).Length != 1952)
            throw new FormatException("The mail Dilithium key is the wrong size.");
    }

    private void ValidateShape()
    {
        if (V != 1)
            throw new FormatException("Unsupported mail identity version.");
        if (!IsHexId(Id))
            throw new FormatException("The mail identity id is malformed.");
        // Exactly eight ASCII digits, such as "00412345"; leading zeros are kept because it is a
        // string.
        if (ShortId.Length != 8 || !ShortId.All(char.IsAsciiDigit))
            throw new FormatException("The mail short id must be eight digits.");
        // 1 to 32 characters, not all whitespace, with no control characters.
        if (string.IsNullOrWhiteSpace(Handle) || Handle.Length > 32 || Handle.Any(char.IsControl))
            throw new FormatException("The mail handle must be 1-32 printable characters.");
        // Must parse as absolute, use http or https, and have a non-blank host.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            string.IsNullOrWhiteSpace(uri.Host))
            throw new FormatException("The mail endpoint must be an absolute http(s) URL.");
        if (string.IsNullOrEmpty(RsaPublicKey) || string.IsNullOrEmpty(MlDsaPublicKey))
            throw new FormatException("The mail identity is missing a public key.");
    }

    /// <summary>
    /// 16 to 64 hex digits, either case.
    /// </summary>
    private static bool IsHexId(string value) =>
        value.Length is >= 16 and <= 64 && value.All(Uri.IsHexDigit);

    public static MailIdentityBundle Parse(string json)
    {
        var bundle = JsonSerializer.Deserialize<MailIdentityBundle>(json, MailJson.Options)
            ?? throw new FormatException("The mail identity is empty.");
        bundle.Validate();
        return bundle;
    }

    public string ToJson() =>
        JsonSerializer.Serialize(this, MailJson.Options);
}
