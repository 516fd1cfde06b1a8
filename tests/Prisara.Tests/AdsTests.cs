using System.Security.Cryptography;
using Prisara.Core.Ads;
using Prisara.Core.Markup;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class AdsTests
{
    [Fact]
    public void PublisherIsMintedAndItsSlotResolves()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        var master = RandomNumberGenerator.GetBytes(32);
        var publisher = Nickles.CreatePublisher(paths, master, "ad-lab.custom", "site.inline");

        // Host names compare without case: "AD-LAB.custom" yields the same publisher id as
        // "ad-lab.custom", so minting again does not add a second publisher.
        Assert.Equal(publisher.Id, Nickles.CreatePublisher(paths, master, "AD-LAB.custom", "site.inline").Id);
        var placement = Nickles.ReadSnippet(Nickles.Snippet(publisher))!;
        // A fixed clock keeps the bucket predictable: at 1,200,000 seconds the slot must land in
        // bucket 2000.
        var slot = Nickles.ResolveSlot(paths, master, placement, DateTimeOffset.FromUnixTimeSeconds(1_200_000));
        Assert.Equal(2000, slot.Bucket);
        Assert.Contains(slot.Creative, Nickles.Creatives);

        // Changing the token's last two characters must fail as a markup error, not resolve to
        // some other slot.
        Assert.Throws<KmlException>(() => Nickles.ResolveSlot(paths, master, placement with { Token = placement.Token[..^2] + "xx" }));
        // The publisher list is sealed under the master key, so a different 32-byte key fails to
        // decrypt it.
        Assert.ThrowsAny<CryptographicException>(() => Nickles.Publishers(paths, RandomNumberGenerator.GetBytes(32)));
    }
}
