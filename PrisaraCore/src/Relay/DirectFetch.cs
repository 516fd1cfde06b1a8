using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Names;
using Prisara.Core.Util;

namespace Prisara.Core.Relay;

/// <summary>Direct-fetch material pinned in a trusted registration record (carried by <see cref="Api.ResolvedRecord"/>).</summary>
public sealed record DirectPeer(string DeviceId, byte[] PublicKeySpki);

public sealed class DirectFetchRequest
{
    public string RequestId { get; set; } = "";
    public byte[] WrappedKey { get; set; } = [];
    public byte[] Salt { get; set; } = [];
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
    public long CreatedUtc { get; set; }
}

public sealed class DirectFetchResponse
{
    public string RequestId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
    public byte[] Signature { get; set; } = [];
    public long CreatedUtc { get; set; }
}

public sealed class DirectFetchException : Exception
{
    public DirectFetchException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed record DirectFetchResult(SealedDocument Document, string Transport, string Fingerprint);

/// <summary>
/// Browser side of direct fetch (OVERVIEW "Direct Peer Connections"): ask a host for its profile's
/// own published document today, before any relay can reach it.
///
/// The request carries a fresh RSA-OAEP-wrapped AES key, so the intermediary relaying it over HTTP
/// cannot read it; the response is AES-GCM under a key derived from that same secret, signed by the
/// origin's relay key and checked against the pin in the trusted registration record.
/// </summary>
public static class DirectFetchClient
{
    public static DirectFetchExchange Begin(DirectPeer peer, string host)
    {
        if (peer.PublicKeySpki.Length == 0)
        {
            throw new DirectFetchException("The registry has no direct-fetch key for this origin.");
        }
        // The host is checked by parsing it as a jttp URL, so anything that would not form a valid
        // origin is refused before any key material is made.
        if (!JttpUrl.TryParse($"jttp://{host}/", out _, out var hostError))
        {
            throw new DirectFetchException(hostError ?? "Invalid host.");
        }
        // The RSA object only encrypts the secret and is disposed when Begin returns; nothing
        // keeps the peer key alive.
        using var recipient = RSA.Create();
        try
        {
            recipient.ImportSubjectPublicKeyInfo(peer.PublicKeySpki, out _);
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The origin's direct-fetch key is malformed.", ex);
        }

        var requestId = B64u.Encode(RandomNumberGenerator.GetBytes(16));
        var salt = RandomNumberGenerator.GetBytes(16);
        var secret = RandomNumberGenerator.GetBytes(32);
        // Only the holder of the pinned private key can recover the secret, and from it both
        // directional keys.
        var wrappedKey = recipient.Encrypt(secret, RSAEncryptionPadding.OaepSHA256);
        // Separate info labels give distinct request and response keys from one secret and salt,
        // so one direction's ciphertext cannot be opened as the other.
        var requestKey = Hkdf.Derive(secret, salt, "prisara/v1/direct/request", Aead.KeySize);
        var responseKey = Hkdf.Derive(secret, salt, "prisara/v1/direct/response", Aead.KeySize);

        var payload = new DirectRequestPayload { RequestId = requestId, Host = host, CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        var inner = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The additional data names the request id and direction, so a ciphertext cannot be moved
        // to another exchange or turned around.
        var (nonce, ciphertext) = Aead.Seal(requestKey, inner, Aad(requestId, "request"));
        CryptographicOperations.ZeroMemory(inner);
        // The raw secret is wiped once both keys exist; the exchange keeps only the derived keys.
        CryptographicOperations.ZeroMemory(secret);

        var request = new DirectFetchRequest
        {
            RequestId = requestId,
            WrappedKey = wrappedKey,
            Salt = salt,
            Nonce = nonce,
            Ciphertext = ciphertext,
            CreatedUtc = payload.CreatedUtc
        };
        return new DirectFetchExchange(peer, host, requestKey, responseKey, request);
    }

    /// <summary>
    /// Both sides must build this string byte for byte the same, including the direction word.
    /// </summary>
    internal static byte[] Aad(string requestId, string direction) => Utf8.Bytes($"prisara/v1/direct|{requestId}|{direction}");

    /// <summary>The bytes the origin's relay key signs: the fetched host, the fingerprint of the exact
    /// sealed bytes returned, the exchange's request id and time, and the signing device. Binding the
    /// host means a signed response cannot be replayed to answer a request for a different host;
    /// binding the fingerprint means a stored response cannot be presented for a different document
    /// (the relay import path re-derives the fingerprint from the returned bytes independently);
    /// binding the device means a multi-profile origin's response under one device's pinned key
    /// cannot be substituted under a sibling device's, and the version marker keeps the signature
    /// from being usable under any future signing scheme.</summary>
    internal static byte[] SigningBytes(string host, string integrity, string requestId, long createdUtc, string deviceId)
        => Utf8.Bytes($"prisara/v1/direct-sign|{host}|{integrity}|{requestId}|{createdUtc}|{deviceId}");

    internal sealed record DirectRequestPayload
    {
        public string RequestId { get; init; } = "";
        public string Host { get; init; } = "";
        public long CreatedUtc { get; init; }
    }

    internal sealed record DirectResponsePayload
    {
        public string RequestId { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public long CreatedUtc { get; init; }
        /// <summary>
        /// Defaults to an empty document so deserialization never leaves Document null.
        /// </summary>
        public SealedDocument Document { get; init; } = new();
    }
}
