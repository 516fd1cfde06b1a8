using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Prisara.Core.Mail;
using Prisara.Core.Util;
using Prisara.Stubs;

namespace Prisara.Tests;

/// <summary>Mail as the browser joins it: MailService over a data root, the directory stand-in on loopback.</summary>
public sealed class MailTests : IAsyncLifetime
{
    /// <summary>
    /// These are disposed in reverse order, so each MailService goes before the TempDir holding its
    /// data.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    private readonly Dictionary<string, string> _roots = [];
    private WebApplication? _directory;

    public async Task InitializeAsync()
    {
        // Listeners take free ports, never the well-known 25.
        MailEndpoint.UseFreePortInstead = true;
        _directory = StandIns.Build([], "http://127.0.0.1:0");
        await _directory.StartAsync();
        MailClient.BaseUrl = _directory.Urls.First() + "/mail/apicalls";
    }

    public async Task DisposeAsync()
    {
        foreach (var owned in Enumerable.Reverse(_owned)) owned.Dispose();
        if (_directory is not null) await _directory.DisposeAsync();
    }

    private async Task<MailService> SetUpAsync(string handle)
    {
        var dir = new TempDir();
        _owned.Add(dir);
        _roots[handle] = dir.Path;
        var mail = new MailService(new DataPaths(dir.Path, handle));
        _owned.Add(mail);
        // The password is built from the handle, so a later test can reopen the vault with it.
        await mail.SetupAsync(handle + "-password", handle);
        return mail;
    }

