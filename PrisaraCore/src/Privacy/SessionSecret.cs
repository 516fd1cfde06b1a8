using System.Security.Cryptography;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Privacy;

/// <summary>
/// A session's private state: one content key, one throwaway exchange keypair, and
/// nothing else. Destroying it ends the session — shield ciphertext included — and
/// the site's half of the agreement stops working immediately.
/// </summary>
public sealed class SessionSecret : IDisposable
{
    private byte[]? _key;
    private ECDiffieHellman? _identity;

    /// <summary>
    /// Takes ownership of key and identity; Dispose clears the key and disposes the identity.
    /// </summary>
    private SessionSecret(byte[] key, byte[] salt, byte[] id, ECDiffieHellman identity)
    {
        _key = key;
        Salt = salt;
        Id = id;
        _identity = identity;
    }

    public byte[] Salt { get; }
    public byte[] Id { get; }
    public bool IsAlive => _key is not null;
    public string IdHex => Convert.ToHexString(Id).ToLowerInvariant();
    /// <summary>
    /// Throws once the session is disposed, so every caller that seals or opens fails after lock.
    /// </summary>
    public ReadOnlySpan<byte> Key => _key ?? throw new ObjectDisposedException(nameof(SessionSecret), "The session is locked.");

    /// <summary>The client's public half (SPKI DER) for the key-agreement link.</summary>
    public byte[] SessionPublicKeySpki =>
        _identity?.ExportSubjectPublicKeyInfo()
        ?? throw new ObjectDisposedException(nameof(SessionSecret), "The session is locked.");

    public static SessionSecret Create(ReadOnlySpan<byte> master)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        // A fresh 32-byte salt gives each session its own key even under the same master secret.
        var key = Hkdf.Derive(master, salt, "prisara/v1/session", Aead.KeySize);
        // The ID is the first 16 bytes of SHA-256 over the key. It is bound into the AAD, so
        // ciphertext from one session fails to open under another.
        var id = SHA256.HashData(key)[..16];
        ECDiffieHellman identity = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new SessionSecret(key, salt, id, identity);
    }

    public void Dispose()
    {
        _identity?.Dispose();
        _identity = null;
        // Repeated Dispose calls return here; the identity is already null.
        if (_key is null) return;
        CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }
}
