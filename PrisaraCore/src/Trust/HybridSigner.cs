using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Prisara.Core.Registry;
using Prisara.Core.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Prisara.Core.Trust;

/// <summary>
/// Signs with Ed25519 AND ML-DSA-65 at once. Checking a signature means both parts pass.
/// Breaking just one algorithm is not enough to forge, no matter which one it is.
///
/// The signature travels as one 3373-byte value: the 64-byte Ed25519 signature first, then the
/// ML-DSA one, encoded with <see cref="B64u"/>.
/// </summary>
public sealed class HybridSigner : IDisposable
{
    private readonly Ed25519PrivateKeyParameters _ed25519;
    private readonly MLDsa _mlDsa;

    // A key kept on disk is wrapped with DPAPI on Windows; this suffix marks the wrapped files.
    private const string ProtectedSuffix = ".dpapi";
    /// <summary>
    /// Fixed entropy ties DPAPI blobs to this purpose; changing it makes every existing wrapped CA
    /// key unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Utf8.Bytes("prisara/v1/ca-key-file");

    private HybridSigner(byte[] seed, byte[] mlDsaPkcs8)
    {
        // A half-hybrid key pair would let the classical half pass as the whole answer. Refuse
        // loudly up front instead of failing later, and ambiguously, at the first Sign.
        if (!MLDsa.IsSupported)
            throw new PlatformNotSupportedException(
                "ML-DSA-65 is unavailable here; refusing to create a classical-only CA key.");

        Seed = seed;
        MlDsaPkcs8 = mlDsaPkcs8;
        // The 32-byte seed is the whole Ed25519 private key; the public key is derived from it on
        // demand.
        _ed25519 = new Ed25519PrivateKeyParameters(seed, 0);
        _mlDsa = MLDsa.ImportPkcs8PrivateKey(mlDsaPkcs8);
    }

    public byte[] Seed { get; }
    public byte[] MlDsaPkcs8 { get; }

    /// <summary>A fresh hybrid pair.</summary>
    public static HybridSigner Generate()
    {
        using var mlDsa = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        return new HybridSigner(RandomNumberGenerator.GetBytes(32), mlDsa.ExportPkcs8PrivateKey());
    }

    public static HybridSigner Load(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> mlDsaPkcs8) =>
        new(seed.ToArray(), mlDsaPkcs8.ToArray());

    public byte[] Ed25519PublicKey => _ed25519.GeneratePublicKey().GetEncoded();
    public byte[] MlDsa65PublicKey => _mlDsa.ExportMLDsaPublicKey();

    public RegistrySigningKey Public => RegistrySigningKey.FromPublic(Ed25519PublicKey, MlDsa65PublicKey);

