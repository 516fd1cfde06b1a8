using System.Linq;
using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>A seal the shop has revoked.</summary>
public sealed class RevokedSeal
{
    public string Site { get; set; } = "";
    public int Seq { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// The signed revocation export. Number is the revocation counter; revoked
/// issuer serials and revoked seals are both listed. Payloads sort records
/// deterministically for stable signatures.
/// </summary>
public sealed class RevocationList
{
    public int V { get; set; } = 1;
    public long Number { get; set; }
    public long GeneratedAt { get; set; }
    public List<long> RevokedIssuerSerials { get; set; } = new();
    public List<RevokedSeal> RevokedSeals { get; set; } = new();
    public string SignedBy { get; set; } = "root";

    /// <summary>Fingerprint of the key that signed this revocation.</summary>
    public string SignerFingerprint { get; set; } = "";

    public string Sig { get; set; } = "";

    /// <summary>Canonical signed body: deterministic ordering so the same content
    /// verifies byte-identically.</summary>
    public string Payload()
    {
        const char Sep = '|';
        return string.Join(Sep,
            "prisara/v1/ca-revocations", Number, GeneratedAt, SignedBy, SignerFingerprint,
            string.Join(',', RevokedIssuerSerials.OrderBy(s => s)),
            string.Join(',', RevokedSeals
                .OrderBy(r => r.Site, System.StringComparer.Ordinal)
                .ThenBy(r => r.Seq)
                .Select(r => $"{r.Site}:{r.Seq}")));
    }

    /// <summary>
    /// Both checks scan the lists linearly and ignore Number and Sig; checking the signature is up
    /// to the caller.
    /// </summary>
    public bool Revokes(long issuerSerial) => RevokedIssuerSerials.Contains(issuerSerial);
    public bool Revokes(string site, int seq)
        => RevokedSeals.Any(r => string.Equals(r.Site, site, System.StringComparison.OrdinalIgnoreCase) && r.Seq == seq);
}
