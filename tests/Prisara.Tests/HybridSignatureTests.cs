using System.Text;
using Prisara.Core.Trust;

namespace Prisara.Tests;

public class HybridSignatureTests
{
    [Fact]
    public void HybridSignatureVerifiesOnlyForItsDomainAndBytes()
    {
        using var signer = HybridSigner.Generate();
        var payload = Encoding.UTF8.GetBytes("prisara");
        // The domain string is signed along with the payload, so a signature never verifies under
        // another domain.
        var signature = signer.Sign("prisara/v1/test", payload);

        using var verifier = new HybridVerifier(signer.Public);
        Assert.True(verifier.Verify("prisara/v1/test", payload, signature));
        Assert.False(verifier.Verify("prisara/v1/other", payload, signature));
        Assert.False(verifier.Verify("prisara/v1/test", Encoding.UTF8.GetBytes("prisarA"), signature));

        // Seed plus MlDsaPkcs8 rebuild the same key pair, so signatures from the reloaded signer
        // verify under the original public key.
        using var reloaded = HybridSigner.Load(signer.Seed, signer.MlDsaPkcs8);
        Assert.True(verifier.Verify("prisara/v1/test", payload, reloaded.Sign("prisara/v1/test", payload)));
        using var stranger = HybridSigner.Generate();
        Assert.False(new HybridVerifier(stranger.Public).Verify("prisara/v1/test", payload, signature));
    }
}
