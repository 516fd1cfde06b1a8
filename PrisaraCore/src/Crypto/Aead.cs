/*
 * Seals and opens data with AES-256-GCM, laying out the output as ciphertext followed by the
 * 16-byte tag. Seal draws a random nonce and passes it to SealWithNonce, and Open reverses that
 * layout. Callers that manage their own nonces, such as those built by CounterNonce, call
 * SealWithNonce directly. A fixed-message exception for a wrong user key or damaged keystore sits
 * alongside.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace Prisara.Core.Crypto;

/// AES-256-GCM. Keys are never reused across anything but one random nonce.
public static class Aead
{
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;

    public static (byte[] Nonce, byte[] CiphertextAndTag) Seal(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        // The nonce is returned to the caller because Open needs the same 12 bytes and it is not
        // embedded in the output.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        return (nonce, SealWithNonce(key, nonce, plaintext, aad));
    }

    public static byte[] SealWithNonce(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeySize) throw new ArgumentException("AES-256 requires a 32-byte key.", nameof(key));
        if (nonce.Length != NonceSize) throw new ArgumentException("GCM nonce must be 12 bytes.", nameof(nonce));
        var ct = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        // Encrypt writes the tag separately, so it is appended after the ciphertext below to form
        // the single ct||tag array that Open expects.
        aes.Encrypt(nonce, plaintext, ct, tag, aad);
        var result = new byte[ct.Length + TagSize];
        Buffer.BlockCopy(ct, 0, result, 0, ct.Length);
        Buffer.BlockCopy(tag, 0, result, ct.Length, TagSize);
        // Only the intermediate copy is cleared; the returned array still holds the same
        // ciphertext.
        CryptographicOperations.ZeroMemory(ct);
        return result;
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertextAndTag, ReadOnlySpan<byte> aad)
    {
        if (key.Length != KeySize) throw new ArgumentException("AES-256 requires a 32-byte key.", nameof(key));
        if (nonce.Length != NonceSize) throw new ArgumentException("GCM nonce must be 12 bytes.", nameof(nonce));
        // An input of exactly 16 bytes is accepted and opens to an empty plaintext.
        if (ciphertextAndTag.Length < TagSize) throw new CryptographicException("Ciphertext is too short.");
        var ct = ciphertextAndTag[..^TagSize];
        var tag = ciphertextAndTag[^TagSize..];
        var plaintext = new byte[ct.Length];
        using var aes = new AesGcm(key, TagSize);
        // A wrong key, nonce, aad or altered byte makes Decrypt throw a CryptographicException
        // instead of returning data.
        aes.Decrypt(nonce, ct, tag, plaintext, aad);
        return plaintext;
    }

    /// 8-byte counter in a 12-byte nonce for ordered streams. Never reuse a key.
    public static byte[] CounterNonce(ulong counter)
    {
        var nonce = new byte[NonceSize];
        // The counter fills the first 8 bytes and the last 4 stay zero, so counter 1 gives seven
        // zero bytes, then 0x01, then four zero bytes.
        BinaryPrimitives.WriteUInt64BigEndian(nonce, counter);
        return nonce;
    }
}

public sealed class InvalidUserKeyException : Exception
{
    public InvalidUserKeyException() : base("The user key is incorrect or the keystore is damaged.") { }
}
