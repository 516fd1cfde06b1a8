// Stand-in for System.Security.Cryptography.MLDsa, which needs OpenSSL 3.5 and so is unsupported
// on machines with OpenSSL 3.0. It has only the members the core calls and hands the work on to
// BouncyCastle's ML-DSA (FIPS 204, pure mode, empty context unless one is given). It lives in
// namespace Prisara.Core, which the core's files resolve before their using of
// System.Security.Cryptography, so their calls reach it; only the eight lines of SnapshotVerify.cs
// and HybridVerifier.cs that spelled System.Security.Cryptography.MLDsa in full now name it alone.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Prisara.Core;

public sealed class MLDsa : IDisposable
{
    private readonly MLDsaPublicKeyParameters _public;
    private readonly MLDsaPrivateKeyParameters? _private;

    private MLDsa(MLDsaPublicKeyParameters publicKey, MLDsaPrivateKeyParameters? privateKey)
    {
        _public = publicKey;
        _private = privateKey;
    }

    public static bool IsSupported => true;

    private static MLDsaParameters ParametersOf(MLDsaAlgorithm algorithm) =>
        algorithm.Name == MLDsaAlgorithm.MLDsa65.Name ? MLDsaParameters.ml_dsa_65
        : throw new CryptographicException($"Unsupported ML-DSA algorithm {algorithm.Name}.");

    public static MLDsa GenerateKey(MLDsaAlgorithm algorithm)
    {
        var generator = new MLDsaKeyPairGenerator();
        generator.Init(new MLDsaKeyGenerationParameters(new SecureRandom(), ParametersOf(algorithm)));
        var pair = generator.GenerateKeyPair();
        return new MLDsa((MLDsaPublicKeyParameters)pair.Public, (MLDsaPrivateKeyParameters)pair.Private);
    }

    public static MLDsa ImportMLDsaPublicKey(MLDsaAlgorithm algorithm, ReadOnlySpan<byte> source)
    {
        try
        {
            return new MLDsa(MLDsaPublicKeyParameters.FromEncoding(ParametersOf(algorithm), source.ToArray()), null);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("Invalid ML-DSA public key.", ex);
        }
    }

    public static MLDsa ImportPkcs8PrivateKey(ReadOnlySpan<byte> source)
    {
        try
        {
            var key = (MLDsaPrivateKeyParameters)PrivateKeyFactory.CreateKey(source.ToArray());
            return new MLDsa(key.GetPublicKey(), key);
        }
        catch (Exception ex)
        {
            throw new CryptographicException("Invalid ML-DSA PKCS#8 private key.", ex);
        }
    }

    public byte[] ExportMLDsaPublicKey() => _public.GetEncoded();

    public byte[] ExportPkcs8PrivateKey() =>
        PrivateKeyInfoFactory.CreatePrivateKeyInfo(_private ?? throw new CryptographicException("The key has no private part."))
            .GetEncoded();

    public byte[] SignData(byte[] data, byte[]? context = null)
    {
        var signer = new MLDsaSigner(_public.Parameters, deterministic: false);
        signer.Init(true, WithContext(_private ?? throw new CryptographicException("The key has no private part."), context));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, byte[]? context = null)
    {
        var signer = new MLDsaSigner(_public.Parameters, deterministic: false);
        signer.Init(false, WithContext(_public, context));
        signer.BlockUpdate(data);
        return signer.VerifySignature(signature.ToArray());
    }

    private static ICipherParameters WithContext(ICipherParameters key, byte[]? context) =>
        context is { Length: > 0 } ? new ParametersWithContext(key, context) : key;

    public void Dispose() { }
}
