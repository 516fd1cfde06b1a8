using System.Security.Cryptography;
using System.Text;
using Prisara.Core.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Prisara.Core.Registry;

/// <summary>
/// Offline verification of a hybrid-signed registry snapshot.
///
/// A client ships with the registry's public keys pinned, so it needs no network to trust what
/// the registry said — only the signature it was sent and the keys it already holds.
///
/// Both signatures cover the same message and <b>both must verify</b>.  That is the entire
/// point of the hybrid: ML-DSA is the post-quantum assumption, Ed25519 the established one.
/// Accepting it when either holds would let the weaker of the two decide what everyone trusts.
/// </summary>
public sealed class HybridSnapshotVerifier : IRegistrySnapshotVerifier, IDisposable
{
    /// <summary>Length of a raw Ed25519 public key.</summary>
    public const int Ed25519PublicKeySize = 32;

    /// <summary>Length of a raw ML-DSA-65 public key (FIPS 204).</summary>
    public const int MlDsa65PublicKeySize = 1952;

    /// <summary>Length of a raw Ed25519 signature.</summary>
    public const int Ed25519SignatureSize = 64;

    /// <summary>Length of a raw ML-DSA-65 signature (FIPS 204).</summary>
    public const int MlDsa65SignatureSize = 3309;

    /// <summary>Length of a hybrid signature: both, Ed25519 first.</summary>
    public const int HybridSignatureSize = Ed25519SignatureSize + MlDsa65SignatureSize;

    /// <summary>
    /// Domain-separated context: an Ed25519 signature already taken over this same sequence and
    /// hash elsewhere in the registry cannot be presented here as evidence that the registry
    /// made this particular statement.
    /// </summary>
    public const string Domain = "prisara/v1/registry-snapshot";

    /// <summary>
    /// The Ed25519 key is held as BouncyCastle parameters, while ML-DSA uses the platform's MLDsa
    /// type.
    /// </summary>
    private readonly Ed25519PublicKeyParameters _ed25519;
    /// <summary>
    /// The raw ML-DSA key bytes are kept so Fingerprint can be computed without exporting the key
    /// again from MLDsa.
    /// </summary>
    private readonly byte[] _mlDsaPublicKey;
    private readonly MLDsa? _mlDsa;

    /// <summary>
    /// Pins a pair of keys.  Throws if the lengths are wrong or ML-DSA is unavailable, rather
    /// than falling back to Ed25519 alone.
    /// </summary>
    public HybridSnapshotVerifier(ReadOnlySpan<byte> ed25519PublicKey, ReadOnlySpan<byte> mlDsa65PublicKey)
    {
        // Both lengths are checked before MLDsa.IsSupported, so a malformed key is reported as an
        // argument error even on a platform without ML-DSA.
        if (ed25519PublicKey.Length != Ed25519PublicKeySize)
            throw new ArgumentException($"Ed25519 public keys are {Ed25519PublicKeySize} bytes.", nameof(ed25519PublicKey));
        if (mlDsa65PublicKey.Length != MlDsa65PublicKeySize)
            throw new ArgumentException($"ML-DSA-65 public keys are {MlDsa65PublicKeySize} bytes.", nameof(mlDsa65PublicKey));
        if (!MLDsa.IsSupported)
            throw new PlatformNotSupportedException(
                "ML-DSA-65 is unavailable on this platform; refusing to verify a classical-only signature.");

        // The keys are copied out of the spans, so the caller may reuse or clear its buffers
        // afterwards.
        _ed25519 = new Ed25519PublicKeyParameters(ed25519PublicKey.ToArray(), 0);
        _mlDsaPublicKey = mlDsa65PublicKey.ToArray();
        _mlDsa = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, _mlDsaPublicKey);
    }

    /// <summary>
    /// True only when <b>both</b> signatures verify.
    ///
    /// A wrong length, an undecodable signature, or a failure in either algorithm is
    /// <c>false</c>; this does not throw on a bad signature, because a bad signature is
    /// ordinary input rather than a caller bug.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> payload, string signature)
    {
        byte[] raw;
        try
        {
            // The signature arrives as base64url text. Undecodable text yields false, in line with
            // the summary's rule of not throwing.
            raw = B64u.Decode(signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The expected length is exactly 64 + 3309 = 3373 bytes. Any other length is rejected
        // before either algorithm runs.
        if (raw.Length != HybridSignatureSize)
            return false;

        var message = SignedMessage(payload);
        try
        {
            var ed = new Ed25519Signer();
            ed.Init(forSigning: false, _ed25519);
            ed.BlockUpdate(message, 0, message.Length);
            // The Ed25519 signature is the first 64 bytes, the same order as HybridSignatureSize
            // documents.
            var ed25519Ok = ed.VerifySignature(raw.AsSpan(0, Ed25519SignatureSize).ToArray());

            // Both verifications always run; neither result short-circuits the other.
            var mlDsa65Ok = _mlDsa!.VerifyData(message, raw.AsSpan(Ed25519SignatureSize));

            return ed25519Ok && mlDsa65Ok;
        }
        finally
        {
            // The assembled message is zeroed after use. The caller's payload is never modified.
            CryptographicOperations.ZeroMemory(message);
        }
    }

    /// <summary>
    /// The exact byte sequence a hybrid snapshot signature covers: the domain string, a NUL
    /// separator, then the payload.
    /// </summary>
    public static byte[] SignedMessage(ReadOnlySpan<byte> payload)
    {
        // Changing Domain or the NUL separator changes every signed message, so all existing
        // snapshot signatures would stop verifying.
        var domain = Encoding.UTF8.GetBytes(Domain);
        var message = new byte[domain.Length + 1 + payload.Length];
        domain.CopyTo(message, 0);
        message[domain.Length] = 0;
        payload.CopyTo(message.AsSpan(domain.Length + 1));
        return message;
    }

    /// <summary>
    /// A short, human-comparable fingerprint of this verifier's pinned keys.
    /// </summary>
    public string Fingerprint => FingerprintOf(_ed25519.GetEncoded(), _mlDsaPublicKey);

    /// <summary>
    /// The fingerprint of a candidate key set, computed the same way as <see cref="Fingerprint"/>.
    /// </summary>
    public static string FingerprintOf(ReadOnlySpan<byte> ed25519PublicKey, ReadOnlySpan<byte> mlDsa65PublicKey)
    {
        if (ed25519PublicKey.Length != Ed25519PublicKeySize)
            throw new ArgumentException($"Ed25519 public keys are {Ed25519PublicKeySize} bytes.", nameof(ed25519PublicKey));
        if (mlDsa65PublicKey.Length != MlDsa65PublicKeySize)
            throw new ArgumentException($"ML-DSA-65 public keys are {MlDsa65PublicKeySize} bytes.", nameof(mlDsa65PublicKey));

        // The buffer is "key:" (4 bytes), then 32 Ed25519 bytes, then 1952 ML-DSA bytes, making
        // 1988 bytes in total. The fixed lengths make the layout unambiguous without any
        // separators.
        var buffer = new byte[4 + Ed25519PublicKeySize + MlDsa65PublicKeySize];
        Encoding.UTF8.GetBytes("key:").CopyTo(buffer, 0);
        ed25519PublicKey.CopyTo(buffer.AsSpan(4));
        mlDsa65PublicKey.CopyTo(buffer.AsSpan(4 + Ed25519PublicKeySize));
        try
        {
            // The fingerprint is the full SHA-256 digest of that buffer.
            return Hashing.Hex(SHA256.HashData(buffer));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    public void Dispose() => _mlDsa?.Dispose();
}
