/*
 * Encrypts mail for one recipient and decrypts it again. Seal puts subject and body into a JSON
 * payload and Brotli-compresses it. It encrypts the result under a fresh 32-byte key, with AAD
 * built from the message id, recipient short id and sender id, and attaches the ciphertext to a
 * cover image. It then wraps the key with the recipient's RSA key and signs an envelope that
 * carries the image's SHA-256 hash. Open checks the addressee, the sender fields and bundle, the
 * image hash and the envelope signature, then unwraps the key and hands it to OpenWithKey, which
 * reverses the payload steps. SealLocalKey and OpenLocalKey rewrap message keys under a master
 * key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// Composite Prisara Mail construction.
///
/// Message confidentiality comes from a random 256-bit AEAD key. RSA only
/// wraps that key. A signed envelope binds the wrapped key, nonce, image hash,
/// sender identity and recipient mail id, so propagated messages cannot be
/// retargeted by changing address metadata.
/// </summary>
public static class MailCrypto
{
    /// <summary>
    /// Limits compare string.Length, which counts UTF-16 units, so a character outside the BMP uses
    /// two of the 90,000; OpenWithKey repeats this check with the number written into its error
    /// text.
    /// </summary>
    public const int MaxBodyChars = 90_000;
    public const int MaxSubjectChars = 200;
    /// <summary>
    /// 4,194,304 bytes; caps the finished sealed image in Seal and also the decompressed payload in
    /// Decompress.
    /// </summary>
    public const int MaxImageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Open and OpenLocalKey reject any unwrapped key of another length.
    /// </summary>
    public const int MessageKeySize = 32;
    /// <summary>
    /// Prefix of the signed envelope string, distinct from the identity prefix in CanonicalBytes,
    /// so a signature over one kind of string cannot verify as the other.
    /// </summary>
    private const string EnvelopeDomain = "prisara/v1/mail-envelope";

    public static SealedMail Seal(MailIdentity sender, MailIdentityBundle recipient, string subject, string body, byte[]? coverPng = null)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipient);
        // VerifySignature builds CanonicalBytes, which runs the shape checks, so a malformed
        // bundle also yields false here instead of a FormatException.
        if (!recipient.VerifySignature())
            throw new CryptographicException("The recipient mail identity signature did not verify.");
        if (subject.Length > MaxSubjectChars)
            throw new ArgumentException($"Subjects are limited to {MaxSubjectChars} characters.", nameof(subject));
        if (body.Length > MaxBodyChars)
            throw new ArgumentException($"Messages are limited to {MaxBodyChars} characters.", nameof(body));

        // Format N gives 32 hex characters; the id goes into both the AAD and the signed envelope.
        var id = Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new MailPayload { V = 1, Subject = subject, Body = body }, MailJson.Options);
        var compressed = Compress(payload);
        // The plaintext JSON is zeroed once compressed; the compressed copy is zeroed after
        // encryption.
        CryptographicOperations.ZeroMemory(payload);

        var messageKey = RandomNumberGenerator.GetBytes(MessageKeySize);
        try
        {
            // Changing Id, ToShortId or FromId in the envelope later makes Aead.Open fail in
            // OpenWithKey, since the same AAD is rebuilt from those fields.
            var aad = MessageAad(id, recipient.ShortId, sender.Bundle.Id);
            var (nonce, ciphertext) = Aead.Seal(messageKey, compressed, aad);
            CryptographicOperations.ZeroMemory(compressed);

            // The size check follows attachment because the image now carries the ciphertext;
            // without a supplied cover a generated 640 by 200 one is used.
            var image = MailImage.Attach(coverPng ?? MailImage.CreateCover(640, 200), ciphertext);
            if (image.Length > MaxImageBytes)
                throw new InvalidOperationException("The sealed mail image is too large.");

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(B64u.Decode(recipient.RsaPublicKey), out _);
            // The recipient key text is decoded as SubjectPublicKeyInfo, and only the 32-byte key
            // is RSA-encrypted, never the message.
            var wrapped = rsa.Encrypt(messageKey, RSAEncryptionPadding.OaepSHA256);
            var envelope = new MailEnvelope
            {
                Id = id,
                ToShortId = recipient.ShortId,
                FromId = sender.Bundle.Id,
                FromShortId = sender.Bundle.ShortId,
                FromHandle = sender.Bundle.Handle,
                CreatedAt = created,
                WrappedKey = B64u.Encode(wrapped),
                Nonce = B64u.Encode(nonce),
                ImageHash = Hashing.Hex(SHA256.HashData(image)),
                SenderBundle = sender.Bundle
            };
            // Signing comes last because the canonical string covers every field set above except
            // Sig; changing any field afterwards breaks verification in Open.
            envelope.Sig = sender.Sign(EnvelopeCanonical(envelope));
            // The caller receives and owns messageKey; this method zeroes it only when an
            // exception occurs.
            return new SealedMail(envelope, image, messageKey);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(messageKey);
            throw;
        }
    }

    /// <summary>Open a received message with the RSA identity private key.</summary>
    public static OpenedMail Open(MailEnvelope envelope, byte[] image, RSA recipientRsa, string expectedShortId)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(recipientRsa);
        if (envelope.V != 1)
            throw new FormatException("Unsupported mail envelope version.");
        // Ordinal comparison: a message signed for another short id is refused before any
        // decryption.
        if (!string.Equals(envelope.ToShortId, expectedShortId, StringComparison.Ordinal))
            throw new CryptographicException("This message was addressed to another mail id.");
        // The From fields must equal the bundle's own, because the signature covers the bundle
        // only through its fingerprint.
        if (!string.Equals(envelope.SenderBundle.ShortId, envelope.FromShortId, StringComparison.Ordinal) ||
            !string.Equals(envelope.SenderBundle.Id, envelope.FromId, StringComparison.Ordinal) ||
            !string.Equals(envelope.SenderBundle.Handle, envelope.FromHandle, StringComparison.Ordinal))
            throw new CryptographicException("The sender fields do not match the signed identity.");
        // Validate also checks the signature and key lengths and throws; the VerifySignature call
        // below returns false instead.
        envelope.SenderBundle.Validate();
        if (!envelope.SenderBundle.VerifySignature())
            throw new CryptographicException("The sender identity is not self-signed.");
        // Hashing.Hex must produce the same letter case as in Seal, since the comparison is
        // ordinal.
        if (!string.Equals(Hashing.Hex(SHA256.HashData(image)), envelope.ImageHash, StringComparison.Ordinal))
            throw new CryptographicException("The mail image was modified in transit.");

        // The canonical string includes the bundle fingerprint, so replacing SenderBundle with
        // another key's bundle invalidates this signature.
        using var pq = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, B64u.Decode(envelope.SenderBundle.MlDsaPublicKey));
        if (!pq.VerifyData(EnvelopeCanonical(envelope), B64u.Decode(envelope.Sig)))
            throw new CryptographicException("The mail envelope signature did not verify.");

        // The private RSA key is used only after every check above has passed.
        var key = recipientRsa.Decrypt(B64u.Decode(envelope.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        if (key.Length != MessageKeySize)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new CryptographicException("The wrapped mail key has the wrong size.");
        }
        try
        {
            // On success the unwrapped key goes to the caller inside OpenedMail; it is zeroed here
            // only on failure.
            return new OpenedMail(OpenWithKey(key, image, envelope), key);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    /// <summary>Decrypt already unwrapped message key material from a trusted local store.</summary>
    public static MailContent OpenWithKey(ReadOnlySpan<byte> key, ReadOnlySpan<byte> image, MailEnvelope envelope)
    {
        var ciphertext = MailImage.Extract(image);
        // The AAD is rebuilt from the envelope, so Id, ToShortId and FromId must match the values
        // Seal used.
        var aad = MessageAad(envelope.Id, envelope.ToShortId, envelope.FromId);
        byte[] compressed;
        try
        {
            compressed = Aead.Open(key, B64u.Decode(envelope.Nonce), ciphertext, aad);
        }
        catch (CryptographicException)
        {
            // Wrong key and altered ciphertext, nonce or AAD all surface as this one error.
            throw new CryptographicException("The mail password is wrong or the message was modified.");
        }
        try
        {
            // Decompress stops at MaxImageBytes; a JSON null payload becomes an exception.
            var payload = JsonSerializer.Deserialize<MailPayload>(Decompress(compressed), MailJson.Options)
                ?? throw new CryptographicException("The message is unreadable.");
            if (payload.V != 1)
                throw new CryptographicException("Unsupported message version.");
            if (payload.Body.Length > MaxBodyChars)
                throw new CryptographicException("The message exceeds the 90,000 character limit.");
            return new MailContent(payload.Subject, payload.Body);
        }
        finally
        {
            // The decrypted compressed bytes are zeroed on every path, including success.
            CryptographicOperations.ZeroMemory(compressed);
        }
    }

    /// <summary>
    /// Local wrap for received message keys. AAD binds this blob to its
    /// store record id.
    /// </summary>
    public static (byte[] Nonce, byte[] Ciphertext) SealLocalKey(ReadOnlySpan<byte> masterKey, string recordId, ReadOnlySpan<byte> messageKey)
    {
        // The record id is the AAD, so a blob moved to a different record id fails to open.
        var aad = LocalKeyAad(recordId);
        return Aead.Seal(masterKey, messageKey, aad);
    }

    public static byte[] OpenLocalKey(ReadOnlySpan<byte> masterKey, string recordId, byte[] nonce, byte[] ciphertext)
    {
        var key = Aead.Open(masterKey, nonce, ciphertext, LocalKeyAad(recordId));
        if (key.Length != MessageKeySize)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new CryptographicException("The local mail key is malformed.");
        }
        return key;
    }

    /// <summary>
    /// Fields are joined with '|', led by EnvelopeDomain; reading SenderBundle.Fingerprint runs the
    /// bundle's shape checks and can throw FormatException.
    /// </summary>
    public static byte[] EnvelopeCanonical(MailEnvelope envelope) =>
        Encoding.UTF8.GetBytes(
            $"{EnvelopeDomain}|{envelope.V}|{envelope.Id}|{envelope.ToShortId}|{envelope.FromId}|{envelope.FromShortId}|{envelope.FromHandle}|{envelope.CreatedAt}|{envelope.WrappedKey}|{envelope.Nonce}|{envelope.ImageHash}|{envelope.SenderBundle.Fingerprint}");

    private static byte[] MessageAad(string id, string toShortId, string fromId) =>
        Encoding.UTF8.GetBytes($"prisara/v1/mail-message|{id}|{toShortId}|{fromId}|1");

    private static byte[] LocalKeyAad(string recordId) =>
        Encoding.UTF8.GetBytes($"prisara/v1/mail-local|{recordId}|1");

    private static byte[] Compress(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after disposing the Brotli stream flushes its final block,
        // which must happen before ToArray.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true))
            brotli.Write(data);
        return output.ToArray();
    }

    private static byte[] Decompress(ReadOnlySpan<byte> data)
    {
        using var input = new MemoryStream(data.ToArray(), writable: false);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = brotli.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check runs before each write: with 4,190,000 bytes held and a 16,384-byte read,
            // 4,206,384 exceeds 4,194,304 and decompression stops.
            if (output.Length + read > MaxImageBytes)
                throw new CryptographicException("The decompressed message is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private sealed class MailPayload
    {
        public int V { get; set; } = 1;
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
    }
}

internal static class MailJson
{
    /// <summary>
    /// Writes camelCase names, reads any case, and omits null properties.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
