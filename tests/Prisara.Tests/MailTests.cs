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
    private readonly List<IDisposable> _owned = [];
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
        var mail = new MailService(new DataPaths(dir.Path, handle));
        _owned.Add(mail);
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
        Assert.Equal(("in", alice.ShortId, "alice", true), (received.Direction, received.PeerShortId, received.PeerHandle, received.Unread));
        Assert.Equal(new MailContent("Hello", "First line\nSecond line"), bob.Read(received.Id));
        Assert.False(Assert.Single(bob.Store.List()).Unread);
        var sent = Assert.Single(alice.Store.List());
        Assert.Equal(("out", bob.ShortId, "bob", received.Id), (sent.Direction, sent.PeerShortId, sent.PeerHandle, sent.Id));
        Assert.Equal("Hello", alice.Read(sent.Id).Subject);
    }
}
