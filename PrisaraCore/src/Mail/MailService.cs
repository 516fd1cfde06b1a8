using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// <para>
/// The offline mail service. It owns the local identity, opens a small HTTP listener on
/// the device's own endpoint to accept deliveries, and sends by resolving a recipient and
/// POSTing a dual-signed image container straight to the address they published.
/// </para>
/// </summary>
public sealed class MailService : IDisposable
{
    private readonly MailClient _client;
    private MailDeliveryServer? _listener;
    private bool _disposed;

    // Serialises every operation that touches the vault, the mail database or the rotating
    // key. The listener runs on its own threads, so without this a delivery can race a send.
    private readonly SemaphoreSlim _ops = new(1, 1);

    /// <summary>
    /// When no client is given, a new MailClient is created; either way this service disposes it.
    /// </summary>
    public MailService(DataPaths paths, MailClient? client = null)
    {
        Store = new MailStore(paths);
        _client = client ?? new MailClient();
    }

    /// <summary>The local store.</summary>
    public MailStore Store { get; }

    /// <summary>When this session last delivered or received a message.</summary>
    public DateTimeOffset? LastSyncUtc { get; private set; }

    /// <summary>Messages delivered to this device since it was unlocked.</summary>
    public int DeliveredCount { get; private set; }

    /// <summary>Is the vault unlocked?</summary>
    public bool IsUnlocked => Store.IsUnlocked;

    /// <summary>Has this device ever created a vault?</summary>
    public bool HasPassword => Store.HasVault;

    /// <summary>This device's PFS id.</summary>
    public string? ShortId => Store.Bundle?.ShortId;

    /// <summary>This device's handle.</summary>
    public string? Handle => Store.Bundle?.Handle;

    /// <summary>The endpoint this device publishes.</summary>
    public string? Endpoint => Store.Bundle?.Endpoint;

    /// <summary>The port mail is actually listening on.</summary>
    public int? ListeningPort => _listener?.Port;

