/*
 * Mutable data classes for ownership records, key envelopes and dongle pairing messages, with no
 * behaviour of their own. No reference-typed property defaults to null: strings start empty or at
 * a literal, byte arrays start empty and nested objects are pre-constructed. Every class except
 * PairedDongleIdentity carries a V field, which defaults to 2 on OwnerKeyEnvelope and to 1 on all
 * the others. Keys travel as strings named for PKCS#8 and SPKI formats, while salts, nonces and
 * ciphertexts are byte arrays, and timestamps are kept as strings.
 */
namespace Prisara.Core.Ownership;

/// <summary>
/// The private key string sits next to a wrapped key and a token split into nonce and ciphertext.
/// This is the only class here that pairs a private key with its own public counterpart.
/// </summary>
public sealed class OwnerSecret
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string RsaPrivateKeyPkcs8 { get; set; } = "";
    public string WrappedKey { get; set; } = "";
    public byte[] TokenNonce { get; set; } = Array.Empty<byte>();
    public byte[] TokenCiphertext { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Public starts as a new instance, so nested property access works on a freshly constructed
    /// secret.
    /// </summary>
    public OwnershipPublic Public { get; set; } = new();
    public string CreatedUtc { get; set; } = "";
}

public sealed class OwnershipPublic
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string TokenCommitment { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
}

public sealed class OwnershipProof
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string Challenge { get; set; } = "";
    public string Token { get; set; } = "";
    public string RsaSignature { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
}

public sealed class TitleRecord
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string TokenCommitment { get; set; } = "";
    public string BadgeId { get; set; } = "";
    /// <summary>
    /// Seq starts at 1 here, whereas TransferStatement.Seq has no initializer and starts at 0.
    /// </summary>
    public int Seq { get; set; } = 1;
    /// <summary>
    /// Status, Tier, PaymentRef, Issuer and IssuerSig default to fixed non-empty literals, so a new
    /// record already carries these values unless a caller overrides them.
    /// </summary>
    public string Status { get; set; } = "active";
    public string Tier { get; set; } = "paid-simulated";
    public string PaymentRef { get; set; } = "simulated";
    public string IssuedUtc { get; set; } = "";
    public string ExpiresUtc { get; set; } = "";
    public string Issuer { get; set; } = "issuer.example (slice)";
    public string IssuerSig { get; set; } = "dev-unsigned";
}

public sealed class TransferStatement
{
    public int V { get; set; } = 1;
    public int Seq { get; set; }
    public string Site { get; set; } = "";
    public string FromOwnerId { get; set; } = "";
    public string ToOwnerId { get; set; } = "";
    public string ToRsaPublicKeySpki { get; set; } = "";
    public string ToTokenCommitment { get; set; } = "";
    /// <summary>
    /// Price is a string defaulting to "0" rather than a numeric type, so callers must parse and
    /// format it themselves.
    /// </summary>
    public string Price { get; set; } = "0";
    public string CreatedUtc { get; set; } = "";
    public string SellerSignature { get; set; } = "";
}

public sealed class OwnerKeyEnvelope
{
    /// <summary>
    /// The version defaults to 2 here, while every other class in this file defaults to 1.
    /// </summary>
    public int V { get; set; } = 2;
    public string Site { get; set; } = "";
    public string Kdf { get; set; } = "argon2id-v19-p4";
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] Ciphertext { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Public lives outside Ciphertext, so its fields stay readable without the key derived from
    /// Salt via the Kdf setting.
    /// </summary>
    public OwnershipPublic Public { get; set; } = new();
}

/// <summary>
/// The payload is split into a wrapped AES key string plus a nonce and ciphertext, addressed by
/// RecipientId.
/// </summary>
public sealed class PairedDonglePacket
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string RecipientId { get; set; } = "";
    public string WrappedAesKey { get; set; } = "";
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] Ciphertext { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// This class keeps the private key as a plain string. PairedDongleIdentityEnvelope below keeps Id
/// and the public key but replaces the private key with Salt, Nonce and Ciphertext.
/// </summary>
public sealed class PairedDongleIdentity
{
    public string Id { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string RsaPrivateKeyPkcs8 { get; set; } = "";
}

public sealed class PairedDongleIdentityEnvelope
{
    public int V { get; set; } = 1;
    public string Id { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string Kdf { get; set; } = "argon2id-v19-p4";
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] Ciphertext { get; set; } = Array.Empty<byte>();
}

public sealed class PairedDonglePin
{
    public int V { get; set; } = 1;
    public string Id { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
}

public sealed class PairedDongleAck
{
    public int V { get; set; } = 1;
    public string ReceiverId { get; set; } = "";
    /// <summary>
    /// Accepted is a bool with no initializer, so an ack that is never set reads as not accepted.
    /// </summary>
    public bool Accepted { get; set; }
    public string Site { get; set; } = "";
    public string Challenge { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class PairedDongleHelloRequest
{
    public int V { get; set; } = 1;
    public string Challenge { get; set; } = "";
}

/// <summary>
/// This class echoes the Challenge field of PairedDongleHelloRequest and adds the receiver's id,
/// public key and a Signature string.
/// </summary>
public sealed class PairedDongleHello
{
    public int V { get; set; } = 1;
    public string ReceiverId { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string Challenge { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>
/// This extends the fields of PairedDonglePin with a TransportKey, a Fingerprint string and a
/// pinning timestamp.
/// </summary>
public sealed class PairedDonglePinRecord
{
    public int V { get; set; } = 1;
    public string TransportKey { get; set; } = "";
    public string ReceiverId { get; set; } = "";
    public string RsaPublicKeySpki { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PinnedUtc { get; set; } = "";
}
