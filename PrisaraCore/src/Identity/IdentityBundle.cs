using System.Security.Cryptography;
using System.Text;

namespace Prisara.Core.Identity;

/// <summary>
/// The public material behind a contact card's <c>kb1</c> address: a canonical, versioned byte
/// string whose SHA-256 truncation is the address.
/// </summary>
/// <remarks>
/// Canonical bytes:
/// <code>
/// [0]      version = 1
/// [1..3)   big-endian length of the signing public key (raw bytes)
/// […]      signing public key bytes
/// [2)      big-endian length of the KEM public key
/// […]      KEM public key bytes
/// [2)      big-endian length of the UTF-8 handle bytes (0 = none)
/// […]      UTF-8 handle bytes
/// [16)     salt
/// </code>
/// The salt keeps a low-entropy handle from being dictionary-checked against the address alone.
/// </remarks>
public sealed record IdentityBundle(byte[] SignPublicKey, byte[] KemPublicKey, string Handle, byte[] Salt)
{
    public const byte Version = 1;
    public const int SaltSize = 16;
    public const int MaxHandleBytes = 32;
    public const int MinKeyBytes = 32;
    public const int MaxKeyBytes = 4096;

    public static IdentityBundle Create(byte[] signPublicKey, byte[] kemPublicKey, string handle)
    {
        // A fresh random salt each call, so the same keys and handle give a different address
        // every time.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new IdentityBundle(signPublicKey, kemPublicKey, handle, salt);
    }

    public byte[] ToCanonicalBytes()
    {
        // Validation runs before sizing so over-long fields fail with FormatException and not as a
        // bad buffer.
        Validate();
        // A bundle without a handle writes a zero-length handle field.
        var handleBytes = Encoding.UTF8.GetBytes(Handle ?? "");
        var output = new byte[
            1 + 2 + SignPublicKey.Length +
            2 + KemPublicKey.Length +
            2 + handleBytes.Length +
            SaltSize];

        var offset = 0;
        output[offset++] = Version;
        offset = WriteField(output, offset, SignPublicKey);
        offset = WriteField(output, offset, KemPublicKey);
        offset = WriteField(output, offset, handleBytes);
        Salt.CopyTo(output, offset);
        return output;
    }

    public static IdentityBundle FromCanonicalBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 1 || bytes[0] != Version)
            throw new FormatException("Unsupported identity bundle version.");
        var offset = 1;
        var signing = ReadField(bytes, ref offset);
        var kem = ReadField(bytes, ref offset);
        var handle = ReadField(bytes, ref offset);
        // The salt must fill exactly the rest; trailing bytes are refused, so each bundle has one
        // canonical form.
        if (bytes.Length - offset != SaltSize)
            throw new FormatException("The identity bundle salt is malformed.");
        var salt = bytes[offset..].ToArray();
        var decoded = new IdentityBundle(signing, kem, Encoding.UTF8.GetString(handle), salt);
        // Decoded bundles pass the same key, salt and handle checks as ones about to be encoded.
        decoded.Validate();
        return decoded;
    }

    /// <summary>This bundle's <c>kb1</c> address.</summary>
    public string Address => IdentityAddress.FromBundle(this);

    private void Validate()
    {
        ValidateKey(SignPublicKey, "signing");
        ValidateKey(KemPublicKey, "KEM");
        if (Salt.Length != SaltSize)
            throw new FormatException($"The identity salt must be {SaltSize} bytes.");
        // The limit is in UTF-8 bytes, not characters: 32 bytes is as few as eight four-byte
        // characters.
        if ((Handle ?? "").Length > 0 && Encoding.UTF8.GetByteCount(Handle!) > MaxHandleBytes)
            throw new FormatException($"The handle is limited to {MaxHandleBytes} UTF-8 bytes.");
        if (Handle is not null && Handle.Any(char.IsControl))
            throw new FormatException("The handle cannot contain control characters.");
    }

    private static void ValidateKey(byte[] key, string kind)
    {
        if (key.Length is < MinKeyBytes or > MaxKeyBytes)
            throw new FormatException($"The {kind} public key must be {MinKeyBytes}..{MaxKeyBytes} bytes (got {key.Length}).");
    }

    private static int WriteField(byte[] buffer, int offset, byte[] value)
    {
        // The field length prefix is two bytes, so 65535 is its ceiling; keys are also held to
        // 4096 bytes by Validate.
        if (value.Length > ushort.MaxValue)
            throw new FormatException("Identity bundle field is too large.");
        buffer[offset++] = (byte)(value.Length >> 8);
        buffer[offset++] = (byte)value.Length;
        value.CopyTo(buffer, offset);
        return offset + value.Length;
    }

    private static byte[] ReadField(ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length)
            throw new FormatException("The identity bundle is truncated.");
        // The length is big-endian, matching WriteField.
        var length = (bytes[offset] << 8) | bytes[offset + 1];
        offset += 2;
        if (offset + length > bytes.Length)
            throw new FormatException("The identity bundle is truncated.");
        var field = bytes.Slice(offset, length).ToArray();
        offset += length;
        return field;
    }
}
