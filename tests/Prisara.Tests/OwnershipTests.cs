using System.Security.Cryptography;
using Prisara.Core.Ownership;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class OwnershipTests
{
    const string Site = "titled.example";

    [Fact]
    public void UsbOwnerKeyProvesIssuesAndTransfersTheTitle()
    {
        using var data = new TempDir();
        using var buyerData = new TempDir();
        using var usb = new TempDir();
        using var buyerUsb = new TempDir();
        var paths = new DataPaths(data.Path);

        // A passphrase as short as "short" is refused.
        Assert.Throws<ArgumentException>(() => OwnershipAuthority.Create(paths, Site, usb.Path, "short"));
        var pub = OwnershipAuthority.Create(paths, Site, usb.Path, "seller-passphrase");
        Assert.ThrowsAny<CryptographicException>(() => OwnershipAuthority.LoadSecret(usb.Path, Site, "wrong-passphrase"));
        var seller = OwnershipAuthority.LoadSecret(usb.Path, Site, "seller-passphrase");

        var proof = OwnershipAuthority.Prove(seller, OwnershipAuthority.NewChallenge());
        var altered = OwnershipAuthority.Prove(seller, OwnershipAuthority.NewChallenge());
        // Swapping in another proof's challenge invalidates its signature, so Issue throws and no
        // title is stored.
        altered.Challenge = proof.Challenge;
        Assert.Throws<CryptographicException>(() => OwnershipAuthority.Issue(paths, pub, altered));
        Assert.Null(OwnershipAuthority.LoadTitle(paths, Site));
        var title = OwnershipAuthority.Issue(paths, OwnershipAuthority.LoadPublic(paths, Site), proof);
        // The first title starts at Seq 1.
        Assert.Equal((1, pub.OwnerId), (title.Seq, title.OwnerId));
        Assert.NotNull(SiteClaims.ActiveTitle(paths, Site));

        var buyerPub = OwnershipAuthority.Create(new DataPaths(buyerData.Path), Site, buyerUsb.Path, "buyer-passphrase");
        var buyer = OwnershipAuthority.LoadSecret(buyerUsb.Path, Site, "buyer-passphrase");
        var sale = OwnershipAuthority.CreateTransfer(paths, title, seller, buyerPub, "0.01");
        // Accepting a transfer needs a proof from the buyer's key. The seller's own proof is
        // refused.
        Assert.Throws<CryptographicException>(() => OwnershipAuthority.AcceptTransfer(paths, sale, buyerPub,
            OwnershipAuthority.Prove(seller, OwnershipAuthority.NewChallenge())));
        var next = OwnershipAuthority.AcceptTransfer(paths, sale, buyerPub, OwnershipAuthority.Prove(buyer, OwnershipAuthority.NewChallenge()));
        // Each transfer advances Seq by one and moves ownership to the buyer.
        Assert.Equal((2, buyerPub.OwnerId), (next.Seq, next.OwnerId));
        // The local registry follows the newest badge.
        Assert.Equal(next.BadgeId, LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), Site)!.BadgeId);

        // Neither the spent statement nor the old holder's copy of the title can sell it again.
        Assert.Throws<InvalidOperationException>(() => OwnershipAuthority.AcceptTransfer(paths, sale, buyerPub,
            OwnershipAuthority.Prove(buyer, OwnershipAuthority.NewChallenge())));
        Assert.Throws<InvalidOperationException>(() => OwnershipAuthority.CreateTransfer(paths, title, seller, buyerPub, "0.02"));
    }
}
