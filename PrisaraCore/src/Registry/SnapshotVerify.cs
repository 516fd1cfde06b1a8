/*
 * Holds the registry's hybrid Ed25519 plus ML-DSA-65 signing keys. RegistrySigningKey is the
 * public form, with both keys base64url-encoded and a fingerprint over the pair, and
 * RegistrySigningKeyPair holds the private halves. Sign emits one signature, Ed25519 part first
 * and ML-DSA part after it, over the message HybridSnapshotVerifier.SignedMessage builds.
 * CreateVerifier checks neither sizes nor fingerprint, so that check is left to Validate.
 */
using System.Buffers.Binary;
using Prisara.Core.Privacy;
using Prisara.Core.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Prisara.Core.Registry;

public sealed class RegistrySigningKey
{
    public string Algorithm { get; set; } = "Ed25519+ML-DSA-65";
    public string Ed25519PublicKey { get; set; } = "";
    public string MlDsa65PublicKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// Names are written in camel case and read ignoring case, so a key file in either casing
    /// loads.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static RegistrySigningKey FromPublic(ReadOnlySpan<byte> ed25519PublicKey,
                                                ReadOnlySpan<byte> mlDsa65PublicKey) => new()
    {
        Ed25519PublicKey = B64u.Encode(ed25519PublicKey),
        MlDsa65PublicKey = B64u.Encode(mlDsa65PublicKey),
        Fingerprint = HybridSnapshotVerifier.FingerprintOf(ed25519PublicKey, mlDsa65PublicKey),
    };

    /// <summary>The published key must fit together before anyone verifies against it.</summary>
    public void Validate()
    {
        var ed = B64u.Decode(Ed25519PublicKey);
        var ml = B64u.Decode(MlDsa65PublicKey);
        // Both decoded lengths must match exactly. Then the fingerprint is recomputed from the
        // decoded bytes and compared ordinally with the stored one.
        if (ed.Length != HybridSnapshotVerifier.Ed25519PublicKeySize || ml.Length != HybridSnapshotVerifier.MlDsa65PublicKeySize) throw new FormatException("The registry signing key file has the wrong key sizes.");
        if (!string.Equals(HybridSnapshotVerifier.FingerprintOf(ed, ml), Fingerprint, StringComparison.Ordinal))
            throw new FormatException("The registry signing key fingerprint does not match its keys.");
    }

    public HybridSnapshotVerifier CreateVerifier() => new(B64u.Decode(Ed25519PublicKey), B64u.Decode(MlDsa65PublicKey));
}

/// <summary>
/// The issuer's signing keypair: an Ed25519 seed and an ML-DSA-65 private key in PKCS#8.
/// </summary>
public sealed class RegistrySigningKeyPair : IDisposable
{
    public byte[] Seed { get; }
    public byte[] MlDsaPkcs8 { get; }

    private RegistrySigningKeyPair(byte[] seed, byte[] mlDsaPkcs8)
    {
        if (seed.Length != 32) throw new ArgumentException("Ed25519 seeds are 32 bytes.", nameof(seed));
        // Refuses to build a keypair at all without ML-DSA support, so no signer falls back to
        // Ed25519 alone.
        if (!MLDsa.IsSupported)
            throw new PlatformNotSupportedException("ML-DSA-65 is unavailable on this platform; refusing to create a classical-only registry key.");
        Seed = seed;
        MlDsaPkcs8 = mlDsaPkcs8;
        // BouncyCastle reads the 32-byte private seed from offset 0 of the array.
        _ed25519 = new(seed, 0);
        _mlDsa = MLDsa.ImportPkcs8PrivateKey(mlDsaPkcs8);
    }

    private readonly Ed25519PrivateKeyParameters _ed25519;
    private readonly MLDsa _mlDsa;

    public static RegistrySigningKeyPair Generate()
    {
        if (!MLDsa.IsSupported)
            throw new PlatformNotSupportedException("ML-DSA-65 is unavailable on this platform.");
        var seed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        using var ml = MLDsa.GenerateKey(System.Security.Cryptography.MLDsaAlgorithm.MLDsa65);
        return new RegistrySigningKeyPair(seed, ml.ExportPkcs8PrivateKey());
    }

    public static RegistrySigningKeyPair Load(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> mlDsaPkcs8)
        => new(seed.ToArray(), mlDsaPkcs8.ToArray());

    public byte[] Ed25519PublicKey => _ed25519.GeneratePublicKey().GetEncoded();
    public byte[] MlDsa65PublicKey => _mlDsa.ExportMLDsaPublicKey();

    public RegistrySigningKey Public => RegistrySigningKey.FromPublic(Ed25519PublicKey, MlDsa65PublicKey);

    /// <summary>Sign a snapshot payload: [Ed25519 64][ML-DSA-65 3309].</summary>
    public string Sign(ReadOnlySpan<byte> payload)
    {
        var message = HybridSnapshotVerifier.SignedMessage(payload);
        // The buffer is sized for both parts, and the ML-DSA signature is written right after the
        // Ed25519 signature's fixed size.
        var sig = new byte[HybridSnapshotVerifier.HybridSignatureSize];
        try
        {
            var ed = new Ed25519Signer();
            ed.Init(true, _ed25519);
            ed.BlockUpdate(message, 0, message.Length);
            ed.GenerateSignature().CopyTo(sig, 0);

            _mlDsa.SignData(message).CopyTo(sig, HybridSnapshotVerifier.Ed25519SignatureSize);
            return B64u.Encode(sig);
        }
        finally
        {
            // Both buffers are wiped after base64url encoding, and also when signing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(message);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(sig);
        }
    }

    public void Dispose() => _mlDsa.Dispose();
}
