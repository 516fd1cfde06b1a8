using System.Security.Cryptography;
using System.Text;

namespace Prisara.Core.Identity;

/// <summary>
/// The <c>kb1</c> address of a person: <c>SHA-256(domain ‖ IdentityBundle.ToCanonicalBytes())[..20]</c>,
/// carried as one byte of payload version followed by the 20-byte digest, bech32m-encoded. The HRP
/// names the protocol; the domain string names what was hashed.
/// </summary>
public static class IdentityAddress
{
    public const string HumanReadablePart = "kb";
    public const byte Version = 1;
    public const int DigestSize = 20;
    /// <summary>
    /// One version byte plus 20 digest bytes: 21 bytes, which is 168 bits or 34 bech32m characters.
    /// </summary>
    public const int DataSize = 1 + DigestSize;
    private const string Domain = "prisara/identity/v1";

    public static string FromBundle(IdentityBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return Encode(Digest(bundle.ToCanonicalBytes()));
    }

    public static string Encode(ReadOnlySpan<byte> digest)
    {
        if (digest.Length != DigestSize)
            throw new ArgumentException($"The address digest must be {DigestSize} bytes.", nameof(digest));
        var data = new byte[DataSize];
        data[0] = Version;
        digest.CopyTo(data.AsSpan(1));
        return Bech32m.Encode(HumanReadablePart, data);
    }

    /// <summary>
    /// Decodes an address to its digest. The checksum (30 bits) is the only integrity check this
    /// layer offers — there is no public key here to MAC or sign.
    /// </summary>
    public static bool TryDecode(string address, out byte[] digest, out string error)
    {
        digest = [];
        if (!Bech32m.TryDecode(address, out var hrp, out var data, out error)) return false;
        if (!string.Equals(hrp, HumanReadablePart, StringComparison.Ordinal))
        {
            error = "Expected a 'kb1…' address.";
            return false;
        }
        // A checksum-valid string of another length or version is refused, so only version-1
        // 21-byte payloads decode.
        if (data.Length != DataSize || data[0] != Version)
        {
            error = "Unsupported or malformed identity address.";
            return false;
        }
        digest = data[1..];
        return true;
    }

    public static bool IsValid(string address)
        => TryDecode(address, out _, out _);

    /// <summary>The address digest of a canonical bundle, with the domain string prefixed.</summary>
    public static byte[] Digest(ReadOnlySpan<byte> canonicalBundle)
    {
        // The domain prefix keeps this digest separate from SHA-256 of the same bytes used
        // elsewhere.
        var domain = Encoding.UTF8.GetBytes(Domain);
        var input = new byte[domain.Length + canonicalBundle.Length];
        domain.CopyTo(input, 0);
        canonicalBundle.CopyTo(input.AsSpan(domain.Length));
        try
        {
            return SHA256.HashData(input)[..DigestSize];
        }
        finally
        {
            // The buffer is cleared even if hashing throws.
            CryptographicOperations.ZeroMemory(input);
        }
    }
}
