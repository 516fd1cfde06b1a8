namespace Prisara.Core.Mesh;

using System.Security.Cryptography;

using Prisara.Core.Crypto;
using Prisara.Core.Util;

/// <summary>
/// Thrown for every mesh link, signature, replay, and authentication failure.
/// The message is always safe to show the user.
/// </summary>
public sealed class MeshException : Exception
{
    public MeshException(string message) : base(message)
    {
    }
}

/// <summary>
/// The initiator's half of a link handshake. An ECDH-P256 ephemeral signed by
/// the sender's RSA-3072 device key.
/// </summary>
public sealed class MeshLinkOffer
{
    public string FromDeviceId { get; set; } = "";
    public string ToDeviceId { get; set; } = "";
    /// <summary>Sender's RSA SPKI (DER).</summary>
    public byte[] FromRsaSpki { get; set; } = [];
    /// <summary>Sender's ephemeral ECDH P-256 SPKI (DER).</summary>
    public byte[] EphemeralPublicKey { get; set; } = [];
    /// <summary>16 random bytes binding the session (freshness).</summary>
    public byte[] HandshakeNonce { get; set; } = [];
    public byte[] Signature { get; set; } = [];
}

public sealed class MeshLinkAccept
{
    public string DeviceId { get; set; } = "";
    /// <summary>Responder's ephemeral ECDH P-256 SPKI (DER).</summary>
    public byte[] EphemeralPublicKey { get; set; } = [];
    public byte[] Signature { get; set; } = [];
}

/// <summary>
/// One encrypted mesh frame. AES-256-GCM with a strict counter nonce whose
/// sender side is bound into the AAD, so a frame that verifies cannot
/// be replayed, reordered, or re-aimed at the other side.
/// </summary>
public sealed class MeshFrame
{
    public uint Counter { get; set; }
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
}

/// <summary>
/// A device's mesh identity: one RSA-3072 keypair. The device id is
/// <c>kb1</c> + the first 20 hex of <c>SHA-256(RSA SPKI)</c> — 80 bits.
/// </summary>
public sealed class MeshDevice : IDisposable
{
    private readonly RSA _rsa;

    private MeshDevice(RSA rsa) => _rsa = rsa;

    /// <summary>Generates a fresh device identity.</summary>
    public static MeshDevice Create() => new(RSA.Create(3072));

    /// <summary>Restores a device identity from its sealed PKCS#8 key.</summary>
    public static MeshDevice FromPrivateKey(byte[] pkcs8)
    {
        var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(pkcs8, out _);
        return new MeshDevice(rsa);
    }

    /// <summary>This device's public key (SPKI DER).</summary>
    public byte[] PublicKeySpki => _rsa.ExportSubjectPublicKeyInfo();

    /// <summary>The sealed private key. Never display or transmit this.</summary>
    public byte[] ExportPrivateKey() => _rsa.ExportPkcs8PrivateKey();

    /// <summary>This device's id: <c>kb1</c> + hex of SHA-256(RSA SPKI)[..10].</summary>
    public string DeviceId => IdFor(PublicKeySpki);

