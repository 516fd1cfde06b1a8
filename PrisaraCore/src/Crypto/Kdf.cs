using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Prisara.Core.Crypto;

/// HKDF-SHA256 (RFC 5869) with a text info label.
public static class Hkdf
{
    /// <summary>
    /// HKDF-SHA256 output is limited to 255 × 32 = 8160 bytes. A larger length makes DeriveKey
    /// throw.
    /// </summary>
    public static byte[] Derive(ReadOnlySpan<byte> ikm, ReadOnlySpan<byte> salt, string info, int length)
    {
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, output, salt, Encoding.UTF8.GetBytes(info));
        return output;
    }
}

/// The PIN and passphrase KDF: Argon2id, version 0x13, four lanes ("argon2id-v19-p4").
public static class PinKdf
{
    public const string Tag = "argon2id-v19-p4";
    /// <summary>
    /// 64 × 1024 KiB is 65,536 KiB, so each derivation needs about 64 MiB of memory.
    /// </summary>
    private const int MemoryKiB = 64 * 1024;
    private const int Iterations = 3;
    private const int Lanes = 4;

    /// Derives with the KDF a stored record names; any tag but <see cref="Tag"/> is refused.
    public static byte[] Derive(string secret, string kdfTag, byte[] salt)
    {
        // The tag must match exactly, including case.
        if (!string.Equals(kdfTag, Tag, StringComparison.Ordinal))
            throw new CryptographicException($"Unknown key derivation \"{kdfTag}\".");
        return Derive(secret, salt);
    }

    /// <summary>
    /// This overload does not check a tag. It always uses the Argon2id parameters above. The
    /// password copy is cleared, but the returned key is the caller's to clear.
    /// </summary>
    public static byte[] Derive(string secret, byte[] salt, int length = 32)
    {
        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(MemoryKiB)
            .WithIterations(Iterations)
            .WithParallelism(Lanes)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var password = Encoding.UTF8.GetBytes(secret);
        var output = new byte[length];
        try { generator.GenerateBytes(password, output); }
        finally { CryptographicOperations.ZeroMemory(password); }
        return output;
    }
}
