/*
 * Manages site ownership and paired receivers. Create makes an RSA keypair and a random token,
 * seals them under a passphrase-derived key into a file in the USB directory, and publishes the
 * public key and token commitment to a shared directory. LoadSecret reopens that file, and Prove
 * uses it to reveal the token and sign a verifier challenge. VerifyProof checks the proof against
 * the public record. Issue and AcceptTransfer require a passing proof before writing a TitleRecord
 * to the title cache and the local registry. A separate path gives a receiver its own
 * passphrase-protected RSA identity, pins its hello per transport key, seals proofs to it and
 * checks its signed acks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Core.Ownership;

/// <summary>
/// Site ownership: an RSA keypair lives on a USB key and its public half is recorded for the site; a random site token
/// is committed and proven challenge-by-challenge. Transfer is a seller-signed statement, buyer-proved, with
/// succession recorded in the registry.
/// </summary>
public static class OwnershipAuthority
{
    /// <summary>
    /// Indented output for every file written here, and case-insensitive property matching when
    /// those files are read back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The site goes through SafeNames.RequireHost before it becomes part of any file name, here
    /// and in the three path helpers below.
    /// </summary>
    public static string SecretPath(string usbDir, string site) => Path.Combine(usbDir, "prisara-owner-" + SafeNames.RequireHost(site) + ".key");
    public static string PublicPath(string usbDir, string site) => Path.Combine(usbDir, "prisara-owner-" + SafeNames.RequireHost(site) + ".pub.json");
    static string SharedDir(DataPaths paths) => Path.Combine(paths.Root, "shared", "ownership");
    /// <summary>
    /// Shared copy of the public record, which LoadPublic reads; Create writes it at the same time
    /// as the USB copy.
    /// </summary>
    public static string PublicPath(DataPaths paths, string site) => Path.Combine(SharedDir(paths), SafeNames.RequireHost(site) + ".pub.json");
    /// <summary>
    /// One cached title per site; SaveTitle overwrites it on issue, transfer and listing changes.
    /// </summary>
    public static string TitlePath(DataPaths paths, string site) => Path.Combine(SharedDir(paths), SafeNames.RequireHost(site) + ".title.json");

    // -----------------------------------------------------------------------------
    // Owner key material (on the USB)
    // -----------------------------------------------------------------------------

    public static OwnershipPublic Create(DataPaths paths, string site, string usbDir, string passphrase, string displayName = "")
    {
        // Null, whitespace-only and short passphrases are rejected: 9 characters fail and 10 pass,
        // but 10 spaces also fail because they are whitespace-only.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 10)
            throw new ArgumentException("Owner-key passphrase must be at least 10 characters.", nameof(passphrase));

        Directory.CreateDirectory(usbDir);
        Directory.CreateDirectory(SharedDir(paths));

        // The private half signs proofs and transfer statements. A SHA-256 of the public half
        // becomes the owner id.
        using var rsa = RSA.Create(3072);
        byte[] pkcs8 = rsa.ExportPkcs8PrivateKey();
        byte[] spki = rsa.ExportSubjectPublicKeyInfo();
        // The token is 32 random bytes. Only its commitment is published; the token itself leaves
        // the secret only inside a proof.
        byte[] token = RandomNumberGenerator.GetBytes(32);
        // The token is sealed under this AEAD key, and the key is RSA-encrypted to the owner's own
        // public key, so Prove needs the private key to get the token back.
        byte[] wrapKey = RandomNumberGenerator.GetBytes(Aead.KeySize);
        // Binds the token ciphertext to the site. Prove rebuilds this exact string from
        // secret.Site, so the two must stay identical.
        byte[] tokenAad = Utf8.Bytes("prisara/v1/owner-token|" + site);
        try
        {
            string tokenB64 = Convert.ToBase64String(token);
            // This same public record goes into the encrypted secret, the outer envelope and both
            // .pub.json copies.
            var pub = new OwnershipPublic
            {
                Site = site,
                RsaPublicKeySpki = Convert.ToBase64String(spki),
                TokenCommitment = TokenCommitmentFor(tokenB64),
                OwnerId = OwnerIdFor(spki),
                DisplayName = displayName,
                CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            };

            var (wrapNonce, wrapCipher) = Aead.Seal(wrapKey, token, tokenAad);
            // The private key is plain base64 inside this object. Its only protection on disk is
            // the passphrase-sealed envelope built below.
            var inner = new OwnerSecret
            {
                Site = site,
                RsaPrivateKeyPkcs8 = Convert.ToBase64String(pkcs8),
                WrappedKey = Convert.ToBase64String(rsa.Encrypt(wrapKey, RSAEncryptionPadding.OaepSHA256)),
                TokenNonce = wrapNonce,
                TokenCiphertext = wrapCipher,
                Public = pub,
                CreatedUtc = pub.CreatedUtc,
            };

            // A fresh 16-byte salt for each key; LoadSecret rejects any envelope whose salt is not
            // exactly 16 bytes.
            byte[] passSalt = RandomNumberGenerator.GetBytes(16);
            byte[] passKey = PinKdf.Derive(passphrase, passSalt);
            try
            {
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(inner, Json);
                try
                {
                    // The associated data is "prisara/v2/owner-key|" plus the site. LoadSecret
                    // must pass the same string, so a file renamed to another site will not open
                    // under that site.
                    var (nonce, cipher) = Aead.Seal(passKey, payload, Utf8.Bytes("prisara/v2/owner-key|" + site));
                    var outer = new OwnerKeyEnvelope
                    {
                        Site = site,
                        Salt = passSalt,
                        Nonce = nonce,
                        Ciphertext = cipher,
                        Public = pub,
                    };
                    // The envelope also carries pub in plain form, so LoadSecret can check the
                    // owner id against the decrypted payload.
                    File.WriteAllText(SecretPath(usbDir, site), JsonSerializer.Serialize(outer, Json));
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            finally
            {
                // The derived key and salt are cleared once the envelope has been serialized and
                // written; the salt bytes were already copied into the file text.
                CryptographicOperations.ZeroMemory(passKey);
                CryptographicOperations.ZeroMemory(passSalt);
            }

            // Permissions are narrowed only after the write, through FileProtection.Restrict.
            RestrictToOwner(SecretPath(usbDir, site));

            // The public record is written twice, once beside the secret and once in the shared
            // directory that LoadPublic reads.
            File.WriteAllText(PublicPath(usbDir, site), JsonSerializer.Serialize(pub, Json));
            File.WriteAllText(PublicPath(paths, site), JsonSerializer.Serialize(pub, Json));
            return pub;
        }
        finally
        {
            // Raw private key, token and wrap key are cleared on every exit from the method,
            // including when a write throws.
            CryptographicOperations.ZeroMemory(pkcs8);
            CryptographicOperations.ZeroMemory(token);
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    public static OwnerSecret LoadSecret(string usbDir, string site, string passphrase)
    {
        string path = SecretPath(usbDir, site);
        // A missing file throws FileNotFoundException with the expected path, rather than
        // returning null.
        if (!File.Exists(path)) throw new FileNotFoundException("The owner key is not on this USB path.", path);
        var outer = JsonSerializer.Deserialize<OwnerKeyEnvelope>(File.ReadAllText(path), Json)
            ?? throw new InvalidOperationException("The owner key envelope is unreadable.");
        // Version, KDF label and field lengths are checked before the costly passphrase
        // derivation, so a malformed or foreign file fails fast.
        if (outer.V != 2 || outer.Kdf != "argon2id-v19-p4" || outer.Salt.Length != 16
            || outer.Nonce.Length != Aead.NonceSize || outer.Ciphertext.Length < Aead.TagSize)
            throw new InvalidOperationException("Unsupported or malformed owner-key envelope.");
        // The site must match without regard to case; the associated data below is still built
        // from the caller's own spelling.
        if (!string.Equals(outer.Site, site, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This USB key belongs to a different name.");

        // A wrong passphrase derives a different key, so the payload is only usable if Aead.Open
        // authenticates it under this key.
        byte[] passKey = PinKdf.Derive(passphrase, outer.Salt);
        try
        {
            byte[] payload = Aead.Open(passKey, outer.Nonce, outer.Ciphertext, Utf8.Bytes("prisara/v2/owner-key|" + site));
            try
            {
                var secret = JsonSerializer.Deserialize<OwnerSecret>(payload, Json)
                    ?? throw new InvalidOperationException("The decrypted owner key is unreadable.");
                // The decrypted secret must name the same site and owner id as the plaintext
                // envelope, so neither half can be swapped in from another key file.
                if (!string.Equals(secret.Site, site, StringComparison.OrdinalIgnoreCase)
                    || secret.Public.OwnerId != outer.Public.OwnerId)
                    throw new CryptographicException("Owner-key metadata does not match its encrypted payload.");
                return secret;
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        finally { CryptographicOperations.ZeroMemory(passKey); }
    }

    /// Creates a new RSA identity for a paired receiver.
    public static PairedDongleIdentity CreatePairedIdentity()
    {
        // Fresh 3072-bit keypair with a random 16-byte id, written as 32 lowercase hex characters.
        // The private key is returned as plain base64; LoadOrCreatePairedIdentity is what stores
        // it encrypted.
        using var rsa = RSA.Create(3072);
        return new() { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            RsaPublicKeySpki = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
            RsaPrivateKeyPkcs8 = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()) };
    }

    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters, which is exactly what IsChallenge accepts.
    /// </summary>
    public static PairedDongleHelloRequest NewPairedDongleHelloRequest() => new()
    {
        Challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
    };

    /// Signs the requested challenge into a paired receiver hello.
    public static PairedDongleHello CreatePairedDongleHello(PairedDongleIdentity identity, PairedDongleHelloRequest request)
    {
        // The receiver signs only a version-1 request whose challenge decodes to exactly 32 bytes.
        if (request.V != 1 || !IsChallenge(request.Challenge))
            throw new CryptographicException("Invalid paired receiver hello challenge.");
        var hello = new PairedDongleHello
        {
            ReceiverId = identity.Id,
            RsaPublicKeySpki = identity.RsaPublicKeySpki,
            Challenge = request.Challenge,
        };
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.RsaPrivateKeyPkcs8), out _);
        // The signature covers receiver id, public key and challenge together, so changing any one
        // of them breaks verification.
        hello.Signature = Convert.ToBase64String(rsa.SignData(
            Utf8.Bytes(PairedHelloPayload(hello)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        return hello;
    }

    /// Returns the SHA-256 fingerprint shown to the owner and pinned on first use.
    public static string VerifyPairedDongleHello(PairedDongleHello hello, string challenge)
    {
        // hello.Challenge must equal the issued challenge by exact ordinal comparison, so an
        // uppercase copy of a lowercase challenge fails.
        if (hello.V != 1 || !IsChallenge(challenge) || hello.Challenge != challenge || string.IsNullOrWhiteSpace(hello.ReceiverId))
            throw new CryptographicException("Paired receiver hello challenge or identity is invalid.");
        using var rsa = RSA.Create();
        // The signature is checked against the key carried in the hello itself. It shows only that
        // the sender holds that key; trust comes from the confirmed fingerprint and the pin.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hello.RsaPublicKeySpki), out _);
        if (!rsa.VerifyData(Utf8.Bytes(PairedHelloPayload(hello)), Convert.FromBase64String(hello.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Paired receiver hello signature is invalid.");
        // The fingerprint is the SHA-256 of the raw SPKI bytes as 64 lowercase hex characters, the
        // same form LoadPairedDonglePin recomputes.
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(hello.RsaPublicKeySpki))).ToLowerInvariant();
    }

    /// Pins a verified hello under the transport key. A new receiver id
    /// on that transport is rejected instead of silently replacing the old pin.
    public static string PinPairedDongle(string directory, string transportKey,
        PairedDongleHello hello, string challenge, bool userConfirmedFingerprint)
    {
        // Confirmation is checked first, so nothing is verified or written without it.
        if (!userConfirmedFingerprint)
            throw new InvalidOperationException("First pairing requires the user to confirm the receiver fingerprint.");
        if (string.IsNullOrWhiteSpace(transportKey)) throw new ArgumentException("Transport key is required.", nameof(transportKey));
        string fingerprint = VerifyPairedDongleHello(hello, challenge);
        Directory.CreateDirectory(directory);
        string path = PairedDonglePinPath(directory, transportKey);
        // A corrupt pin file makes LoadPairedDonglePin throw instead of returning null, so a
        // damaged pin stops pairing rather than being overwritten.
        var existing = LoadPairedDonglePin(directory, transportKey);
        if (existing is not null)
        {
            // Re-pairing the same receiver returns the stored fingerprint without rewriting the
            // file, so PinnedUtc keeps its first value.
            if (MatchesPinnedDongle(existing, hello, challenge)) return existing.Fingerprint;
            throw new CryptographicException("A different receiver is already pinned to this transport. Unpair it explicitly before replacing it.");
        }
        var pin = new PairedDonglePinRecord
        {
            TransportKey = transportKey,
            ReceiverId = hello.ReceiverId,
            RsaPublicKeySpki = hello.RsaPublicKeySpki,
            Fingerprint = fingerprint,
            PinnedUtc = DateTimeOffset.UtcNow.ToString("O"),
        };
        // Only reached when no pin exists for this transport key; ForgetPairedDongle must run
        // before a different receiver can be pinned.
        File.WriteAllText(path, JsonSerializer.Serialize(pin, Json));
        RestrictToOwner(path);
        return fingerprint;
    }

    public static PairedDonglePinRecord? LoadPairedDonglePin(string directory, string transportKey)
    {
        string path = PairedDonglePinPath(directory, transportKey);
        // Returns null only when the file is absent; any other problem throws.
        if (!File.Exists(path)) return null;
        var pin = JsonSerializer.Deserialize<PairedDonglePinRecord>(File.ReadAllText(path), Json)
            ?? throw new InvalidOperationException("Pinned dongle identity is unreadable.");
        // The stored transport key must match exactly, and the fingerprint is recomputed from the
        // stored key, so an edited key or fingerprint is rejected.
        if (pin.V != 1 || pin.TransportKey != transportKey
            || pin.Fingerprint != Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(pin.RsaPublicKeySpki))).ToLowerInvariant())
            throw new CryptographicException("Pinned dongle identity record is invalid.");
        return pin;
    }

    public static void ForgetPairedDongle(string directory, string transportKey)
    {
        if (string.IsNullOrWhiteSpace(transportKey))
            throw new ArgumentException("Transport key is required.", nameof(transportKey));
        string path = PairedDonglePinPath(directory, transportKey);
        // Forgetting a transport that has no pin does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    public static bool MatchesPinnedDongle(PairedDonglePinRecord pin, PairedDongleHello hello, string challenge)
    {
        // A bad hello throws rather than returning false. Only a valid hello reaches the
        // field-by-field comparison.
        string fingerprint = VerifyPairedDongleHello(hello, challenge);
        return pin.TransportKey.Length > 0
            && pin.ReceiverId == hello.ReceiverId
            && pin.RsaPublicKeySpki == hello.RsaPublicKeySpki
            && pin.Fingerprint == fingerprint;
    }

    /// <summary>
    /// Hashing the transport key turns any text into a fixed 64-character hex file name, so the key
    /// itself never becomes part of a path.
    /// </summary>
    static string PairedDonglePinPath(string directory, string transportKey)
        => Path.Combine(directory, "receiver-pin-" +
            Convert.ToHexString(SHA256.HashData(Utf8.Bytes(transportKey))).ToLowerInvariant() + ".json");
    /// <summary>
    /// 64 hex characters decode to 32 bytes and pass. 62 characters give 31 bytes and fail.
    /// Odd-length or non-hex text throws FormatException, which is turned into false.
    /// </summary>
    static bool IsChallenge(string value)
    { try { return Convert.FromHexString(value).Length == 32; } catch (FormatException) { return false; } }
    /// <summary>
    /// The hello fields are joined with '|' under a fixed prefix; the signer and the verifier both
    /// build the payload here.
    /// </summary>
    static string PairedHelloPayload(PairedDongleHello hello)
        => $"prisara/v1/paired-hello|{hello.ReceiverId}|{hello.RsaPublicKeySpki}|{hello.Challenge}";

    public static PairedDongleIdentity LoadOrCreatePairedIdentity(string directory, string passphrase)
    {
        // Same passphrase rule as Create: at least 10 characters and not all whitespace.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 10)
            throw new ArgumentException("Paired receiver passphrase must be at least 10 characters.", nameof(passphrase));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "receiver.identity"), pinPath = Path.Combine(directory, "receiver.pin.json");
        // The identity and its public pin must both exist or both be absent. With only one present
        // the method throws instead of making a new identity.
        if (File.Exists(path) != File.Exists(pinPath))
            throw new CryptographicException("Paired receiver identity or its public pin is missing; refusing to recreate it.");
        if (File.Exists(path))
        {
            var env = JsonSerializer.Deserialize<PairedDongleIdentityEnvelope>(File.ReadAllText(path), Json)
                ?? throw new InvalidOperationException("Paired receiver identity is unreadable.");
            var pin = JsonSerializer.Deserialize<PairedDonglePin>(File.ReadAllText(pinPath), Json)
                ?? throw new InvalidOperationException("Paired receiver public pin is unreadable.");
            // Envelope format and pin must agree on id and public key before any passphrase work,
            // so a swapped pin or identity file is caught early.
            if (env.V != 1 || env.Kdf != "argon2id-v19-p4" || env.Salt.Length != 16 || env.Nonce.Length != Aead.NonceSize
                || env.Ciphertext.Length < Aead.TagSize || pin.V != 1 || pin.Id != env.Id || pin.RsaPublicKeySpki != env.RsaPublicKeySpki)
                throw new CryptographicException("Paired receiver identity does not match its pinned public key.");
            byte[] k = PinKdf.Derive(passphrase, env.Salt);
            try
            {
                // The associated data binds the ciphertext to env.Id, so the envelope cannot be
                // relabelled with another id.
                byte[] secret = Aead.Open(k, env.Nonce, env.Ciphertext, Utf8.Bytes("prisara/v1/paired-identity|" + env.Id));
                try
                {
                    string b64 = Convert.ToBase64String(secret);
                    using var rsa = RSA.Create();
                    rsa.ImportPkcs8PrivateKey(secret, out _);
                    // The public key is re-derived from the decrypted private key and must equal
                    // the pinned SPKI; a consistent but foreign pair of files fails here.
                    if (Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) != env.RsaPublicKeySpki)
                        throw new CryptographicException("Paired receiver private key does not match its public pin.");
                    return new() { Id = env.Id, RsaPublicKeySpki = env.RsaPublicKeySpki, RsaPrivateKeyPkcs8 = b64 };
                }
                finally { CryptographicOperations.ZeroMemory(secret); }
            }
            finally { CryptographicOperations.ZeroMemory(k); }
        }
        // First run: make an identity, seal its private key under a passphrase-derived key with a
        // fresh 16-byte salt, then write the envelope and the pin.
        var identity = CreatePairedIdentity();
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] wrap = PinKdf.Derive(passphrase, salt);
        byte[] secretBytes = Convert.FromBase64String(identity.RsaPrivateKeyPkcs8);
        try
        {
            var (nonce, cipher) = Aead.Seal(wrap, secretBytes, Utf8.Bytes("prisara/v1/paired-identity|" + identity.Id));
            var outer = new PairedDongleIdentityEnvelope { Id = identity.Id,
                RsaPublicKeySpki = identity.RsaPublicKeySpki, Salt = salt, Nonce = nonce, Ciphertext = cipher };
            // The identity file is written before the pin file. If only the first write succeeds,
            // the both-or-neither check above makes later calls throw.
            File.WriteAllText(path, JsonSerializer.Serialize(outer, Json)); RestrictToOwner(path);
            File.WriteAllText(pinPath, JsonSerializer.Serialize(new PairedDonglePin
            { Id = identity.Id, RsaPublicKeySpki = identity.RsaPublicKeySpki }, Json));
            RestrictToOwner(pinPath);
            return identity;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrap);
            CryptographicOperations.ZeroMemory(secretBytes);
            // The salt is cleared only after serialization has copied it into the envelope file.
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// Ownership proof sealed for one paired receiver; only the receiver's key can open it.
    public static PairedDonglePacket SealForPairedDongle(OwnershipProof proof, string recipientId, string recipientSpki)
    {
        // Hybrid sealing: a random content key encrypts the serialized proof, and that key is
        // RSA-OAEP-SHA256 encrypted to the recipient's SPKI.
        byte[] contentKey = RandomNumberGenerator.GetBytes(Aead.KeySize);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(proof, Json);
        try
        {
            using var recipient = RSA.Create();
            recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientSpki), out _);
            // Binds the ciphertext to the site and recipient id; OpenAtPairedDongle rebuilds the
            // same string from the packet's outer fields.
            byte[] aad = Utf8.Bytes("prisara/v1/paired-proof|" + proof.Site + "|" + recipientId);
            var (nonce, cipher) = Aead.Seal(contentKey, payload, aad);
            return new PairedDonglePacket
            {
                Site = proof.Site,
                RecipientId = recipientId,
                WrappedAesKey = Convert.ToBase64String(recipient.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256)),
                Nonce = nonce,
                Ciphertext = cipher,
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(contentKey);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static OwnershipProof OpenAtPairedDongle(PairedDonglePacket packet, PairedDongleIdentity identity)
    {
        // Packets for another receiver id or with bad lengths are refused before any RSA work.
        if (packet.V != 1 || packet.RecipientId != identity.Id
            || packet.Nonce.Length != Aead.NonceSize || packet.Ciphertext.Length < Aead.TagSize)
            throw new CryptographicException("Paired-dongle packet is malformed or addressed to another receiver.");
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.RsaPrivateKeyPkcs8), out _);
        // Only the holder of this identity's private key can recover the content key.
        byte[] contentKey = rsa.Decrypt(Convert.FromBase64String(packet.WrappedAesKey), RSAEncryptionPadding.OaepSHA256);
        try
        {
            byte[] payload = Aead.Open(contentKey, packet.Nonce, packet.Ciphertext,
                Utf8.Bytes("prisara/v1/paired-proof|" + packet.Site + "|" + packet.RecipientId));
            try
            {
                var proof = JsonSerializer.Deserialize<OwnershipProof>(payload, Json)
                    ?? throw new CryptographicException("Paired proof payload is unreadable.");
                // The site inside the proof must equal the packet's site by case-sensitive ==,
                // unlike VerifyProof, which compares sites without regard to case.
                if (proof.Site != packet.Site)
                    throw new CryptographicException("Paired proof site mismatch.");
                return proof;
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }

    /// Signs the paired receiver's decision on a site challenge.
    ///
    /// <paramref name="accepted"/> is part of the signed payload. False = rejected.
    public static PairedDongleAck CreatePairedDongleAck(PairedDongleIdentity identity, string site, string challenge, bool accepted)
    {
        // The decision is a field of the ack, so it goes into the signed payload with receiver id,
        // site and challenge.
        var ack = new PairedDongleAck { ReceiverId = identity.Id, Site = site, Challenge = challenge, Accepted = accepted };
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.RsaPrivateKeyPkcs8), out _);
        ack.Signature = Convert.ToBase64String(rsa.SignData(Utf8.Bytes(PairedAckPayload(ack)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        return ack;
    }

    /// True only for a signature by the PAIRED dongle over exactly this site+challenge+accepted.
    public static bool VerifyPairedDongleAck(string pinnedPublicKeySpki, PairedDongleAck ack)
    {
        // Missing fields return false rather than throwing. Callers still have to compare
        // ack.Site, ack.Challenge and ack.Accepted with what they expect, because the check below
        // only proves the pinned key signed them.
        if (ack.V != 1 || string.IsNullOrWhiteSpace(ack.ReceiverId) || string.IsNullOrWhiteSpace(ack.Site)
            || string.IsNullOrWhiteSpace(ack.Challenge) || string.IsNullOrWhiteSpace(ack.Signature)) return false;
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pinnedPublicKeySpki), out _);
        return rsa.VerifyData(Utf8.Bytes(PairedAckPayload(ack)), Convert.FromBase64String(ack.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <summary>
    /// bool interpolates as "True" or "False", so the signer and the verifier agree as long as both
    /// build the payload here.
    /// </summary>
    static string PairedAckPayload(PairedDongleAck ack)
        => $"prisara/v1/paired-ack|{ack.ReceiverId}|{ack.Site}|{ack.Challenge}|{ack.Accepted}";

    // -----------------------------------------------------------------------------
    // Public records, challenges, proof-of-possession
    // -----------------------------------------------------------------------------

    public static OwnershipPublic LoadPublic(DataPaths paths, string site)
        => JsonSerializer.Deserialize<OwnershipPublic>(File.ReadAllText(PublicPath(paths, site)), Json)
            ?? throw new InvalidOperationException("The ownership record is unreadable.");

    /// <summary>
    /// Reads a public record from any path, such as the .pub.json copy that Create writes beside
    /// the secret.
    /// </summary>
    public static OwnershipPublic LoadPublicFile(string path)
        => JsonSerializer.Deserialize<OwnershipPublic>(File.ReadAllText(path), Json)
            ?? throw new InvalidOperationException("The owner public file is unreadable.");

    /// <summary>
    /// Same 32-byte lowercase hex form as the paired hello challenge.
    /// </summary>
    public static string NewChallenge() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Proof payload of site and challenge. Prove signs it with secret.Site and VerifyProof checks
    /// it with pub.Site, so the two spellings must match exactly.
    /// </summary>
    static string ProofPayload(string site, string challenge) => "prisara/v1/ownership-proof|" + site + "|" + challenge;

    /// Unwraps the key, recovers the token, and signs the verifier's challenge.
    public static OwnershipProof Prove(OwnerSecret secret, string challenge)
    {
        // The private key does both jobs: it unwraps the token key and signs the challenge.
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(secret.RsaPrivateKeyPkcs8), out _);
        byte[] wrap = rsa.Decrypt(Convert.FromBase64String(secret.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        try
        {
            // Uses the same associated data as Create; a secret whose Site was changed after
            // creation will not open here.
            byte[] token = Aead.Open(wrap, secret.TokenNonce, secret.TokenCiphertext, Utf8.Bytes("prisara/v1/owner-token|" + secret.Site));
            try
            {
                return new OwnershipProof
                {
                    Site = secret.Site,
                    Challenge = challenge,
                    Token = Convert.ToBase64String(token),
                    RsaSignature = Convert.ToBase64String(rsa.SignData(Utf8.Bytes(ProofPayload(secret.Site, challenge)),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
                    CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                };
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        finally { CryptographicOperations.ZeroMemory(wrap); }
    }

    /// Verifier-side: token hashes to the committed value AND the RSA signature over the fresh challenge verifies.
    public static bool VerifyProof(OwnershipPublic pub, OwnershipProof proof)
    {
        if (!string.Equals(proof.Site, pub.Site, StringComparison.OrdinalIgnoreCase)) return false;
        // The presented base64 token is committed the same way as in Create and compared in fixed
        // time. The commitment hashes the base64 text, so the token must arrive in exactly that
        // encoding.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(TokenCommitmentFor(proof.Token)),
            Convert.FromHexString(pub.TokenCommitment))) return false;
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub.RsaPublicKeySpki), out _);
        // Even when the site check above passes for "A.test" against "a.test", the signature is
        // checked over pub.Site. A proof signed as "A.test" fails.
        return rsa.VerifyData(Utf8.Bytes(ProofPayload(pub.Site, proof.Challenge)), Convert.FromBase64String(proof.RsaSignature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    // -----------------------------------------------------------------------------
    // Issue the first title
    // -----------------------------------------------------------------------------

    /// <summary>Verify the owner's proof against the public record, then record the first title.</summary>
    public static TitleRecord Issue(DataPaths paths, OwnershipPublic pub, OwnershipProof proof)
    {
        // No title is written unless the proof shows both the token and the RSA key.
        if (!VerifyProof(pub, proof)) throw new CryptographicException("Ownership proof failed: wrong token or wrong USB key.");

        var now = DateTimeOffset.UtcNow;
        var title = new TitleRecord
        {
            Site = pub.Site,
            OwnerId = pub.OwnerId,
            RsaPublicKeySpki = pub.RsaPublicKeySpki,
            TokenCommitment = pub.TokenCommitment,
            BadgeId = BadgeIdFor(pub.Site, pub.OwnerId, 1, now),
            Seq = 1,
            Status = "active",
            IssuedUtc = now.ToString("O"),
            ExpiresUtc = now.AddYears(1).ToString("O"),
        };
        SaveTitle(paths, title);
        ApplyToRegistry(paths, title);
        return title;
    }

    // -----------------------------------------------------------------------------
    // Transfer
    // -----------------------------------------------------------------------------

    static string TransferPayload(TransferStatement s) =>
        $"prisara/v1/ownership-transfer|{s.Site}|{s.FromOwnerId}|{s.ToOwnerId}|{s.ToRsaPublicKeySpki}|{s.ToTokenCommitment}|{s.Seq}|{s.Price}|{s.CreatedUtc}";

    /// <summary>Current holder signs the buyer's committed public key for the site sale.</summary>
    public static TransferStatement CreateTransfer(DataPaths paths, TitleRecord current, OwnerSecret seller, OwnershipPublic buyer, string price)
    {
        // The seller's key must be byte-for-byte the key recorded in the title.
        if (!string.Equals(current.RsaPublicKeySpki, seller.Public.RsaPublicKeySpki, StringComparison.Ordinal))
            throw new InvalidOperationException("The USB key is not the current title holder.");
        if (current.Status != "active" && current.Status != "listed")
            throw new InvalidOperationException($"Title status '{current.Status}' cannot be transferred.");
        if (!string.Equals(buyer.Site, current.Site, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The buyer record is for a different name.");

        // Refuse to sign over a stale or forked title.
        var rec = LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), current.Site);
        // The local registry must agree with this title's sequence and badge id. A title cached
        // before a later transfer would have a lower sequence and is refused.
        if (rec is null || rec.TitleSeq != current.Seq || !string.Equals(rec.BadgeId, current.BadgeId, StringComparison.Ordinal))
            throw new InvalidOperationException("This title is stale; refresh it from the registry before selling.");

        var st = new TransferStatement
        {
            Site = current.Site,
            FromOwnerId = current.OwnerId,
            ToOwnerId = buyer.OwnerId,
            ToRsaPublicKeySpki = buyer.RsaPublicKeySpki,
            ToTokenCommitment = buyer.TokenCommitment,
            Seq = current.Seq + 1,
            Price = price,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
        };
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(seller.RsaPrivateKeyPkcs8), out _);
        // The signature covers every field of TransferPayload, including price and CreatedUtc, so
        // none of them can change after signing.
        st.SellerSignature = Convert.ToBase64String(rsa.SignData(Utf8.Bytes(TransferPayload(st)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        return st;
    }

    /// <summary>Buyer side: accept only after proving possession of their own key.</summary>
    public static TitleRecord AcceptTransfer(DataPaths paths, TransferStatement statement, OwnershipPublic buyer, OwnershipProof buyerProof)
    {
        // The current title comes from this install's cache, not from the seller, and a missing
        // title throws.
        var current = LoadTitle(paths, statement.Site) ?? throw new InvalidOperationException("There is no title to transfer.");
        // Only "closed" and "transferred" are refused here, while CreateTransfer allowed only
        // "active" or "listed".
        if (current.Status is "closed" or "transferred") throw new InvalidOperationException($"Title status '{current.Status}' is final.");
        if (statement.Seq != current.Seq + 1) throw new InvalidOperationException("Transfer sequence is stale or skips a title.");
        if (!string.Equals(statement.FromOwnerId, current.OwnerId, StringComparison.Ordinal))
            throw new InvalidOperationException("The transfer does not name the current owner.");
        // The buyer's owner id, key and commitment must all equal what the seller signed.
        if (!string.Equals(statement.ToOwnerId, buyer.OwnerId, StringComparison.Ordinal)
            || !string.Equals(statement.ToRsaPublicKeySpki, buyer.RsaPublicKeySpki, StringComparison.Ordinal)
            || !string.Equals(statement.ToTokenCommitment, buyer.TokenCommitment, StringComparison.Ordinal))
            throw new InvalidOperationException("The buyer key does not match the transfer.");
        // The buyer must prove possession of the named key before anything is written.
        if (!VerifyProof(buyer, buyerProof))
            throw new CryptographicException("The buyer did not prove possession of the new key.");

        using var rsa = RSA.Create();
        // The seller's signature is checked against the key in the cached title, so only the
        // current holder can have signed.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(current.RsaPublicKeySpki), out _);
        if (!rsa.VerifyData(Utf8.Bytes(TransferPayload(statement)), Convert.FromBase64String(statement.SellerSignature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("The seller signature is invalid.");

        var now = DateTimeOffset.UtcNow;
        var title = new TitleRecord
        {
            Site = current.Site,
            OwnerId = buyer.OwnerId,
            RsaPublicKeySpki = buyer.RsaPublicKeySpki,
            TokenCommitment = buyer.TokenCommitment,
            BadgeId = BadgeIdFor(current.Site, buyer.OwnerId, statement.Seq, now),
            Seq = statement.Seq,
            Status = "active",
            Tier = current.Tier,
            PaymentRef = current.PaymentRef,
            IssuedUtc = now.ToString("O"),
            ExpiresUtc = now.AddYears(1).ToString("O"),
        };
        SaveTitle(paths, title);
        ApplyToRegistry(paths, title); // succession: the registry is the chain's source of truth
        return title;
    }

    public static void List(DataPaths paths, TitleRecord title, bool listed)
    {
        // Only toggles between "listed" and "active"; the title is then saved and pushed to the
        // registry like any other change.
        title.Status = listed ? "listed" : "active";
        SaveTitle(paths, title);
        ApplyToRegistry(paths, title);
    }

    // -----------------------------------------------------------------------------
    // Title cache + registry
    // -----------------------------------------------------------------------------

    public static void SaveTitle(DataPaths paths, TitleRecord title)
    {
        Directory.CreateDirectory(SharedDir(paths));
        // Overwrites the site's cached title; the previous one is not kept.
        File.WriteAllText(TitlePath(paths, title.Site), JsonSerializer.Serialize(title, Json));
    }

    public static TitleRecord? LoadTitle(DataPaths paths, string site)
    {
        string path = TitlePath(paths, site);
        // Returns null when the file is absent. Deserialization can also yield null.
        return File.Exists(path) ? JsonSerializer.Deserialize<TitleRecord>(File.ReadAllText(path), Json) : null;
    }

    /// Registration/succession: ensure the name exists and is owned by this title's owner at this sequence.
    public static void ApplyToRegistry(DataPaths paths, TitleRecord title)
    {
        var registry = LocalRegistry.LoadOrEmpty(paths);
        var record = LocalRegistry.Resolve(registry, title.Site);
        // An unknown name gets a new record, and the list is re-sorted by ordinal name after the
        // insert.
        if (record is null)
        {
            record = new RegistryRecord { Name = title.Site, DocFile = "", Status = "active" };
            registry.Records.Add(record);
            registry.Records.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        record.OwnerId = title.OwnerId;
        record.BadgeId = title.BadgeId;
        record.TitleSeq = title.Seq;
        // The registry record is set to "active" whatever title.Status holds, so a listing is
        // visible only in the cached title.
        record.Status = "active";
        LocalRegistry.Save(paths, registry);
    }

    /// <summary>All titles cached for this install, ordered by site.</summary>
    public static List<TitleRecord> History(DataPaths paths)
    {
        // A missing directory gives an empty list. Entries that deserialize to null are dropped
        // before sorting.
        string dir = SharedDir(paths);
        if (!Directory.Exists(dir)) return [];
        return [.. Directory.EnumerateFiles(dir, "*.title.json").Select(f => JsonSerializer.Deserialize<TitleRecord>(File.ReadAllText(f), Json)).Where(t => t is not null).Cast<TitleRecord>().OrderBy(t => t.Site, StringComparer.Ordinal)];
    }

    // -----------------------------------------------------------------------------
    // internals
    // -----------------------------------------------------------------------------

    static string TokenCommitmentFor(string tokenB64) => Convert.ToHexString(SHA256.HashData(Utf8.Bytes("prisara/v1/token|" + tokenB64))).ToLowerInvariant();

    /// <summary>
    /// Owner id: "kb1" followed by the first 20 hex characters of the SHA-256 of the SPKI, 23
    /// characters in all.
    /// </summary>
    static string OwnerIdFor(byte[] spki) => "kb1" + Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant()[..20];

    /// <summary>
    /// Badge id: "kb1b" followed by 16 hex characters. The timestamp is included, so the same site,
    /// owner and sequence at another moment gives a different id.
    /// </summary>
    static string BadgeIdFor(string site, string ownerId, int seq, DateTimeOffset now) =>
        "kb1b" + Convert.ToHexString(SHA256.HashData(Utf8.Bytes($"{site}|{ownerId}|{seq}|{now:O}"))).ToLowerInvariant()[..16];

    /// <summary>
    /// All permission narrowing for secret and pin files goes through FileProtection.Restrict.
    /// </summary>
    static void RestrictToOwner(string path) => FileProtection.Restrict(path);
}