    internal byte[] Sign(string payload) =>
        _rsa.SignData(Utf8.Bytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    internal static bool Verify(byte[] rsaSpki, string payload, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(rsaSpki, out _);
        return rsa.VerifyData(Utf8.Bytes(payload), signature, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
    }

    /// <summary>
    /// The id is "kb1" plus the first 20 lowercase hex digits of the SPKI hash, always 23
    /// characters; comparisons against it elsewhere are ordinal.
    /// </summary>
    internal static string IdFor(byte[] rsaSpki) =>
        "kb1" + Convert.ToHexString(SHA256.HashData(rsaSpki)).ToLowerInvariant()[..20];

    public void Dispose() => _rsa.Dispose();
}

/// <summary>
/// A Prisara P2P link. The handshake authenticates both
/// ephemerals with the long-lived RSA device keys (anti-MITM) and derives
/// directional session keys via ECDH-P256 + HKDF; frames then travel as
/// AES-GCM. The link provides confidentiality, integrity,
/// anti-replay, and reflection resistance.
/// <para>
/// Wire format (shared with any port):
/// </para>
/// <code>
/// offer  = { "prisara/v1/mesh-offer",  FromDeviceId, ToDeviceId, offerSpki, nonce }
/// accept = { "prisara/v1/mesh-accept", initiatorId, responderId, offerSpki, acceptSpki, nonce }
/// SS          = ECDH-P256 raw secret agreement
/// transcript  = SHA256("prisara/v1/mesh-link" | initiatorId | responderId | offerSpki | acceptSpki | nonce)
/// keyMaterial = HKDF-SHA256(SS, transcript, info = "prisara/v1/mesh-link", 64)
///   first 32 bytes  → key (lower id sends)
///   last  32 bytes  → key (higher id sends)
/// the offer signs its own ephemeral + nonce, the accept signs both
/// ephemerals + nonce, so neither ephemeral can be swapped by an active attacker.
/// </code>
/// </summary>
public sealed class MeshLink : IDisposable
{
    private const string LinkInfo = "prisara/v1/mesh-link";
    private const string OfferDomain = "prisara/v1/mesh-offer";
    private const string AcceptDomain = "prisara/v1/mesh-accept";

    private byte[]? _sendKey;
    private byte[]? _recvKey;
    private ECDiffieHellman? _pendingEcdh;
    private byte[]? _offerEphemeralPublicKey;
    private byte[]? _handshakeNonce;
    private readonly string _selfId;
    private readonly string _peerId;
    private readonly string _side;
    private readonly string _peerSide;
    private uint _sendCounter;
    private uint _recvCounter;
    private bool _disposed;

    private MeshLink(string selfId, string peerId, string side)
    {
        _selfId = selfId;
        _peerId = peerId;
        _side = side;
        // Any side other than "initiator" maps its peer to "initiator", so only the two literal
        // values are meaningful.
        _peerSide = side == "initiator" ? "responder" : "initiator";
    }

    /// <summary>Completed link (both sides know each other's id).</summary>
    private MeshLink(byte[] sendKey, byte[] recvKey, string selfId, string peerId, string side)
        : this(selfId, peerId, side)
    {
        _sendKey = sendKey;
        _recvKey = recvKey;
    }

    /// <summary>The peer this link was offered to or accepted from.</summary>
    public string PeerId => _peerId;

    /// <summary>Whether the link has completed its handshake and can carry frames.</summary>
    public bool IsEstablished => _sendKey is not null;

    // ---------- Handshake ------------------------------------------------

    private static string OfferPayload(MeshLinkOffer offer) =>
        $"{OfferDomain}|{offer.FromDeviceId}|{offer.ToDeviceId}|{Convert.ToBase64String(offer.EphemeralPublicKey)}|{Convert.ToBase64String(offer.HandshakeNonce)}";

    /// <summary>
    /// The accept signs the initiator's ephemeral and the nonce together with its own, binding the
    /// response to this exact offer.
    /// </summary>
    private static string AcceptPayload(string initiatorId, string responderId,
        byte[] initiatorEphemeral, byte[] responderEphemeral, byte[] nonce) =>
        $"{AcceptDomain}|{initiatorId}|{responderId}|{Convert.ToBase64String(initiatorEphemeral)}|{Convert.ToBase64String(responderEphemeral)}|{Convert.ToBase64String(nonce)}";

    /// <summary>
    /// Derives the (sendKey, recvKey) pair for this side, keyed by a transcript
    /// hash. The lower device id sends with the first half, its peer with the
    /// second half.
    /// </summary>
    private static (byte[] SendKey, byte[] RecvKey) DeriveKeys(
        string selfId, string peerId,
        string initiatorId, string responderId,
        byte[] initiatorEphemeral, byte[] responderEphemeral,
        byte[] rawSecret, byte[] nonce)
    {
        // Both sides must build this transcript string byte-for-byte identically, with ids in
        // initiator/responder order, or the derived keys differ.
        var transcript = SHA256.HashData(Utf8.Bytes(
            $"{LinkInfo}|{initiatorId}|{responderId}|{Convert.ToBase64String(initiatorEphemeral)}|{Convert.ToBase64String(responderEphemeral)}|{Convert.ToBase64String(nonce)}"));
        var keyMaterial = Hkdf.Derive(rawSecret, transcript, LinkInfo, 64);
        var lower = keyMaterial[..32];
        var higher = keyMaterial[32..];
        // Wipes only the 64-byte buffer; the two range slices are fresh copies and remain live as
        // the session keys.
        CryptographicOperations.ZeroMemory(keyMaterial);
        // Direction follows id order, not role: with ids "kb1aa…" < "kb1bb…", the first device
        // sends with the first 32 bytes on both ends, so the two sides' keys mirror.
        return string.CompareOrdinal(selfId, peerId) < 0
            ? (lower, higher)
            : (higher, lower);
    }

    /// <summary>
    /// Validates a peer's ephemeral and requires the P-256 curve, never a
    /// caller-chosen one — a different curve would silently weaken the link.
    /// </summary>
    private static ECDiffieHellman ImportP256(byte[] spki)
    {
        var ecdh = ECDiffieHellman.Create();
        try
        {
            ecdh.ImportSubjectPublicKeyInfo(spki, out _);
            var parameters = ecdh.ExportParameters(false);
            // Importing any SPKI succeeds for other curves too, so the curve is checked after
            // import by comparing OIDs.
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                throw new MeshException("The link uses a key on an unsupported curve.");
            }
            return ecdh;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            ecdh.Dispose();
            throw new MeshException("The link key is not valid.");
        }
        catch (MeshException)
        {
            ecdh.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Offers a link to <paramref name="peer"/>: generates and signs an ECDH-P256
    /// ephemeral and binds a fresh handshake nonce.
    /// </summary>
    public static MeshLink Offer(MeshDevice self, MeshDevice peer, out MeshLinkOffer offer)
    {
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var nonce = RandomNumberGenerator.GetBytes(16);
        offer = new MeshLinkOffer
        {
            FromDeviceId = self.DeviceId,
            ToDeviceId = peer.DeviceId,
            FromRsaSpki = self.PublicKeySpki,
            EphemeralPublicKey = ecdh.ExportSubjectPublicKeyInfo(),
            HandshakeNonce = nonce,
        };
        // The signature covers the ids, ephemeral and nonce but not FromRsaSpki itself; the key is
        // tied to FromDeviceId by the hash check in Accept.
        offer.Signature = self.Sign(OfferPayload(offer));

        return new MeshLink(self.DeviceId, peer.DeviceId, "initiator")
        {
            _pendingEcdh = ecdh,
            _offerEphemeralPublicKey = offer.EphemeralPublicKey,
            _handshakeNonce = nonce
        };
    }

    /// <summary>
    /// Accepts an offer, producing its own ephemeral and a completed session.
    /// <paramref name="expectedPeerId"/>, when set, must match the offerer.
    /// </summary>
    public static MeshLink Accept(MeshDevice self, MeshLinkOffer offer, out MeshLinkAccept accept,
        string? expectedPeerId = null)
    {
        // Order matters: the cheap id checks come first, then the key-to-id binding, and only then
        // the signature, so a signature is verified under a key already proven to own
        // FromDeviceId.
        if (expectedPeerId is not null &&
            !string.Equals(offer.FromDeviceId, expectedPeerId, StringComparison.Ordinal))
        {
            throw new MeshException("This offer is from a device that was not expected.");
        }
        if (!string.Equals(offer.ToDeviceId, self.DeviceId, StringComparison.Ordinal))
        {
            throw new MeshException("This offer is addressed to a different device.");
        }
        if (!string.Equals(MeshDevice.IdFor(offer.FromRsaSpki), offer.FromDeviceId, StringComparison.Ordinal))
        {
            throw new MeshException("The offer's device id does not match its key.");
        }
        if (!MeshDevice.Verify(offer.FromRsaSpki, OfferPayload(offer), offer.Signature))
        {
            throw new MeshException("The link offer signature is invalid.");
        }
        // The nonce length is checked after the signature; a wrong length still aborts before any
        // key agreement.
        if (offer.HandshakeNonce.Length != 16)
        {
            throw new MeshException("The link offer has a malformed nonce.");
        }

        using var initiatorEcdh = ImportP256(offer.EphemeralPublicKey);
        using var responderEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var responderEphemeral = responderEcdh.ExportSubjectPublicKeyInfo();
        var secret = responderEcdh.DeriveRawSecretAgreement(initiatorEcdh.PublicKey);
        byte[] sendKey;
        byte[] recvKey;
        try
        {
            (sendKey, recvKey) = DeriveKeys(self.DeviceId, offer.FromDeviceId,
                offer.FromDeviceId, self.DeviceId,
                offer.EphemeralPublicKey, responderEphemeral, secret, offer.HandshakeNonce);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }

        accept = new MeshLinkAccept
        {
            DeviceId = self.DeviceId,
            EphemeralPublicKey = responderEphemeral,
        };
        accept.Signature = self.Sign(AcceptPayload(offer.FromDeviceId, self.DeviceId,
            offer.EphemeralPublicKey, accept.EphemeralPublicKey, offer.HandshakeNonce));

        return new MeshLink(sendKey, recvKey, self.DeviceId, offer.FromDeviceId, "responder");
    }

    /// <summary>
    /// Completes an offer-initiated link once the signed accept is verified
    /// against the peer's known key, which MUST match the id the link was
    /// offered to.
    /// </summary>
    public void Complete(MeshLinkAccept accept, byte[] peerRsaSpki)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // All three pending fields are set only by Offer and cleared by the first Complete, so a
        // second Complete or a Complete on an accepted link fails here.
        if (_pendingEcdh is null || _offerEphemeralPublicKey is null || _handshakeNonce is null)
        {
            throw new MeshException("The link is already established or was not offered.");
        }
        if (!string.Equals(accept.DeviceId, _peerId, StringComparison.Ordinal))
        {
            throw new MeshException("The accept came from the wrong device.");
        }
        // The caller-supplied key must hash to the id the offer was sent to, so a key for any
        // other device is refused before verification.
        if (!string.Equals(MeshDevice.IdFor(peerRsaSpki), _peerId, StringComparison.Ordinal))
        {
            throw new MeshException("The peer key does not match the expected device.");
        }
        if (!MeshDevice.Verify(peerRsaSpki,
            AcceptPayload(_selfId, accept.DeviceId, _offerEphemeralPublicKey, accept.EphemeralPublicKey, _handshakeNonce),
            accept.Signature))
        {
            throw new MeshException("The link accept signature is invalid.");
        }

        using var responderEcdh = ImportP256(accept.EphemeralPublicKey);
        // Any failure from here on throws before the keys are set, so the link stays
        // unestablished.
        var secret = _pendingEcdh.DeriveRawSecretAgreement(responderEcdh.PublicKey);
        try
        {
            var (sendKey, recvKey) = DeriveKeys(_selfId, _peerId,
                _selfId, _peerId,
                _offerEphemeralPublicKey, accept.EphemeralPublicKey, secret, _handshakeNonce);
            _sendKey = sendKey;
            _recvKey = recvKey;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            // The ephemeral private key is released once derived, which also makes this link
            // non-completable again.
            _pendingEcdh.Dispose();
            _pendingEcdh = null;
        }
    }

    // ---------- Framing --------------------------------------------------

    /// <summary>
    /// AAD = "prisara/v1/mesh-frame" | senderSide | counter. Sender side is bound
    /// in so each direction's frames are bound to its own semantics: you cannot
    /// replay one side's ciphertext as the other side's traffic.
    /// </summary>
    private static byte[] Aad(uint counter, string senderSide)
    {
        // The counter is written as decimal text, so frame 7 from the initiator gives
        // "prisara/v1/mesh-frame|initiator|7".
        return Utf8.Bytes($"prisara/v1/mesh-frame|{senderSide}|{counter}");
    }

    /// <summary>Encrypts and seals one frame to the peer.</summary>
    public MeshFrame Send(ReadOnlySpan<byte> plaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_sendKey is null)
        {
            throw new MeshException("Complete the handshake before sending.");
        }
        // Stops before the counter would wrap to 0 and reuse a nonce under the same key; frames
        // are numbered 1 through uint.MaxValue.
        if (_sendCounter == uint.MaxValue)
        {
            throw new MeshException("This link has sent the most frames it safely can. Open a new link.");
        }

        // Pre-increment makes the first frame counter 1, matching Receive's expectation of
        // _recvCounter + 1 from 0.
        var counter = ++_sendCounter;
        var nonce = Aead.CounterNonce(counter);
        var ciphertext = Aead.SealWithNonce(_sendKey, nonce, plaintext, Aad(counter, _side));
        return new MeshFrame { Counter = counter, Nonce = nonce, Ciphertext = ciphertext };
    }

    /// <summary>
    /// Authenticates and decrypts a frame from the peer. Frames must arrive in
    /// order: <c>counter</c> must be the next expected value and the nonce must
    /// match its counter, or the frame is a replay or a forgery.
    /// </summary>
    public byte[] Receive(MeshFrame frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_recvKey is null)
        {
            throw new MeshException("Complete the handshake before receiving.");
        }
        // Strictly sequential: a dropped, duplicated or reordered frame is rejected, and the link
        // cannot recover from a gap.
        if (frame.Counter != _recvCounter + 1)
        {
            throw new MeshException($"Frame counter {frame.Counter} is not the next expected value.");
        }
        // The nonce is recomputed from the counter rather than trusted, so a frame cannot pair a
        // valid counter with a different nonce.
        if (!CryptographicOperations.FixedTimeEquals(frame.Nonce, Aead.CounterNonce(frame.Counter)))
        {
            throw new MeshException("The frame's nonce does not match its counter.");
        }

        byte[] plaintext;
        try
        {
            // Opens with the peer's side label, so a frame this side sent, reflected back, fails
            // authentication.
            plaintext = Aead.Open(_recvKey, frame.Nonce, frame.Ciphertext, Aad(frame.Counter, _peerSide));
        }
        catch (CryptographicException)
        {
            throw new MeshException("The frame failed authentication.");
        }

        // The counter advances only after successful decryption, so a forged frame does not
        // consume its slot.
        _recvCounter++;
        return plaintext;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_sendKey is not null)
        {
            CryptographicOperations.ZeroMemory(_sendKey);
        }
        if (_recvKey is not null)
        {
            CryptographicOperations.ZeroMemory(_recvKey);
        }
        _pendingEcdh?.Dispose();
        _pendingEcdh = null;
        _sendKey = null;
        _recvKey = null;
        _disposed = true;
    }
}