    /// <summary>
    /// Both signatures over (domain + 0x00 + payload), as 3373 bytes encoded with <see cref="B64u"/>.
    /// </summary>
    public string Sign(string domain, ReadOnlySpan<byte> payload)
    {
        var message = HybridMessage.Build(domain, payload);
        // 3373 is the 64-byte Ed25519 signature plus the 3309-byte ML-DSA-65 signature, so the
        // ML-DSA part starts at offset 64 and exactly fills the rest of the buffer.
        var raw = new byte[HybridSnapshotVerifier.HybridSignatureSize];
        try
        {
            var ed25519 = new Ed25519Signer();
            ed25519.Init(true, _ed25519);
            ed25519.BlockUpdate(message, 0, message.Length);
            var classical = ed25519.GenerateSignature();
            var quantum = _mlDsa.SignData(message);

            classical.CopyTo(raw, 0);
            quantum.CopyTo(raw, HybridSnapshotVerifier.Ed25519SignatureSize);
            return B64u.Encode(raw);
        }
        finally
        {
            // The signed message and the assembled signature buffer are wiped even when a signer
            // throws; the returned string is a separate copy.
            CryptographicOperations.ZeroMemory(message);
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public string Sign(string domain, string text) => Sign(domain, Encoding.UTF8.GetBytes(text));

    // ---- key file ----

    /// <summary>How the key already on disk (if any) is protected.</summary>
    public static KeyProtection? ProtectionOf(string dir)
    {
        if (File.Exists(Path.Combine(dir, "ed25519.seed" + ProtectedSuffix))) return KeyProtection.Machine;
        if (File.Exists(Path.Combine(dir, "ed25519.seed"))) return KeyProtection.None;
        return null;
    }

    /// <summary>
    /// Writes this pair, sealing it on Windows with <paramref name="protection"/>. On other
    /// platforms the bytes stay readable, and the protection actually applied is returned.
    /// </summary>
    public KeyProtection SaveTo(string dir, KeyProtection protection = KeyProtection.None)
    {
        Directory.CreateDirectory(dir);
        var seedPath = Path.Combine(dir, "ed25519.seed");
        var mlDsaPath = Path.Combine(dir, "mldsa65.pkcs8");
        var hex = Utf8.Bytes(Hashing.Hex(Seed));
        var b64 = Utf8.Bytes(B64u.Encode(MlDsaPkcs8));
        var dpapi = false;
        try
        {
            // Machine protection is applied only on Windows; elsewhere the request falls through
            // to plain files and the return value reports None.
            if (OperatingSystem.IsWindows() && protection == KeyProtection.Machine)
            {
                dpapi = true;
                File.WriteAllBytes(seedPath + ProtectedSuffix, ProtectBytes(hex));
                File.WriteAllBytes(mlDsaPath + ProtectedSuffix, ProtectBytes(b64));
                // Once the wrapped copies exist, any plain copy left from an earlier save is
                // removed, so a directory holds only one form of the key.
                FileProtection.Shred(seedPath);
                FileProtection.Shred(mlDsaPath);
            }
            else
            {
                File.WriteAllBytes(seedPath, hex);
                File.WriteAllBytes(mlDsaPath, b64);
                // The reverse case: a stale wrapped copy would win in ReadSecret, which checks the
                // suffixed file first, and the new plain key would be ignored.
                FileProtection.Shred(seedPath + ProtectedSuffix);
                FileProtection.Shred(mlDsaPath + ProtectedSuffix);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hex);
            CryptographicOperations.ZeroMemory(b64);
        }
        // Permissions are tightened after both files exist, so the files written in this call are
        // covered.
        FileProtection.RestrictTree(dir);
        return dpapi ? KeyProtection.Machine : KeyProtection.None;
    }

    /// <summary>
    /// Opens the machine-wrapped key (written by <see cref="SaveTo"/> on Windows), or the older
    /// plain one. <paramref name="upgrade"/> rewrites a plain key under machine protection, which
    /// is how an already-built CA picks the protection up without becoming a new authority.
    /// </summary>
    public static HybridSigner LoadFrom(string dir, bool upgrade = false)
    {
        // The protection state is taken before reading, so the upgrade fires only for a key that
        // was plain when it was opened.
        var before = ProtectionOf(dir);
        var seed = ReadSecret(Path.Combine(dir, "ed25519.seed"));
        var mlDsa = ReadSecret(Path.Combine(dir, "mldsa65.pkcs8"));
        var signer = Load(Convert.FromHexString(seed), B64u.Decode(mlDsa));
        if (upgrade && before == KeyProtection.None && OperatingSystem.IsWindows())
            signer.SaveTo(dir, KeyProtection.Machine);
        return signer;
    }

    /// <summary>Reads a file that may be machine-wrapped (DPAPI) or plain.</summary>
    private static string ReadSecret(string path)
    {
        byte[] bytes;
        // The wrapped file takes precedence over a plain file with the same base name.
        if (File.Exists(path + ProtectedSuffix))
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException(
                    "This key is wrapped with Windows DPAPI and can only be opened on the machine that wrapped it.");
            bytes = UnprotectBytes(File.ReadAllBytes(path + ProtectedSuffix));
        }
        else
        {
            bytes = File.ReadAllBytes(path);
        }
        // Trim drops a trailing newline or spaces that a hand-edited file may carry before the hex
        // or base64 is decoded.
        try { return Encoding.UTF8.GetString(bytes).Trim(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectBytes(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectBytes(byte[] wrapped)
    {
        try { return ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException ex)
        {
            throw new CryptographicException(
                "This key file was wrapped on a different machine or has been altered.", ex);
        }
    }

    public void Dispose()
    {
        _mlDsa.Dispose();
        // Only the seed is wiped; MlDsaPkcs8 keeps its bytes after disposal.
        CryptographicOperations.ZeroMemory(Seed);
    }
}
