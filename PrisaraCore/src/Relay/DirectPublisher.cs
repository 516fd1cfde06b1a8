/*
 * Answers one direct fetch on the origin device. Respond checks the sizes of the request's fields,
 * unwraps a shared secret with the device's RSA key, derives separate request and response keys
 * from it, decrypts and checks the JSON request, and loads the named document through the loader
 * passed to the constructor. It returns the document encrypted under the response key, along with
 * an RSA-PSS signature. Every failure surfaces as DirectFetchException, and Open builds an
 * instance from the device's relay identity and DocumentStore.Load.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Names;
using Prisara.Core.Util;

namespace Prisara.Core.Relay;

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

    public static DirectPublisher Open(DataPaths paths, byte[] master) =>
        new(DeviceRelayKey.Ensure(paths, master), host => DocumentStore.Load(paths, host));

    public string DeviceId => _identity.DeviceId;

    public DirectFetchResponse Respond(DirectFetchRequest request)
    {
        // The salt must be 16 bytes and the nonce exactly Aead.NonceSize; an empty wrapped key or
        // ciphertext is refused before any RSA work.
        if (request.WrappedKey.Length == 0 || request.Salt.Length != 16 ||
            request.Nonce.Length != Aead.NonceSize || request.Ciphertext.Length == 0)
            throw new DirectFetchException("The direct-fetch request is incomplete.");

        byte[] secret;
        try
        {
            secret = _identity.Rsa.Decrypt(request.WrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The direct-fetch key wrap failed.", ex);
        }

        // The two HKDF labels give the request and the response different keys from one secret,
        // and the AAD also binds each one to the request id and its direction.
        var requestKey = Hkdf.Derive(secret, request.Salt, "prisara/v1/direct/request", Aead.KeySize);
        var responseKey = Hkdf.Derive(secret, request.Salt, "prisara/v1/direct/response", Aead.KeySize);
        Array.Clear(secret);
        if (request.Ciphertext.Length > 65536)
            throw new DirectFetchException("The direct-fetch request is larger than any request may be.");
        byte[] plain;
        try
        {
            plain = Aead.Open(requestKey, request.Nonce, request.Ciphertext,
                DirectFetchClient.Aad(request.RequestId, "request"));
        }
        catch (CryptographicException ex)
        {
            throw new DirectFetchException("The direct-fetch request failed authentication.", ex);
        }
        finally
        {
            Array.Clear(requestKey);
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

        // The id inside the authenticated payload must equal the outer id, which the AAD already
        // bound.
        if (!string.Equals(payload.RequestId, request.RequestId, StringComparison.Ordinal))
            throw new DirectFetchException("The request id does not match.");
        // Math.Abs makes the 300-second window apply both ways, so a request dated up to five
        // minutes ahead is also accepted.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - payload.CreatedUtc) > 300)
            throw new DirectFetchException("The direct-fetch request is stale.");

        // The requester sent a host, not a file path to serve.
        if (!JttpUrl.TryParse("jttp://" + payload.Host + "/", out _, out var parseError))
            throw new DirectFetchException(parseError ?? "Invalid host.");
        var document = _load(payload.Host)
                       ?? throw new DirectFetchException("This device holds no document for that name.");
        // The loaded document must name the requested site itself, compared ignoring case.
        if (!string.Equals(document.Site, payload.Host, StringComparison.OrdinalIgnoreCase))
            throw new DirectFetchException("The origin document does not match the requested name.");

        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var plainResponse = JsonSerializer.SerializeToUtf8Bytes(new DirectFetchClient.DirectResponsePayload
        {
            RequestId = payload.RequestId,
            DeviceId = _identity.DeviceId,
            CreatedUtc = created,
            Document = document,
        });
        var (nonce, ciphertext) = Aead.Seal(responseKey, plainResponse,
            DirectFetchClient.Aad(request.RequestId, "response"));
        // The plaintext and response key are cleared once sealed; requestKey was cleared after
        // decryption and the secret right after derivation.
        Array.Clear(plainResponse);
        Array.Clear(responseKey);

        // The signature covers SigningBytes of host, document integrity, request id, creation time
        // and device id, not the ciphertext, and is made with the same RSA key that unwrapped the
        // secret.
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
