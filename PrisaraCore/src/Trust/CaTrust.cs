using System.Security.Cryptography;
using Prisara.Core.Ownership;
using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>The verifier's answer about a seal, with a reason to show the person.</summary>
/// <param name="Verified">True only when every check passed.</param>
/// <param name="Reason">Human-readable explanation.</param>
public sealed record SealCheck(bool Verified, string Reason)
{
    public static SealCheck Ok => new(true, "verified by the Prisara CA");
    public static SealCheck No(string reason) => new(false, reason);
}

/// <summary>
/// Verifies a CA seal from nothing but the pinned root and the revocation lists.
///
/// <para>A seal means the CA countersigned a shop's ownership receipt for the name. It does
/// not mean the site is honest; <see cref="CaService.Audit"/> is how the CA's own log is
/// checked.</para>
/// </summary>
public static class CaTrust
{
    /// <summary>
    /// A fresh verifier is made per check, and callers dispose it with using.
    /// </summary>
    private static HybridVerifier Verifier(RegistrySigningKey key) => new(key);

    /// <summary>Checks the issuing certificate against the pinned root.</summary>
    /// <param name="revocations">When non-null, the list consulted for a revoked issuing key.</param>
    /// <param name="validAt">
    /// When set, the certificate's validity window is judged at this instant rather than at
    /// <paramref name="now"/>; revocation is still judged by the list given.
    /// </param>
    public static SealCheck VerifyIssuer(RegistrySigningKey root, IssuerCertificate issuer,
        DateTimeOffset now, RevocationList? revocations = null, DateTimeOffset? validAt = null)
    {
        try
        {
            // The root signature is checked before the certificate's key is validated. Either
            // failure in the format or argument family is reported as malformed instead of being
            // thrown.
            using var rootVerifier = Verifier(root);
            if (!rootVerifier.Verify("prisara/v1/ca-issuer-cert", issuer.Payload(), issuer.Sig))
                return SealCheck.No("the issuer certificate is not signed by the pinned CA root");
            issuer.Key.Validate();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return SealCheck.No("the issuer certificate is malformed");
        }

        // When validAt is given, the seal path judges the window at issue time. Revocation still
        // uses the list as given.
        var t = (validAt ?? now).ToUnixTimeSeconds();
        // Both bounds are inclusive: a time equal to NotBefore or NotAfter passes.
        if (t < issuer.NotBefore)
            return SealCheck.No(validAt is null ? "the issuer certificate is not valid yet" : "the seal predates its issuing key");
        if (t > issuer.NotAfter)
            return SealCheck.No(validAt is null ? "the issuer certificate has expired" : "the seal was issued after its issuing key expired");
        // The revocation check applies whether or not validAt is set, so a revoked key fails even
        // for seals issued before it was revoked.
        if (revocations is not null && revocations.Revokes(issuer.Serial))
            return SealCheck.No("the CA revoked this issuing key");

        return SealCheck.Ok;
    }

    /// <summary>
    /// Whether a revocation list may be trusted.
    ///
    /// <para>A root-signed list is its own authority and needs no issuer. An issuer-signed
    /// list is authoritative only if the issuing certificate is still good, the fingerprint
    /// it names is that certificate's, and it revokes no issuers — a compromised issuing key
    /// must not be able to publish a list about issuing keys.</para>
    /// </summary>
    public static bool VerifyRevocations(RegistrySigningKey root, RevocationList list,
        IssuerCertificate? issuer, DateTimeOffset now)
    {
        try
        {
            // A root-signed list depends on the root signature alone and may revoke issuing keys.
            if (list.SignedBy == "root")
            {
                using var v = Verifier(root);
                return v.Verify("prisara/v1/ca-revocations", list.Payload(), list.Sig);
            }
            // Unknown signers, a missing issuer, and issuer lists that revoke issuers are refused
            // before any signature work.
            if (list.SignedBy != "issuer" || issuer is null || list.RevokedIssuerSerials.Count > 0)
                return false;
            // No revocation list is passed here, so this check covers only the root signature and
            // the validity window.
            if (!VerifyIssuer(root, issuer, now, null).Verified) return false;
            // Match the signer the list names, not just whichever key is to hand.
            if (!string.Equals(list.SignerFingerprint, issuer.Key.Fingerprint, StringComparison.Ordinal))
                return false;
            using var issuerVerifier = Verifier(issuer.Key);
            return issuerVerifier.Verify("prisara/v1/ca-revocations", list.Payload(), list.Sig);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }

    /// <summary>Checks one seal: the issuer chain, revocation, the signature, and that the seal is actually in the log it names.</summary>
    /// <param name="expectedSeq">
    /// Which claim this document is supposed to describe. Without it
    /// <see cref="CaSeal.Seq"/> is checked against nothing, so an older, genuine seal for the
    /// same name would also pass.
    /// </param>
    public static SealCheck VerifySeal(RegistrySigningKey root, CaSeal seal, string site,
        DateTimeOffset now, RevocationList? revocations = null, int? expectedSeq = null)
    {
        // The seal states whose ownership it describes — who resolved, not who was asked.
        if (!string.Equals(seal.Site, site, StringComparison.OrdinalIgnoreCase))
            return SealCheck.No($"this seal is for jttp://{seal.Site}/, not jttp://{site}/");

        // Compared only when the caller supplies a claim number.
        if (expectedSeq is { } want && seal.Seq != want)
            return SealCheck.No("this seal is for an earlier claim of the name");

        // Five minutes of clock drift are allowed; beyond that a seal from the future is refused.
        if (seal.IssuedAt > now.ToUnixTimeSeconds() + 300)
            return SealCheck.No("this seal claims to be from the future");

        // Judged at the moment of issue, not at verification, so a seal outlives its issuing
        // certificate's expiry.
        var issuerCheck = VerifyIssuer(root, seal.Issuer, now, revocations, DateTimeOffset.FromUnixTimeSeconds(seal.IssuedAt));
        // The issuer check's own reason is passed through unchanged.
        if (!issuerCheck.Verified) return issuerCheck;

        // Ownership ends when the receipt expires, even if the issuing key is still valid.
        if (seal.ReceiptExpires <= now.ToUnixTimeSeconds())
            return SealCheck.No("the ownership has expired");
        if (revocations is not null && revocations.Revokes(seal.Site, seal.Seq))
            return SealCheck.No("the CA revoked this ownership");

        try
        {
            // The seal, its log head and the inclusion proof are all checked against the issuer
            // key carried in the seal, which VerifyIssuer has already tied to the root.
            using var v = Verifier(seal.Issuer.Key);
            if (!v.Verify("prisara/v1/ca-seal", seal.Payload(), seal.Sig))
                return SealCheck.No("the CA's signature on this seal does not verify");

            // The log head is signed apart from the seal.
            if (!v.Verify("prisara/v1/ca-log-head", seal.HeadPayload(), seal.HeadSig))
                return SealCheck.No("the CA's signature on the transparency log head does not verify");

            // The leaf is rebuilt from the seal's own fields, so a changed field fails inclusion
            // even when the proof itself is genuine.
            var leafHash = CaSeal.LeafHash(seal.LeafText());
            var proof = seal.Proof.Select(Convert.FromHexString).ToList();
            if (!MerkleLog.VerifyInclusion(leafHash, seal.LogIndex, seal.TreeSize, proof,
                    Convert.FromHexString(seal.TreeRoot)))
                return SealCheck.No("this seal is not in the CA's transparency log");
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Bad hex in the proof or root lands here as FormatException.
            return SealCheck.No("the seal is malformed");
        }

        // Ok is returned only after every check above has passed.
        return SealCheck.Ok;
    }
}
