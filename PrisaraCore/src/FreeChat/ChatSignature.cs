using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Prisara.Core.FreeChat;

/// <summary>
/// An ML-DSA-65 signature over exactly the bytes that landed, kept as a trailer
/// on the payload rather than in the file format, so an image is still an
/// ordinary PNG and an unsigned carrier decodes as before.
///
/// The signed message is domain-separated and binds the session, the epoch, the
/// bytes' position, the author's id and name, the hash of the image and the hash
/// of the author's KEM key.
/// </summary>
public static class ChatSignature
{
    private static readonly byte[] End = "KSG1"u8.ToArray();
    private const int MaxTrailer = 16 * 1024;

    // The domain string already names its version, so it is where a change of
    // signed fields goes rather than a byte in the trailer: a verifier rebuilds
    // the message from scratch and derives nothing from the structure.
    private static byte[] Message(
        int session, int epoch, int index, int userId, string username, byte[] png, byte[] kemHash)
    {
        using MemoryStream ms = new();
        void Add(byte[] b) => ms.Write(b);
        Add(Encoding.UTF8.GetBytes(
            $"prisara/v1/chat-message|{session}|{epoch}|{index}|{userId}|{username.ToLowerInvariant()}|"));
        Add(SHA256.HashData(png));
        Add(kemHash);
        return ms.ToArray();
    }

    /// <summary>The hash of a KEM public key that a signature binds to.</summary>
    public static byte[] KemHash(byte[] kemPublicKey) => SHA256.HashData(kemPublicKey);

    /// <summary>
    /// Sign a private E2EE message's bytes: payload ‖ trailer. The trailer carries
    /// the hash of the author's KEM key, covered by the signature, along with the
    /// signing public key and the signature itself.
    /// </summary>
    public static byte[] Sign(
        MLDsa key, byte[] png, int session, int epoch, int index, int userId, string username, byte[] kemHash)
    {
        // The image is signed by hash inside Message. The trailer bytes themselves are not signed,
        // except the kemHash.
        byte[] signature = key.SignData(Message(session, epoch, index, userId, username, png, kemHash), context: null);
        byte[] publicKey = key.ExportMLDsaPublicKey();
        using MemoryStream ms = new();
        ms.Write(png);
        // The trailer body is kemHash(32) ‖ keyLen(u16) ‖ sigLen(u16) ‖ key ‖ signature, followed
        // by the body length (i32, big-endian) and "KSG1".
        long bodyStart = ms.Position;
        ms.Write(kemHash);
        byte[] lengths = new byte[4];
        // The (ushort) casts assume the ML-DSA key and signature stay under 65,536 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(lengths, (ushort)publicKey.Length);
        BinaryPrimitives.WriteUInt16BigEndian(lengths.AsSpan(2), (ushort)signature.Length);
        ms.Write(lengths);
        ms.Write(publicKey);
        ms.Write(signature);
        int bodyLength = (int)(ms.Position - bodyStart);
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, bodyLength);
        ms.Write(length);
        ms.Write(End);
        return ms.ToArray();
    }

    /// <summary>
    /// Split a payload's bytes back into its png and an optional signature trailer.
    /// Returns null for anything that is not a well-formed trailered payload; the
    /// caller decides what "not signed" means.
    /// </summary>
    public static Parsed? TryParse(byte[] payload)
    {
        // 12 = the minimum body of 36 cannot fit yet; this just ensures the length and the marker
        // exist.
        if (payload.Length < 12 || !payload.AsSpan()[^4..].SequenceEqual(End))
        {
            return null;
        }
        int bodyLength = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(payload.Length - 8, 4));
        // The body must hold kemHash plus both lengths (36), stay within 16 KiB, and fit in the
        // payload. The 16 KiB cap keeps body + 8 far from overflow.
        if (bodyLength < 36 || bodyLength > MaxTrailer || bodyLength + 8 > payload.Length)
        {
            return null;
        }
        int bodyStart = payload.Length - 8 - bodyLength;
        ReadOnlySpan<byte> section = payload.AsSpan(bodyStart, bodyLength);
        byte[] kemHash = section[..32].ToArray();
        ushort keyLength = BinaryPrimitives.ReadUInt16BigEndian(section[32..]);
        ushort signatureLength = BinaryPrimitives.ReadUInt16BigEndian(section[34..]);
        // The lengths must exactly fill the body, so no stray bytes can hide in the trailer.
        if (36 + keyLength + signatureLength != bodyLength)
        {
            return null;
        }
        return new(
            payload[..bodyStart],
            section.Slice(36, keyLength).ToArray(),
            section.Slice(36 + keyLength, signatureLength).ToArray(),
            kemHash);
    }

    /// <summary>
    /// Verify <paramref name="parsed"/> against what must have been signed.
    /// </summary>
    public static bool Verify(Parsed parsed, int session, int epoch, int index, int userId, string username)
    {
        try
        {
            using MLDsa key = MLDsa.ImportMLDsaPublicKey(MLDsaAlgorithm.MLDsa65, parsed.PublicKey);
            return key.VerifyData(
                Message(session, epoch, index, userId, username, parsed.Png, parsed.KemHash), parsed.Signature, context: null);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Fingerprint of the signing key.</summary>
    public static string Fingerprint(byte[] signingPublicKey)
        => Convert.ToHexString(SHA256.HashData(signingPublicKey)).ToLowerInvariant();

    /// <summary>What <see cref="TryParse"/> recovered from the bytes.</summary>
    public sealed record Parsed(byte[] Png, byte[] PublicKey, byte[] Signature, byte[] KemHash);
}
