using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Names;
using Prisara.Core.Util;

namespace Prisara.Core.Relay;

/// <summary>One in-flight exchange: the request to send, and the key to open what comes back.</summary>
public sealed class DirectFetchExchange : IDisposable
{
    private readonly DirectPeer _peer;
    private readonly string _host;
    private readonly byte[] _requestKey;
    private readonly byte[] _responseKey;

    internal DirectFetchExchange(DirectPeer peer, string host, byte[] requestKey,
        byte[] responseKey, DirectFetchRequest request)
    {
        _peer = peer;
        _host = host;
        _requestKey = requestKey;
        _responseKey = responseKey;
        Request = request;
    }

    public DirectFetchRequest Request { get; }

    public DirectFetchResult Complete(DirectFetchResponse response)
    {
        // The outer request id is checked before decryption so that a response meant for another
        // exchange is turned away without spending an AEAD open on it. The inner copy is checked
        // again after opening.
        if (!string.Equals(response.RequestId, Request.RequestId, StringComparison.Ordinal))
            throw new DirectFetchException("The direct-fetch response belongs to another request.");
        // This caps the ciphertext at 64 MiB (64 * 1024 * 1024 = 67,108,864 bytes) before any
        // decryption or JSON parsing is attempted.
        if (response.Ciphertext.Length > DocumentStore.MaxDocumentBytes)
            throw new DirectFetchException("The direct-fetch response is larger than any site package may be.");
        // The nonce must be exactly 12 bytes, the same length the publisher's request check
        // demands. An empty ciphertext cannot carry a payload.
        if (response.Ciphertext.Length == 0 || response.Nonce.Length != Aead.NonceSize)
            throw new DirectFetchException("The direct-fetch response is incomplete.");

        byte[] plain;
        try
        {
            // The AAD binds the request id and the "response" direction label. A sealed request
            // therefore cannot be replayed as a response, and a response cannot be moved onto
            // another request id.
            plain = Aead.Open(_responseKey, response.Nonce, response.Ciphertext,
                DirectFetchClient.Aad(Request.RequestId, "response"));
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The direct-fetch response failed authentication.", ex);
        }
        DirectFetchClient.DirectResponsePayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<DirectFetchClient.DirectResponsePayload>(plain)
                      ?? throw new DirectFetchException("The direct-fetch response is unreadable.");
        }
        catch (JsonException ex)
        {
            throw new DirectFetchException("The direct-fetch response is unreadable.", ex);
        }
        finally
        {
            // The decrypted plaintext is wiped whether deserialization succeeds, returns null or
            // throws.
            Array.Clear(plain);
        }

        // The request id inside the authenticated payload must match the outer one, so an
        // unauthenticated outer field is never the only evidence.
        if (!string.Equals(payload.RequestId, Request.RequestId, StringComparison.Ordinal))
            throw new DirectFetchException("The direct-fetch response request id does not match.");
        if (!string.Equals(payload.DeviceId, _peer.DeviceId, StringComparison.Ordinal))
            throw new DirectFetchException("The response came from an unexpected device.");
        // The host comparison ignores case, matching how LocalRegistry.Resolve and the publisher
        // compare names.
        if (!string.Equals(payload.Document.Site, _host, StringComparison.OrdinalIgnoreCase))
            throw new DirectFetchException("The origin returned a document for another name.");

        using (var rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(_peer.PublicKeySpki, out _);
            // The signed bytes use this exchange's own host and request id, not values taken from
            // the response. The response's CreatedUtc is signed too, so it cannot be altered
            // without failing verification.
            var signed = DirectFetchClient.SigningBytes(_host, payload.Document.Integrity, Request.RequestId,
                response.CreatedUtc, payload.DeviceId);
            if (!rsa.VerifyData(signed, response.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new DirectFetchException("The origin's direct-fetch signature is invalid.");
        }

        // The device signature covers only the claimed Integrity value. Recomputing it over the
        // delivered document ties the actual content to that signed value.
        var integrity = DocumentStore.ComputeIntegrity(payload.Document);
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(integrity),
                Convert.FromHexString(payload.Document.Integrity)))
            throw new DirectFetchException("The delivered package failed its own integrity check.");

        // The fingerprint is the first 16 hex characters (8 bytes) of SHA-256 over the peer's SPKI
        // followed by the UTF-8 request id. It therefore differs per request even for the same
        // device.
        var fingerprint = Convert.ToHexString(
                SHA256.HashData(_peer.PublicKeySpki.Concat(Encoding.UTF8.GetBytes(Request.RequestId)).ToArray()))
            .ToLowerInvariant()[..16];
        return new DirectFetchResult(payload.Document, "direct origin device · RSA-OAEP + AES-256-GCM", fingerprint);
    }

    public void Dispose()
    {
        // Both symmetric keys are cleared on dispose. The arrays are the ones passed in, so the
        // caller's copies are wiped too.
        Array.Clear(_requestKey);
        Array.Clear(_responseKey);
    }
}