    [Fact]
    public async Task MailTravelsFromOneProfileToAnotherByShortId()
    {
        var alice = await SetUpAsync("alice");
        var bob = await SetUpAsync("bob");

        await alice.SendAsync(bob.ShortId!, "Hello", "First line\nSecond line");

        var received = Assert.Single(bob.Store.List());
        // Listing leaves the mail unread. Reading it below clears the flag.
        Assert.Equal(("in", alice.ShortId, "alice", true), (received.Direction, received.PeerShortId, received.PeerHandle, received.Unread));
        Assert.Equal(new MailContent("Hello", "First line\nSecond line"), bob.Read(received.Id));
        Assert.False(Assert.Single(bob.Store.List()).Unread);
        var sent = Assert.Single(alice.Store.List());
        // The sender's and the recipient's records share the envelope id.
        Assert.Equal(("out", bob.ShortId, "bob", received.Id), (sent.Direction, sent.PeerShortId, sent.PeerHandle, sent.Id));
        Assert.Equal("Hello", alice.Read(sent.Id).Subject);

        // Mail to oneself skips the network and keeps both copies under the one envelope id.
        await alice.SendAsync(alice.ShortId!, "Note", "to self");
        var own = alice.Store.List().Where(r => r.PeerShortId == alice.ShortId).ToList();
        Assert.Equal(["in", "out"], own.Select(r => r.Direction).Order());
        Assert.Single(own.Select(r => r.Id).Distinct());
        Assert.Equal("to self", alice.Read(own[0].Id).Body);

        // An unknown short id comes back from the directory as 404.
        var unknown = await Assert.ThrowsAsync<MailServiceException>(() => alice.SendAsync("00000000", "?", "?"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
    }

    [Fact]
    public async Task TheVaultOpensOnlyWithItsPasswordAndRefusesDeliveryWhileLocked()
    {
        var carol = await SetUpAsync("carol");
        var (bundle, port) = (carol.Store.Bundle!, carol.ListeningPort);
        // Setup runs once per data root. A second call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => carol.SetupAsync("another", "carol"));

        // A delivery that reaches the listener while the vault is locked is told to come back later.
        var pending = MailCrypto.Seal(carol.Store.Identity!, bundle, "later", "body");
        carol.Store.Lock();
        using (var client = new MailClient())
        {
            var locked = await Assert.ThrowsAsync<MailServiceException>(() => client.DeliverAsync(bundle, pending.Envelope, pending.Image));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, locked.Status);
        }
        // Locking the service also stops the listener, so ListeningPort becomes null.
        carol.Lock();
        Assert.Null(carol.ListeningPort);

        // As after a restart: a new service over the same data root.
        using var again = new MailService(new DataPaths(_roots["carol"], "carol"));
        Assert.True(again.HasPassword);
        await Assert.ThrowsAsync<CryptographicException>(() => again.UnlockAsync("wrong-password", "carol"));
        Assert.False(again.IsUnlocked);
        // The stored handle wins over the default passed here, and the listener comes back on its
        // old port.
        await again.UnlockAsync("carol-password", "a default handle");
        Assert.Equal((bundle.ShortId, "carol", bundle.Endpoint, port), (again.ShortId, again.Handle, again.Endpoint, again.ListeningPort));
        Assert.True(again.Store.IsRegistered);
    }

    [Fact]
    public async Task TamperedDeliveriesAreRefusedAndARepeatIsStoredOnce()
    {
        var dave = await SetUpAsync("dave");
        var bundle = dave.Store.Bundle!;
        using var client = new MailClient();
        async Task<HttpStatusCode?> DeliverAsync(Action<SealedMail> tamper)
        {
            var mail = MailCrypto.Seal(dave.Store.Identity!, bundle, "subject", "body");
            tamper(mail);
            try { await client.DeliverAsync(bundle, mail.Envelope, mail.Image); return HttpStatusCode.OK; }
            catch (MailServiceException ex) { return ex.Status; }
        }

        // Each tamper hits a part the seal covers: ciphertext, timestamp, sender handle or
        // recipient id. Every one gives 400 and leaves the store empty.
        Assert.Equal(HttpStatusCode.BadRequest, await DeliverAsync(m => m.Image[^20] ^= 1));
        Assert.Equal(HttpStatusCode.BadRequest, await DeliverAsync(m => m.Envelope.CreatedAt++));
        Assert.Equal(HttpStatusCode.BadRequest, await DeliverAsync(m => m.Envelope.FromHandle = "mallory"));
        Assert.Equal(HttpStatusCode.BadRequest, await DeliverAsync(m => m.Envelope.ToShortId = "12345678"));
        Assert.Empty(dave.Store.List());

        var original = MailCrypto.Seal(dave.Store.Identity!, bundle, "subject", "body");
        await client.DeliverAsync(bundle, original.Envelope, original.Image);
        // Delivering the same sealed mail twice keeps a single record.
        await client.DeliverAsync(bundle, original.Envelope, original.Image);
        Assert.Equal("body", dave.Read(Assert.Single(dave.Store.List()).Id).Body);
    }

    [Fact]
    public async Task APublishedEndpointChangeMovesTheListenerAndReachesSenders()
    {
        var alice = await SetUpAsync("alice");
        var bob = await SetUpAsync("bob");
        var pin = MailTls.PinOf(bob.Store.Identity!.TlsCertificate);

        // The endpoint box asks for host:port; a form without a port is refused and changes nothing.
        await Assert.ThrowsAsync<ArgumentException>(() => bob.UpdateEndpointAsync("127.0.0.1"));
        var port = MailEndpoint.PickFreePort();
        await bob.UpdateEndpointAsync("127.0.0.1:" + port);

        // The published endpoint keeps the certificate pin, so senders can still check the TLS key
        // after the move.
        Assert.Equal($"https://127.0.0.1:{port}#pin={pin}", bob.Endpoint);
        Assert.Equal(port, bob.ListeningPort);
        await alice.SendAsync(bob.ShortId!, "moved", "still here");
        Assert.Equal("moved", bob.Read(Assert.Single(bob.Store.List()).Id).Subject);
    }

    [Fact]
    public void AnEndpointOnLoopbackIsItsOwnLoopbackForm()
    {
        var pin = new string('A', 43);
        var published = MailEndpoint.WithPin("127.0.0.1:4025", pin);
        Assert.Equal("https://127.0.0.1:4025#pin=" + pin, published);
        Assert.Equal(published, MailEndpoint.Loopback(published));
        Assert.Equal(published, MailEndpoint.Loopback(MailEndpoint.WithPin("https://192.0.2.7:4025/", pin)));
    }
}