    /// <summary>
    /// <para>
    /// Creates the vault, generates the local identity, and registers it. The registry must
    /// be reachable for this to succeed.
    /// </para>
    /// </summary>
    public async Task SetupAsync(string password, string handle, CancellationToken cancellationToken = default)
    {
        Store.CreateVault(password);
        Store.EnsureIdentity(handle);
        // The listener starts before the identity is published, so the endpoint is already serving
        // once others can look it up.
        StartListener();
        await RegisterAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para>
    /// Unlocks an existing vault and ties the identity to the current endpoint. The identity
    /// is registered if it has not been registered yet.
    /// </para>
    /// </summary>
    public async Task UnlockAsync(string password, string handle, CancellationToken cancellationToken = default)
    {
        Store.Unlock(password);
        Store.EnsureIdentity(handle);
        StartListener();
        if (!Store.IsRegistered)
        {
            await RegisterAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// <para>
    /// Publishes this device's identity.
    /// </para>
    /// </summary>
    public async Task RegisterAsync(CancellationToken cancellationToken = default)
    {
        var identity = Store.Identity ?? throw new InvalidOperationException("Unlock mail before registering an identity.");
        await _client
            .RegisterAsync(identity.Bundle, identity.Token, cancellationToken)
            .ConfigureAwait(false);
        // Marked only after the client call returns. If publishing fails, IsRegistered stays false
        // and the next unlock or send tries again.
        Store.MarkRegistered();
    }

    /// <summary>
    /// <para>
    /// Changes the locally owned endpoint, restarts the listener and republishes the
    /// self-signed identity.
    /// </para>
    /// </summary>
    public async Task UpdateEndpointAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        // The endpoint change, the listener restart and the republish all run under _ops, so no
        // send or delivery sees a half-updated endpoint.
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Store.UpdateEndpoint(endpoint);
            StartListener();
            await RegisterAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// <para>
    /// Sends a sealed image container: looks up the recipient, seals and signs the payload,
    /// POSTs it to their endpoint, and keeps the image and headers locally. If the direct
    /// endpoint cannot be reached, delivery is retried once over its loopback form.
    /// </para>
    /// </summary>
    public async Task SendAsync(string toShortId, string subject, string? body, byte[]? coverPng = null, CancellationToken cancellationToken = default)
    {
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var identity = Store.Identity ?? throw new InvalidOperationException("Unlock mail before sending.");
            if (!Store.IsRegistered)
            {
                // RegisterAsync does not take _ops itself, so calling it while the lock is held is
                // allowed.
                await RegisterAsync(cancellationToken).ConfigureAwait(false);
            }

            var recipient = await _client.LookupAsync(toShortId, cancellationToken).ConfigureAwait(false);
            // When the registry returns this device's own id, the locally held bundle is used
            // instead of the registry copy. The send then goes straight into the local store
            // without using the network.
            if (string.Equals(recipient.ShortId, identity.Bundle.ShortId, StringComparison.Ordinal))
            {
                recipient = identity.Bundle;
            }
            var selfSend = string.Equals(recipient.ShortId, identity.Bundle.ShortId, StringComparison.Ordinal);

            var sealed_ = MailCrypto.Seal(identity, recipient, subject, body, coverPng);
            try
            {
                if (selfSend)
                {
                    // This calls the private AcceptDelivery, not AcceptDeliveryAsync, because _ops
                    // is already held here and SemaphoreSlim is not reentrant. Taking it again
                    // would wait forever.
                    AcceptDelivery(sealed_.Envelope, sealed_.Image);
                    Store.SaveOutgoing(sealed_, recipient.Handle);
                    return;
                }

                try
                {
                    await _client
                        .DeliverAsync(recipient, sealed_.Envelope, sealed_.Image, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException ||
                    (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    var loopback = MailEndpoint.Loopback(recipient.Endpoint);
                    // The retry happens only when the loopback form differs from the published
                    // endpoint, ignoring a trailing slash. Otherwise the same address would just
                    // be tried twice.
                    if (!string.Equals(loopback, recipient.Endpoint.TrimEnd('/'), StringComparison.Ordinal))
                    {
                        try
                        {
                            // Only the endpoint changes; every other field, Sig included, is
                            // copied as published.
                            var alternate = CloneWithEndpoint(recipient, loopback);
                            await _client
                                .DeliverAsync(alternate, sealed_.Envelope, sealed_.Image, cancellationToken)
                                .ConfigureAwait(false);
                            Store.SaveOutgoing(sealed_, recipient.Handle);
                            return;
                        }
                        catch (Exception)
                        {
                            // Report the failure of the original attempt below.
                        }
                    }
                    if (ex is OperationCanceledException)
                    {
                        throw new MailServiceException(
                            "The recipient's endpoint " + recipient.Endpoint +
                            " accepted no mail within 30 seconds. The device must be online with mail unlocked, and its port must be forwarded on its router. " +
                            "If the recipient is on the same network as you, their router may not loop a public address back inside: ask them to publish their local address instead.",
                            null, ex);
                    }
                    // GetBaseException looks at the innermost exception, which is where a TLS
                    // handshake failure sits under the HttpRequestException.
                    if (ex.GetBaseException() is System.Security.Authentication.AuthenticationException)
                    {
                        throw new MailServiceException(
                            "The device at the recipient's endpoint did not present the TLS key they published, so the delivery was refused. Either they changed devices and have not republished, or something is intercepting the connection.",
                            null, ex);
                    }
                    throw new MailServiceException(
                        "Could not reach the recipient's direct endpoint " + recipient.Endpoint + ". The device must be online with mail unlocked, the port must be reachable through Windows Firewall/NAT, and PUBLISH must advertise that endpoint. Detail: " + ex.Message,
                        null, ex);
                }
                Store.SaveOutgoing(sealed_, recipient.Handle);
            }
            finally
            {
                // Runs on every path, including self-send, the loopback success and thrown errors,
                // so the plaintext message key never outlives this call.
                CryptographicOperations.ZeroMemory(sealed_.MessageKey);
            }
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// <para>
    /// Accepts an image container for this device: verifies it and the address, then
    /// persists it. Delivery is refused while mail is locked.
    /// </para>
    /// </summary>
    public async Task<bool> AcceptDeliveryAsync(MailEnvelope envelope, byte[] image, CancellationToken cancellationToken = default)
    {
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return AcceptDelivery(envelope, image);
        }
        finally
        {
            _ops.Release();
        }
    }

    private bool AcceptDelivery(MailEnvelope envelope, byte[] image)
    {
        var identity = Store.Identity;
        // Delivery is refused while locked or without an identity; ServiceUnavailable tells the
        // sender to retry later.
        if (identity is null || !Store.IsUnlocked)
        {
            throw new MailServiceException("Mail is locked on the recipient device.", HttpStatusCode.ServiceUnavailable);
        }
        if (!string.Equals(envelope.ToShortId, identity.Bundle.ShortId, StringComparison.Ordinal))
        {
            throw new MailServiceException("That message is addressed to another PFS id.", HttpStatusCode.BadRequest);
        }
        // A duplicate id returns false before any decryption, so a repeated delivery is neither
        // opened nor stored a second time.
        if (Store.HasMessage(envelope.Id))
        {
            return false; // Idempotent: the message id is stored once.
        }

        OpenedMail opened;
        try
        {
            opened = MailCrypto.Open(envelope, image, identity.Rsa, identity.Bundle.ShortId);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new MailServiceException("The delivered message failed verification: " + ex.Message, HttpStatusCode.BadRequest);
        }

        try
        {
            // The store keeps its own sealed form of the message key; the plaintext copy is wiped
            // right after.
            Store.SaveIncoming(envelope, image, opened.MessageKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(opened.MessageKey);
        }

        // These counters change only for a newly stored message, never for a duplicate.
        DeliveredCount++;
        LastSyncUtc = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>
    /// <para>
    /// Opens a stored container, returns its payload, and marks it read.
    /// </para>
    /// </summary>
    public MailContent Read(string id)
    {
        // Read runs before MarkRead, so a message that fails to open is not marked read.
        _ops.Wait();
        try
        {
            var opened = Store.Read(id);
            Store.MarkRead(id);
            return opened;
        }
        finally
        {
            _ops.Release();
        }
    }

    private static MailIdentityBundle CloneWithEndpoint(MailIdentityBundle bundle, string endpoint)
        => new()
        {
            V = bundle.V,
            Id = bundle.Id,
            ShortId = bundle.ShortId,
            Handle = bundle.Handle,
            Endpoint = endpoint,
            RsaPublicKey = bundle.RsaPublicKey,
            MlDsaPublicKey = bundle.MlDsaPublicKey,
            CreatedAt = bundle.CreatedAt,
            Sig = bundle.Sig
        };

    /// <summary>
    /// <para>
    /// Starts (or restarts) the listener on the endpoint this device publishes. Called after
    /// the identity is known, and whenever the endpoint changes.
    /// </para>
    /// </summary>
    public void StartListener()
    {
        var endpoint = Store.Bundle?.Endpoint;
        // Without a published endpoint this returns without touching any listener that is already
        // running.
        if (endpoint is null)
        {
            return;
        }

        // The old listener is stopped first so only one listener serves the endpoint at a time.
        _listener?.Stop();
        // Cleared before the certificate check, so a throw below leaves no reference to a stopped
        // listener.
        _listener = null;

        var certificate = Store.Identity?.TlsCertificate
            ?? throw new InvalidOperationException("The mail identity has no TLS key.");
        var listener = new MailDeliveryServer(this, endpoint, certificate);
        listener.Start();
        _listener = listener;
    }

    /// <summary>
    /// <para>
    /// Stops the listener so it no longer accepts deliveries, then locks the store.
    /// </para>
    /// </summary>
    public void Lock()
    {
        // The listener stops before the store locks, so new deliveries are cut off first; a
        // delivery or send already under way finishes before the vault key goes.
        _listener?.Stop();
        _listener = null;
        _ops.Wait();
        try
        {
            Store.Lock();
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Releases the listener, the HTTP client and the vault.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cleanup so a second Dispose call returns early, even if a step below throws.
        _disposed = true;
        Lock();
        Store.Dispose();
        _client.Dispose();
        _ops.Dispose();
    }
}

/// <summary>
/// <para>Row metadata for a stored message. No body content.</para>
/// </summary>
public sealed class MailRecordSummary
{
    public string Id { get; set; } = "";
    public string Direction { get; set; } = "in";
    public string PeerShortId { get; set; } = "";
    public string PeerHandle { get; set; } = "";
    public long CreatedAt { get; set; }
    public bool Unread { get; set; }
    public int ImageBytes { get; set; }
}

/// <summary>
/// <para>
/// One stored mail message, as persisted. The message key is held sealed; the image is the
/// unchanged signed container.
/// </para>
/// </summary>
public sealed class MailRecord
{
    public int V { get; set; } = 1;

    /// <summary>Signed message id.</summary>
    public string Id { get; set; } = "";

    /// <summary><c>in</c> or <c>out</c>.</summary>
    public string Direction { get; set; } = "in";

    public string PeerShortId { get; set; } = "";

    public string PeerHandle { get; set; } = "";

    /// <summary>Unix seconds, from the signed header.</summary>
    public long CreatedAt { get; set; }

    public byte[] Image { get; set; } = [];

    public byte[] KeyNonce { get; set; } = [];

    public byte[] KeyCiphertext { get; set; } = [];

    public MailEnvelope Envelope { get; set; } = new();

    public bool Unread { get; set; }
}
