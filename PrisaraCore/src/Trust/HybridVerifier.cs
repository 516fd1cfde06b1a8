/*
 * Checks hybrid signatures by decoding the encoded value, splitting it into the Ed25519 prefix and
 * the ML-DSA-65 remainder, and verifying both halves over the same HybridMessage bytes. The
 * constructor validates and decodes a RegistrySigningKey once, after which Verify can run many
 * times; Dispose releases the ML-DSA key.
 */
using System.Text;
using Prisara.Core.Registry;
using Prisara.Core.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Prisara.Core.Trust;

/// <summary>
/// Checks a hybrid signature.
///
/// Both parts have to pass; accepting when either one does would be a downgrade hole, where
/// someone who breaks the classical part gets past the ML-DSA requirement.
/// </summary>
public sealed class HybridVerifier : IDisposable
{
    private readonly Ed25519PublicKeyParameters _ed25519;
    private readonly MLDsa _mlDsa;

    public HybridVerifier(RegistrySigningKey key)
    {
        key.Validate();
        // This check runs after Validate, so a malformed key raises its own error first, even
        // where ML-DSA is missing.
        if (!MLDsa.IsSupported)
            throw new PlatformNotSupportedException(
                "ML-DSA-65 is unavailable here; refusing to verify a classical-only signature.");

        _ed25519 = new Ed25519PublicKeyParameters(B64u.Decode(key.Ed25519PublicKey), 0);
        _mlDsa = MLDsa.ImportMLDsaPublicKey(
            System.Security.Cryptography.MLDsaAlgorithm.MLDsa65, B64u.Decode(key.MlDsa65PublicKey));
        Fingerprint = key.Fingerprint;
    }

    public string Fingerprint { get; }

    public bool Verify(string domain, ReadOnlySpan<byte> payload, string signature)
    {
        // Decoding that throws FormatException, or that gives the wrong length, yields false
        // rather than an exception; other exceptions from decoding propagate.
        byte[] raw;
        try
        {
            raw = B64u.Decode(signature);
        }
        catch (FormatException)
        {
            return false;
        }
        if (raw.Length != HybridSnapshotVerifier.HybridSignatureSize)
            return false;

        var message = HybridMessage.Build(domain, payload);
        try
        {
            var ed25519 = new Ed25519Signer();
            ed25519.Init(false, _ed25519);
            ed25519.BlockUpdate(message, 0, message.Length);
            // The first Ed25519SignatureSize bytes form the classical signature, and ML-DSA
            // receives everything after them.
            var classicalOk = ed25519.VerifySignature(raw.AsSpan(0, HybridSnapshotVerifier.Ed25519SignatureSize).ToArray());

            var quantumOk = _mlDsa.VerifyData(message, raw.AsSpan(HybridSnapshotVerifier.Ed25519SignatureSize));
            // Both checks have already run by this point, and only both passing gives true.
            return classicalOk && quantumOk;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(message);
        }
    }

    public bool Verify(string domain, string text, string signature) =>
        Verify(domain, Encoding.UTF8.GetBytes(text), signature);

    public void Dispose() => _mlDsa.Dispose();
}

/// <summary>The exact bytes that get signed: domain, a 0x00 separator, then the payload.</summary>
internal static class HybridMessage
{
    /// <summary>
    /// Example: domain "ab" with a 3-byte payload gives 6 bytes: 'a', 'b', 0x00, then the three
    /// payload bytes.
    /// </summary>
    public static byte[] Build(string domain, ReadOnlySpan<byte> payload)
    {
        var d = Encoding.UTF8.GetBytes(domain);
        var m = new byte[d.Length + 1 + payload.Length];
        d.CopyTo(m, 0);
        m[d.Length] = 0;
        payload.CopyTo(m.AsSpan(d.Length + 1));
        return m;
    }
}
