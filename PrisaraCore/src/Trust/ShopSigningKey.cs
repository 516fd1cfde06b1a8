/*
 * Keeps one RSA private key per directory for a distribution server. Generate or ImportPem hands a
 * key to Save, which writes it as PKCS#8 together with a base64 SubjectPublicKeyInfo file, and
 * PublicKey and Sign read it back through Load. On Windows the private key is wrapped with
 * machine-scope DPAPI under its own entropy, and elsewhere it is stored as plain bytes. Save
 * shreds whichever of the two private-key files it did not write.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Prisara.Core.Util;

namespace Prisara.Core.Trust;

/// <summary>
/// The signing key for a distribution server (<c>prisara-shop</c>). It is generated and sealed
/// at rest like a CA key.
///
/// Classical only, RSA SHA‑256.
/// </summary>
public static class ShopSigningKey
{
    private const string KeyFile = "shop-key.pkcs8";
    private const string Suffix = ".dpapi";
    private const string SpkiFile = "shop-key.spki";
    private static readonly byte[] Entropy = Utf8.Bytes("prisara/v1/shop-signing-key");

    /// <summary>True once a shop key is on disk.</summary>
    public static bool Exists(string dir) =>
        File.Exists(Path.Combine(dir, KeyFile + Suffix)) || File.Exists(Path.Combine(dir, KeyFile));

    /// <summary>Generates and saves a fresh shop key, returning its public half as base64.</summary>
    public static string Generate(string dir)
    {
        // New keys are 3072 bits, while imported keys need only 2048.
        using var rsa = RSA.Create(3072);
        return Save(dir, rsa);
    }

    /// <summary>
    /// Adopts an existing key instead of growing a new one. Refuses a shop key shorter than
    /// 2048 bits.
    /// </summary>
    public static string ImportPem(string dir, string pemText)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pemText);
        // The size is checked after import, so a 1024-bit PEM is rejected before anything reaches
        // dir.
        if (rsa.KeySize < 2048)
            throw new CryptographicException("Refusing a shop key shorter than 2048 bits.");
        return Save(dir, rsa);
    }

    private static string Save(string dir, RSA rsa)
    {
        Directory.CreateDirectory(dir);
        var pkcs8 = rsa.ExportPkcs8PrivateKey();
        var spki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        try
        {
            var path = Path.Combine(dir, KeyFile);
            // Unlike HybridSigner.SaveTo, there is no protection argument here: every save on
            // Windows wraps the key.
            if (OperatingSystem.IsWindows())
            {
                File.WriteAllBytes(path + Suffix, Protect(pkcs8));
                FileProtection.Shred(path);
            }
            else
            {
                File.WriteAllBytes(path, pkcs8);
                FileProtection.Shred(path + Suffix);
            }
            // The public half stays unwrapped so PublicKey can read it without opening the private
            // key.
            File.WriteAllText(Path.Combine(dir, SpkiFile), spki);
        }
        finally
        {
            // Only the private bytes are zeroed; the SPKI string is public and is returned to the
            // caller.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        FileProtection.RestrictTree(dir);
        return spki;
    }

    /// <summary>The base64 SubjectPublicKeyInfo of the shop key.</summary>
    public static string PublicKey(string dir)
    {
        var spki = Path.Combine(dir, SpkiFile);
        // The SPKI file is preferred; if it is absent, the public half is recomputed from the
        // private key, which requires the wrapping machine for a DPAPI file.
        if (File.Exists(spki)) return File.ReadAllText(spki).Trim();
        using var rsa = Load(dir);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>A detached RSA SHA‑256 signature, base64.</summary>
    public static string Sign(string dir, byte[] payload)
    {
        // Each call loads the key afresh and disposes it after signing, using PKCS#1 v1.5 padding
        // over SHA-256.
        using var rsa = Load(dir);
        return Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private static RSA Load(string dir)
    {
        var path = Path.Combine(dir, KeyFile);
        byte[] pkcs8;
        // The wrapped file wins when both exist, and on a non-Windows system it throws instead of
        // falling back to a plain copy.
        if (File.Exists(path + Suffix))
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException(
                    "This shop key is wrapped with Windows DPAPI and only opens on the machine that wrapped it.");
            pkcs8 = Unprotect(File.ReadAllBytes(path + Suffix));
        }
        else if (File.Exists(path))
        {
            pkcs8 = File.ReadAllBytes(path);
        }
        else
        {
            throw new FileNotFoundException("There is no shop signing key in " + dir);
        }
        try
        {
            var rsa = RSA.Create();
            // The caller owns the returned RSA and disposes it.
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            return rsa;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] Unprotect(byte[] wrapped)
    {
        // A failed unwrap is rethrown with a clearer message, and the original exception is kept
        // as the inner one.
        try { return ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException ex)
        {
            throw new CryptographicException(
                "This shop key file was wrapped on a different machine or has been altered.", ex);
        }
    }
}
