using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Crypto;

/// <summary>
/// The profile's 32-byte master secret, sealed under a key derived from the user key with
/// <see cref="PinKdf"/>. The profile id is bound as additional data.
/// </summary>
public static class Keystore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class KeystoreFile
    {
        /// <summary>
        /// Unlock accepts only version 1.
        /// </summary>
        public int V { get; set; } = 1;
        public string Kdf { get; set; } = PinKdf.Tag;
        public byte[] Salt { get; set; } = [];
        public byte[] Nonce { get; set; } = [];
        public byte[] WrappedMaster { get; set; } = [];
    }

    public static bool Exists(DataPaths paths) => File.Exists(paths.Keystore);

    public static void Create(DataPaths paths, string pin)
    {
        // An existing keystore is never overwritten, because that would orphan data sealed under
        // the old master.
        if (Exists(paths)) throw new InvalidOperationException("This profile already has a keystore.");
        paths.Ensure();
        // The master is cleared before returning, so a caller obtains it only through Unlock.
        var master = RandomNumberGenerator.GetBytes(32);
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = PinKdf.Derive(pin, salt);
        try
        {
            var (nonce, wrapped) = Aead.Seal(key, master, Aad(paths));
            var file = new KeystoreFile { Salt = salt, Nonce = nonce, WrappedMaster = wrapped };
            // WriteAllText overwrites a leftover temp file from an interrupted run. The Move
            // without overwrite throws if a keystore appeared in the meantime.
            var temp = paths.Keystore + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Json));
            File.Move(temp, paths.Keystore);
            FileProtection.Restrict(paths.Keystore);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(master);
        }
    }

    /// <exception cref="InvalidUserKeyException">A wrong user key or a damaged keystore.</exception>
    public static byte[] Unlock(DataPaths paths, string pin)
    {
        KeystoreFile? file;
        // Only malformed JSON is mapped to InvalidUserKeyException. A missing file surfaces as the
        // file exception.
        try { file = JsonSerializer.Deserialize<KeystoreFile>(File.ReadAllText(paths.Keystore)); }
        catch (JsonException) { throw new InvalidUserKeyException(); }
        // This also rejects a document that deserialises to null.
        if (file is not { V: 1 }) throw new InvalidUserKeyException();
        byte[] key;
        // An unknown KDF tag is reported the same way as a wrong user key.
        try { key = PinKdf.Derive(pin, file.Kdf, file.Salt); }
        catch (CryptographicException) { throw new InvalidUserKeyException(); }
        try
        {
            var master = Aead.Open(key, file.Nonce, file.WrappedMaster, Aad(paths));
            if (master.Length != 32) throw new InvalidUserKeyException();
            return master;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new InvalidUserKeyException();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Binding the profile id means a keystore copied under another profile id does not open.
    /// </summary>
    private static byte[] Aad(DataPaths paths) => Utf8.Bytes("prisara/v1/keystore|" + paths.ProfileId);
}

/// <summary>
/// Seals profile data under the master, bound to a purpose: one purpose's envelope does not open
/// as another's. Envelope: version 1, 16-byte salt, 12-byte nonce, ciphertext and tag.
/// </summary>
public static class ProfileDataCipher
{
    private const byte Version = 1;
    private const int SaltSize = 16;

    public static byte[] Protect(byte[] master, string purpose, ReadOnlySpan<byte> plaintext)
    {
        // A fresh salt per call gives every envelope its own derived key.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = KeyFor(master, salt, purpose);
        try
        {
            var (nonce, sealedBytes) = Aead.Seal(key, plaintext, Utf8.Bytes(purpose));
            // With the documented 12-byte nonce, the salt sits at offset 1, the nonce at 17 and
            // the ciphertext at 29.
            return [Version, .. salt, .. nonce, .. sealedBytes];
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <exception cref="CryptographicException">Another purpose, another profile, or damaged bytes.</exception>
    public static byte[] Open(byte[] master, string purpose, ReadOnlySpan<byte> envelope)
    {
        // An envelope of exactly the minimum length holds an empty plaintext and is accepted.
        if (envelope.Length < 1 + SaltSize + Aead.NonceSize + Aead.TagSize || envelope[0] != Version)
            throw new CryptographicException("The protected profile data is damaged.");
        var salt = envelope.Slice(1, SaltSize);
        var key = KeyFor(master, salt, purpose);
        try
        {
            return Aead.Open(key, envelope.Slice(1 + SaltSize, Aead.NonceSize), envelope[(1 + SaltSize + Aead.NonceSize)..], Utf8.Bytes(purpose));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The purpose enters both the key derivation and the additional data, so a wrong purpose fails
    /// to open.
    /// </summary>
    private static byte[] KeyFor(byte[] master, ReadOnlySpan<byte> salt, string purpose) =>
        Hkdf.Derive(master, salt, "prisara/v1/profile-data|" + purpose, Aead.KeySize);
}
