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
        if (response.Ciphertext.Length > 64 * 1024 * 1024)
            throw new DirectFetchException("The direct-fetch response is larger than any site package may be.");
        // The nonce must be exactly 12 bytes, the same length the publisher's request check
        // demands. An empty ciphertext cannot carry a payload.
        if (response.Ciphertext.Length == 0 || response.Nonce.Length != 12)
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
                System.Security.Cryptography.SHA256.HashData(_peer.PublicKeySpki.Concat(Encoding.UTF8.GetBytes(Request.RequestId)).ToArray()))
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

/// <summary>
/// The serving half: an origin device answering one asker, by itself, while the site is down
/// and the relay is unreachable.  It opens the request with its RSA private key, re-reads
/// its own copy of the package — the same <see cref="DocumentStore"/> it serves from, not
/// the copy the asker's relay might have held — and signs what it sends back.
/// </summary>
public sealed class DirectPublisher : IDisposable
{
    private readonly RelayIdentity _identity;
    private readonly Func<string, SealedDocument?> _load;

    private DirectPublisher(RelayIdentity identity, Func<string, SealedDocument?> load)
    {
        _identity = identity;
        _load = load;
    }

    /// <summary>
    /// The publisher serves from the device's own DocumentStore, keyed by host, under the relay
    /// identity ensured for this master key.
    /// </summary>
    public static DirectPublisher Open(DataPaths paths, byte[] master) =>
        new(DeviceRelayKey.Ensure(paths, master), host => DocumentStore.Load(paths, host));

    public string DeviceId => _identity.DeviceId;

    public DirectFetchResponse Respond(DirectFetchRequest request)
    {
        // The salt must be 16 bytes and the nonce 12. These shape checks run before any RSA
        // private-key operation.
        if (request.WrappedKey.Length == 0 || request.Salt.Length != 16 ||
            request.Nonce.Length != 12 || request.Ciphertext.Length == 0)
            throw new DirectFetchException("The direct-fetch request is incomplete.");

        byte[] requestKey;
        try
        {
            // This step unwraps the asker's random key with RSA-OAEP-SHA256. Any failure is
            // reported as a DirectFetchException rather than a raw CryptographicException.
            requestKey = _identity.Rsa.Decrypt(request.WrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The direct-fetch key wrap failed.", ex);
        }

        // Request and response keys come from the same unwrapped secret and salt, separated only
        // by the HKDF info label. The two directions never share a key.
        var k = Hkdf.Derive(requestKey, request.Salt, "prisara/v1/direct/request", 32);
        var responseKey = Hkdf.Derive(requestKey, request.Salt, "prisara/v1/direct/response", 32);
        // The unwrapped secret is cleared once both keys are derived; only the derived keys are
        // used after this point.
        Array.Clear(requestKey);
        if (request.Ciphertext.Length > 65536)
            throw new DirectFetchException("The direct-fetch request is larger than any request may be.");
        byte[] plain;
        try
        {
            plain = Aead.Open(k, request.Nonce, request.Ciphertext,
                DirectFetchClient.Aad(request.RequestId, "request"));
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The direct-fetch request failed authentication.", ex);
        }
        finally
        {
            Array.Clear(k);
        }

        DirectFetchClient.DirectRequestPayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<DirectFetchClient.DirectRequestPayload>(plain)
                      ?? throw new DirectFetchException("The direct-fetch request is unreadable.");
        }
        catch (JsonException ex)
        {
            throw new DirectFetchException("The direct-fetch request is unreadable.", ex);
        }
        finally
        {
            Array.Clear(plain);
        }

        // The inner request id must match the outer one that was bound into the AAD.
        if (!string.Equals(payload.RequestId, request.RequestId, StringComparison.Ordinal))
            throw new DirectFetchException("The request id does not match.");
        // A request is accepted only within 300 seconds either side of this device's clock. Past
        // that window it counts as stale, so clock skew beyond five minutes rejects honest
        // requests.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - payload.CreatedUtc) > 300)
            throw new DirectFetchException("The direct-fetch request is stale.");

        // The requester sent a host, not a file path to serve.
        if (!JttpUrl.TryParse("jttp://" + payload.Host + "/", out _, out var parseError))
            throw new DirectFetchException(parseError ?? "Invalid host.");
        // The host was validated as a jttp name first, so the loader only ever receives a name,
        // never an arbitrary path.
        var document = _load(payload.Host)
                       ?? throw new DirectFetchException("This device holds no document for that name.");
        // The loaded document must name the requested site, compared case-insensitively.
        if (!string.Equals(document.Site, payload.Host, StringComparison.OrdinalIgnoreCase))
            throw new DirectFetchException("The origin document does not match the requested name.");

        // One timestamp is both placed in the encrypted payload and signed, and the asker verifies
        // the signature against it.
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var plainResponse = JsonSerializer.SerializeToUtf8Bytes(new DirectFetchClient.DirectResponsePayload
        {
            RequestId = payload.RequestId,
            DeviceId = _identity.DeviceId,
            CreatedUtc = created,
            Document = document,
        });
        // The response is sealed under the response-direction key and the "response" AAD label,
        // which is the pairing Complete opens with.
        var (nonce, ciphertext) = Aead.Seal(responseKey, plainResponse,
            DirectFetchClient.Aad(request.RequestId, "response"));
        Array.Clear(plainResponse);
        Array.Clear(responseKey);

        // These signed bytes must be built with the same field order as
        // DirectFetchExchange.Complete uses, or every signature check fails.
        var sign = DirectFetchClient.SigningBytes(payload.Host, document.Integrity, payload.RequestId,
            created, _identity.DeviceId);
        var signature = _identity.Rsa.SignData(sign, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new DirectFetchResponse
        {
            RequestId = payload.RequestId,
            DeviceId = _identity.DeviceId,
            Nonce = nonce,
            Ciphertext = ciphertext,
            Signature = signature,
            CreatedUtc = created,
        };
    }

    public void Dispose() => _identity.Dispose();
}
