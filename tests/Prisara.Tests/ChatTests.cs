using Microsoft.AspNetCore.Builder;
using Prisara.Core.FreeChat;
using Prisara.Stubs;

namespace Prisara.Tests;

/// <summary>FreeChatClient against the chat stand-in on loopback.</summary>
public sealed class ChatTests : IAsyncLifetime
{
    /// <summary>
    /// Bound to port 0, so FreeChatClient.BaseUrl can only be set once the server has started and
    /// its real address is known.
    /// </summary>
    private readonly WebApplication _server = StandIns.Build([], "http://127.0.0.1:0");

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        FreeChatClient.BaseUrl = _server.Urls.First() + "/freechat";
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private static FreeChatClient NewClient(byte[]? signingKey = null) =>
        FreeChatClient.ForProfile(null, signingKey ?? FreeChatClient.NewSigningKey(), _ => { });

    private static async Task<FreeChatClient> JoinedAsync(string username, byte[]? signingKey = null)
    {
        var client = NewClient(signingKey);
        await client.RegisterAsync(username, "1234");
        await client.ConnectAsync();
        return client;
    }

    [Fact]
    public async Task RoomKeyReachesNewcomerAndMessagesAreOpenedAndJudged()
    {
        var aliceKey = FreeChatClient.NewSigningKey();
        Dictionary<string, string>? alicePins = null;
        // Keeps a copy of every pin set alice reports, so the same profile can be rebuilt with
        // those pins further down.
        using var alice = FreeChatClient.ForProfile(null, aliceKey, pins => alicePins = new(pins));
        await alice.RegisterAsync("alice", "1234");
        await alice.ConnectAsync();
        using var bob = await JoinedAsync("bob");
        // Both sides distribute before the check, so the room key has reached bob whichever side
        // holds it.
        await alice.DistributePendingAsync();
        await bob.DistributePendingAsync();
        Assert.All(bob.Members, member => Assert.True(member.HasSecret));
        Assert.Contains("bob", alicePins!.Keys);

        await alice.SendAsync([1, 2, 3]);
        await alice.SendAsync([4, 5]);
        var received = await bob.PollAsync();
        Assert.Equal(new byte[][] { [1, 2, 3], [4, 5] }, received.Select(m => m.Png));
        // The first message from a key pinned just now is TrustedNewKey; the next one from the
        // same key is Known.
        Assert.Equal(new[] { SenderTrust.TrustedNewKey, SenderTrust.Known }, received.Select(m => m.Trust));

        // The server alters a signed field of one row and the sealed bytes of the other.
        var rows = ChatStandIn.RoomOf(_server).Messages;
        // Changing MsgIndex breaks the signature even though the payload is intact; flipping the
        // last payload byte breaks the seal.
        rows[0] = rows[0] with { MsgIndex = 7 };
        var payload = Convert.FromBase64String(rows[1].Payload);
        payload[^1] ^= 1;
        rows[1] = rows[1] with { Payload = Convert.ToBase64String(payload) };

        // The same profile comes back: same published key, its own wrapped room key, no alert.
        using var again = FreeChatClient.ForProfile(alicePins, aliceKey, _ => { });
        // Signing back in with the old key and pins means bob sees no key change and raises no
        // alert.
        await again.SignInAsync("alice", "1234");
        await again.ConnectAsync();
        await bob.DistributePendingAsync();
        Assert.Empty(bob.KeyAlerts);
        Assert.Equal(new[] { SenderTrust.Rejected, SenderTrust.Rejected }, (await again.PollAsync()).Select(m => m.Trust));
        await again.SendAsync([6]);
        Assert.Equal(SenderTrust.Known, Assert.Single(await bob.PollAsync()).Trust);
    }

    [Fact]
    public async Task ChangedKeyIsAlertedAndWithheldUntilAccepted()
    {
        using var alice = await JoinedAsync("alice");
        using var bob = await JoinedAsync("bob");
        using var carol = await JoinedAsync("carol");
        // Alice pins bob and carol here, before bob returns with a different key.
        await alice.DistributePendingAsync();

        // Bob comes back from another profile, with another key.
        using var bob2 = NewClient();
        await bob2.SignInAsync("bob", "1234");
        await bob2.ConnectAsync();
        await alice.DistributePendingAsync();
        Assert.Contains("bob", alice.KeyAlerts);
        Assert.False(alice.Members.Single(m => m.Username == "bob").HasSecret);
        // Bob's new key has no room key yet, so sending must be refused.
        await Assert.ThrowsAsync<FreeChatException>(() => bob2.SendAsync([1]));

        // Carol never pinned bob, so she passes him the key; his message is then a changed key to alice.
        await carol.DistributePendingAsync();
        await bob2.DistributePendingAsync();
        await bob2.SendAsync([1]);
        Assert.Equal(SenderTrust.KeyChanged, Assert.Single(await alice.PollAsync()).Trust);

        alice.AcceptKey("bob");
        Assert.Empty(alice.KeyAlerts);
        await bob2.SendAsync([2]);
        Assert.Equal(SenderTrust.Known, Assert.Single(await alice.PollAsync()).Trust);
    }

    [Fact]
    public async Task RoomWithoutKeyHolderStartsNextEpoch()
    {
        using var alice = await JoinedAsync("alice");
        await alice.SendAsync([1]);

        // Alice's only wrapped key was sealed to her old key: the new profile starts a new epoch and
        // skips the rows it cannot open.
        using var again = NewClient();
        await again.SignInAsync("alice", "1234");
        await again.ConnectAsync();
        await again.SendAsync([2]);
        var received = await again.PollAsync();
        Assert.Equal(new byte[] { 2 }, Assert.Single(received).Png);
        // Epoch 2 shows the new profile started a fresh epoch instead of reusing the first.
        Assert.Equal(2, received[0].Epoch);
    }

    [Fact]
    public async Task AccountsAndCallsOutOfOrderAreRefused()
    {
        using var alice = await JoinedAsync("alice");
        var other = NewClient();
        // A wrong password is refused, and so is connecting before any sign-in.
        await Assert.ThrowsAsync<FreeChatException>(() => other.SignInAsync("alice", "9999"));
        await Assert.ThrowsAsync<FreeChatException>(() => other.ConnectAsync());

        await other.GuestAsync();
        // A guest that has not connected cannot poll.
        await Assert.ThrowsAsync<FreeChatException>(() => other.PollAsync());
        await other.ConnectAsync();
        Assert.StartsWith("guest-", other.User!.Username);
        other.Dispose();
        // Calls after Dispose throw ObjectDisposedException, not FreeChatException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => other.DistributePendingAsync());
    }
}
