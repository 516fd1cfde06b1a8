using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Prisara.Core.Ownership;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using Prisara.Core.Trust;
using Prisara.Core.Util;
using Prisara.Stubs;

namespace Prisara.Tests;

/// <summary>
/// The shop key these tests made for themselves (pinned only in each test's own data root), a
/// stranger's shop key, and one keystore for the profile "alice" that each test copies.
/// </summary>
public sealed class TrustFixture : IDisposable
{
    readonly TempDir _dir = new();

    /// <summary>
    /// The keystore is created once here. Each test copies it instead of creating its own.
    /// </summary>
    public TrustFixture()
    {
        ShopSpki = ShopSigningKey.Generate(Shop);
        // The stranger's SPKI is discarded and never pinned, so certificates it signs must be
        // refused.
        ShopSigningKey.Generate(Stranger);
        var template = new DataPaths(Path.Combine(_dir.Path, "template"), "alice");
        template.Ensure();
        Prisara.Core.Crypto.Keystore.Create(template, TrustTests.Pin);
        Keystore = template.Keystore;
    }

    public string Shop => Path.Combine(_dir.Path, "shop");
    public string Stranger => Path.Combine(_dir.Path, "stranger");
    public string ShopSpki { get; }
    public string Keystore { get; }

    public void Dispose() => _dir.Dispose();
}

public class TrustTests(TrustFixture f) : IClassFixture<TrustFixture>
{
    public const string Pin = "user-key-1";
    const string Host = "claimed.example";
    /// <summary>
    /// Captured once, so every mint, seal and revocation in the class uses the same instant.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task ImportTakesOnlyACertificateSignedByTheShopKeyPinnedHere()
    {
        using var data = new TempDir();
        using var alice = Alice(data.Path);
        using var bob = new BrowserSession(data.Path, "bob");
        var cert = Mint(f.Shop, Host, 1);

        // Nothing pinned and the shop out of reach: the purchase check ends the import.
        using (var offline = new HttpClient(new Unreachable()))
            await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, cert.ToBytes(), offline));

        SiteClaims.PinShopKey(alice.Paths, f.ShopSpki);
        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, Mint(f.Stranger, Host, 1).ToBytes()));
        // Before alice holds the certificate, another profile's access to the host differs from
        // what it is afterwards.
        Assert.Equal((false, true), bob.EditAccess(Host));

        await alice.ImportCertAsync(Host, cert.ToBytes());
        Assert.True(alice.HoldsCert(Host));
        Assert.Equal((true, true), alice.EditAccess(Host));
        Assert.Equal((true, false), bob.EditAccess(Host));
    }

    [Fact]
    public async Task ImportRefusesAnotherNamesExpiredOrSupersededCertificate()
    {
        using var data = new TempDir();
        // Alice holds seq 2, so a newer seq for another name, an expired one, an older one and
        // unparsable bytes are all refused. Seq 2 stays active.
        using var alice = await Claimant(data.Path, seq: 2);
        var now = Now.ToUnixTimeSeconds();

        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync("other.example", Mint(f.Shop, Host, 3).ToBytes()));
        // Expired one second ago.
        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, Mint(f.Shop, Host, 3, expires: now - 1).ToBytes()));
        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, Mint(f.Shop, Host, 1).ToBytes()));
        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, "junk"u8.ToArray()));
        Assert.Equal(2, SiteClaims.ActiveTitle(alice.Paths, Host)!.Seq);
    }

    [Fact]
    public async Task SealedCopyOfTheCertificateOpensOnlyWithItsPassphrase()
    {
        using var data = new TempDir();
        using var alice = await Claimant(data.Path);
        var held = alice.ExportCert(Host, "copy-passphrase");

        // A passphrase this short is refused for the sealed copy.
        Assert.Throws<ClaimException>(() => alice.ExportCert(Host, "short"));
        await Assert.ThrowsAsync<ClaimException>(() => alice.ImportCertAsync(Host, held, passphrase: "not-the-passphrase"));
        var back = await alice.ImportCertAsync(Host, held, passphrase: "copy-passphrase");
        Assert.Equal((Host, 1), (back.Site, back.Seq));
        Assert.True(SiteClaims.Verify(back, f.ShopSpki));
    }

    [Fact]
    public async Task CaSealVerifiesTheOwnerUntilTheCaRevokesThatSeq()
    {
        using var data = new TempDir();
        using var dir = new TempDir();
        var caDir = Path.Combine(dir.Path, "ca");
        using var alice = await Claimant(data.Path);
        await using var ca = await StartCa(caDir, f.ShopSpki);
        using var http = new HttpClient();

        await Assert.ThrowsAsync<ClaimException>(() => alice.SubmitToCaAsync(Host, http));   // no CA root pinned
        PinRoot(alice.Paths, caDir);
        await Assert.ThrowsAsync<ClaimException>(() => alice.SubmitToCaAsync("other.example", http));
        Assert.False(alice.OwnershipOf(Host).Verified);

        Assert.True((await alice.SubmitToCaAsync(Host, http)).Verified);
        var owned = alice.OwnershipOf(Host);
        Assert.True(owned.Owned && owned.Verified);
        Assert.StartsWith("TEST CA", owned.VerifiedDetail);

        // The revocation is published, but the owner stays verified until the cached list is
        // refreshed.
        Publish(caDir, Revoke(caDir, null, new RevokedSeal { Site = Host, Seq = 1, Reason = "test" }));
        Assert.True(alice.OwnershipOf(Host).Verified);
        await alice.RefreshCaRevocationsAsync(http);
        Assert.Equal("the CA revoked this ownership", alice.OwnershipOf(Host).VerifiedDetail);
        // The CA itself refuses to seal a revoked seq again, with the code "revoked".
        Assert.Equal("revoked", (await Assert.ThrowsAsync<CaRejectedException>(() => alice.SubmitToCaAsync(Host, http))).Code);
    }

    [Fact]
    public async Task OwnerPassphraseBoundAtTheCaIsAskedForInEachSession()
    {
        using var data = new TempDir();
        using var dir = new TempDir();
        var caDir = Path.Combine(dir.Path, "ca");
        using var alice = await Claimant(data.Path);
        await using var ca = await StartCa(caDir, f.ShopSpki);
        PinRoot(alice.Paths, caDir);
        using var http = new HttpClient();

        // Binds the owner passphrase at the CA when it seals.
        await alice.SubmitToCaAsync(Host, http, default, "owner-passphrase");
        Assert.True(alice.HoldsCert(Host));
        alice.Lock();
        alice.Unlock(Pin);
        Assert.True(alice.NeedsOwnerPassphrase(Host));
        // After relocking, the certificate is not held again until the owner passphrase is proved.
        Assert.False(alice.HoldsCert(Host));
        Assert.Throws<ClaimException>(() => alice.ProveOwner(Host, "not-the-passphrase"));
        alice.ProveOwner(Host, "owner-passphrase");
        Assert.True(alice.HoldsCert(Host));
        // The first seal's binding stays: another passphrase cannot take the name over.
        await Assert.ThrowsAsync<ClaimException>(() => alice.SubmitToCaAsync(Host, http, default, "another-passphrase"));
    }

    [Fact]
    public async Task RevocationRefreshKeepsOnlyListsTheRootVouchesFor()
    {
        using var data = new TempDir();
        using var dir = new TempDir();
        var caDir = Path.Combine(dir.Path, "ca");
        var paths = new DataPaths(data.Path);
        await using var ca = await StartCa(caDir, f.ShopSpki);
        PinRoot(paths, caDir);
        using var http = new HttpClient();

        // A seal is added after the issuer signed the list, so its signature no longer covers it.
        // The refresh must then cache nothing.
        var forged = Revoke(caDir, null, new RevokedSeal { Site = Host, Seq = 1 });
        forged.RevokedSeals.Add(new RevokedSeal { Site = "other.example", Seq = 1 });
        Publish(caDir, forged);
        await CaPins.RefreshRevocationsAsync(paths, http, Now);
        Assert.Null(CaPins.CachedRevocations(paths));

        // Issuing key #2 takes over, the root revokes #1, then #2 publishes its own list, which may
        // not name issuing keys: #1 must stay revoked all the same.
        var l = new CaLayout(caDir);
        CaOps.CreateRenewalRequest(caDir, Now);
        CaOps.InstallRenewal(caDir, CaOps.SignRenewal(caDir + "-root", l.PendingRequest, Now), Now);
        RevocationList byRoot;
        using (var rootKey = HybridSigner.LoadFrom(caDir + "-root"))
            byRoot = CaService.RevokeAsRoot(rootKey, null, [1], [], Now);
        Publish(caDir, byRoot);
        await CaPins.RefreshRevocationsAsync(paths, http, Now);
        Assert.True(CaPins.CachedRevocations(paths)!.Revokes(1L));

        // The root's list is passed as the previous list, so the issuer's new list still carries
        // key #1's revocation.
        Publish(caDir, Revoke(caDir, byRoot, new RevokedSeal { Site = Host, Seq = 1 }));
        await CaPins.RefreshRevocationsAsync(paths, http, Now);
        var cached = CaPins.CachedRevocations(paths)!;
        Assert.Equal(("issuer", true, true), (cached.SignedBy, cached.Revokes(Host, 1), cached.Revokes(1L)));
    }

    [Fact]
    public void CaSealsOnlyTheFirstLiveReceiptForANameFromATrustedShop()
    {
        var (ca, root, store) = NewCa();
        var first = Mint(f.Shop, Host, 1);
        var seal = ca.Countersign(first, Now);

        Assert.True(CaTrust.VerifySeal(root, seal, Host, Now, null, 1).Verified);
        // Countersigning the same receipt again returns the very same seal.
        Assert.Same(seal, ca.Countersign(first, Now));
        // A case variant of the sealed name is a conflict and records one alert.
        Assert.Equal("conflict", Refusal(() => ca.Countersign(Mint(f.Shop, "Claimed.Example", 1), Now)));
        Assert.Single(store.Alerts);
        var second = Mint(f.Shop, Host, 2);
        var sealed2 = ca.Countersign(second, Now);
        // Once seq 2 is sealed, seq 1 is stale.
        Assert.Equal("stale", Refusal(() => ca.Countersign(first, Now)));
        // A receipt that expires at the current second counts as expired.
        Assert.Equal("expired", Refusal(() => ca.Countersign(Mint(f.Shop, "other.example", 1, Now.ToUnixTimeSeconds()), Now)));
        // A receipt signed by the unpinned stranger key is refused as bad.
        Assert.Equal("bad-receipt", Refusal(() => ca.Countersign(Mint(f.Stranger, "other.example", 1), Now)));
        // Thirty-one days later the issuer certificate has lapsed, since it was issued for 30
        // days.
        Assert.Equal("issuer-invalid", Refusal(() => ca.Countersign(second, Now.AddDays(31))));

        // The revocation names the site in another case and still matches.
        var revoked = ca.Revoke(null, [new RevokedSeal { Site = "CLAIMED.example", Seq = 2 }], Now);
        Assert.Equal("revoked", Refusal(() => ca.Countersign(second, Now, revoked)));
        Assert.False(CaTrust.VerifySeal(root, sealed2, Host, Now, revoked, 2).Verified);
    }

    [Fact]
    public void LogHeadIsSignedAndAuditCatchesARewrittenEntry()
    {
        var (ca, _, store) = NewCa();
        ca.Countersign(Mint(f.Shop, Host, 1), Now);
        var last = ca.Countersign(Mint(f.Shop, "other.example", 1), Now);

        var head = ca.Head(Now);
        // The log head covers both entries, and its root equals the last seal's tree root.
        Assert.Equal((2, last.TreeRoot), (head.Size, head.Root));
        using (var v = new HybridVerifier(last.Issuer.Key))
            Assert.True(v.Verify("prisara/v1/ca-log-head", CaSeal.HeadPayloadFor(head.Size, head.Root, head.Time), head.Sig));
        Assert.Empty(ca.Audit());

        var rewritten = store.Entries.ToList();
        // The leaf text changes while its old seal is kept, so the audit must report the mismatch.
        rewritten[0] = new LedgerEntry { Site = Host, Seq = 1, LeafText = rewritten[0].LeafText + "|x", Seal = rewritten[0].Seal };
        Assert.NotEmpty(CaService.AuditEntries(rewritten));
    }

    [Fact]
    public async Task CaSetUpIsHealthyAndRenewsItsIssuingKey()
    {
        using var dir = new TempDir();
        var caDir = Path.Combine(dir.Path, "ca");
        var rootDir = Path.Combine(dir.Path, "root");
        var l = new CaLayout(caDir);

        var setup = CaOps.Setup(caDir, new CaConfig(), rootDir, null, f.ShopSpki, Now);
        Assert.Equal((true, 1L), (setup.Complete, setup.IssuerSerial));
        Assert.Equal(HealthLevel.Ok, (await CaOps.HealthAsync(caDir, Now)).Overall);
        // Only on Windows is the issuing key put under machine protection.
        Assert.Equal(OperatingSystem.IsWindows() ? KeyProtection.Machine : KeyProtection.None, CaOps.ProtectIssuerKey(caDir, Now));

        Assert.Equal(2, CaOps.CreateRenewalRequest(caDir, Now).Serial);
        // A pending renewal request lowers health to Warn until it is installed.
        Assert.Equal(HealthLevel.Warn, (await CaOps.HealthAsync(caDir, Now)).Overall);
        CaOps.InstallRenewal(caDir, CaOps.SignRenewal(rootDir, l.PendingRequest, Now), Now);
        var renewed = await CaOps.HealthAsync(caDir, Now);
        Assert.Equal(HealthLevel.Ok, renewed.Overall);
        Assert.StartsWith("#2 ", renewed.Items.Single(i => i.Name == "issuer").Detail);
        Assert.True(File.Exists(Path.Combine(l.Retired, "issuer-cert-1.json")));
        // Maintenance must still succeed with this unreadable retired certificate present.
        File.WriteAllText(Path.Combine(l.Retired, "issuer-cert-1.json"), "{\"serial\":");   // a truncated copy

        // Near the key's end, maintenance renews it unattended with the root on this machine.
        var later = await CaOps.MaintainAsync(caDir, Now.AddDays(75));
        Assert.Equal((HealthLevel.Warn, HealthLevel.Ok, false), (later.Before.Overall, later.After.Overall, later.NeedsHuman));
        // Maintenance renewed the key a second time, to serial 3.
        Assert.StartsWith("#3 ", later.After.Items.Single(i => i.Name == "issuer").Detail);
        Assert.True(File.Exists(l.Status));
    }

    [Fact]
    public void CaOpsRefusesWhatWouldLeaveTheCaBroken()
    {
        using var dir = new TempDir();
        var caDir = Path.Combine(dir.Path, "ca");
        var rootDir = Path.Combine(dir.Path, "root");

        // A renewal window as long as the issuing key's life is refused.
        Assert.Throws<ArgumentException>(() => CaOps.Setup(caDir, new CaConfig { IssuerDays = 30, RenewBeforeDays = 30 }, rootDir, null, null, Now));
        CaOps.Setup(caDir, new CaConfig(), rootDir, null, f.ShopSpki, Now);
        // A CA already set up refuses setup against a different root.
        Assert.Throws<InvalidOperationException>(() => CaOps.Setup(caDir, new CaConfig(), Path.Combine(dir.Path, "other-root"), null, null, Now));
        // A root whose public file was lost keeps its private key.
        var seed = File.ReadAllBytes(Path.Combine(rootDir, "ed25519.seed"));
        File.Delete(Path.Combine(rootDir, "root-public.json"));
        // The public file is gone, so setup is refused and the seed file stays unchanged.
        Assert.Throws<InvalidOperationException>(() => CaOps.Setup(caDir, new CaConfig(), rootDir, null, null, Now));
        Assert.Equal(seed, File.ReadAllBytes(Path.Combine(rootDir, "ed25519.seed")));

        var request = CaOps.CreateRenewalRequest(caDir, Now);
        using var root = HybridSigner.LoadFrom(rootDir);
        using var stranger = HybridSigner.Generate();
        // Two wrong certificates: one issued for another key, one signed by a key other than the
        // root. Installing either must be refused.
        var forOtherKey = CaService.IssueIssuer(root, stranger.Public, request.Name, request.Serial, Now, TimeSpan.FromDays(90));
        var notFromRoot = CaService.IssueIssuer(stranger, request.Key, request.Name, request.Serial, Now, TimeSpan.FromDays(90));
        Assert.Throws<InvalidOperationException>(() => CaOps.InstallRenewal(caDir, forOtherKey, Now));
        Assert.Throws<InvalidOperationException>(() => CaOps.InstallRenewal(caDir, notFromRoot, Now));
    }

    // ---- helpers ---------------------------------------------------------------

    BrowserSession Alice(string dataRoot)
    {
        var session = new BrowserSession(dataRoot, "alice");
        // Copies the fixture's keystore, which opens with Pin.
        File.Copy(f.Keystore, session.Paths.Keystore);
        session.Unlock(Pin);
        return session;
    }

    /// <summary>Alice, unlocked, holding the shop's certificate for <see cref="Host"/>.</summary>
    async Task<BrowserSession> Claimant(string dataRoot, int seq = 1)
    {
        var alice = Alice(dataRoot);
        SiteClaims.PinShopKey(alice.Paths, f.ShopSpki);
        await alice.ImportCertAsync(Host, Mint(f.Shop, Host, seq).ToBytes());
        return alice;
    }

    static OwnershipCert Mint(string shopDir, string site, int seq, long? expires = null)
    {
        var now = Now.ToUnixTimeSeconds();
        var cert = new OwnershipCert
        {
            Site = site, Order = 100 + seq, Seq = seq, PaidAt = now, Expires = expires ?? now + 86_400 * 365,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
        };
        cert.Sig = ShopSigningKey.Sign(shopDir, Encoding.UTF8.GetBytes(cert.Payload()));
        return cert;
    }

    static async Task<WebApplication> StartCa(string caDir, string shopSpki)
    {
        // Port 0 picks a free port, and the static CA address is pointed at this server.
        var app = StandIns.Build(["--ca-dir", caDir, "--ca-shop-key", shopSpki], "http://127.0.0.1:0");
        await app.StartAsync();
        CaPins.BaseUrl = app.Urls.First() + "/ca";
        return app;
    }

    static void PinRoot(DataPaths paths, string caDir)
    {
        var pinned = Path.Combine(paths.Root, "shared", "ca", "root-public.json");
        Directory.CreateDirectory(Path.GetDirectoryName(pinned)!);
        File.Copy(new CaLayout(caDir).RootPublic, pinned);
    }

    /// <summary>An issuer-signed list from the CA's current issuing key, as its operator makes one.</summary>
    RevocationList Revoke(string caDir, RevocationList? previous, params RevokedSeal[] seals)
    {
        var l = new CaLayout(caDir);
        using var key = HybridSigner.LoadFrom(l.IssuerDir);
        // Builds the service from the CA's files on disk, so the list is signed by the current
        // issuing key.
        var ca = new CaService(key, Read<IssuerCertificate>(l.IssuerCert), Read<RegistrySigningKey>(l.RootPublic),
            [f.ShopSpki], new MemoryCaStore());
        return ca.Revoke(previous, seals, Now);
    }

    static void Publish(string caDir, RevocationList list) =>
        File.WriteAllText(new CaLayout(caDir).Revocations, JsonSerializer.Serialize(list, JsonSerializerOptions.Web));

    static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSerializerOptions.Web)!;

    (CaService Ca, RegistrySigningKey Root, MemoryCaStore Store) NewCa()
    {
        using var root = HybridSigner.Generate();
        var key = HybridSigner.Generate();
        // Valid from a minute before Now, so it is already in force at Now.
        var issuer = CaService.IssueIssuer(root, key.Public, "test issuer", 1, Now.AddMinutes(-1), TimeSpan.FromDays(30));
        var store = new MemoryCaStore();
        return (new CaService(key, issuer, root.Public, [f.ShopSpki], store), root.Public, store);
    }

    /// <summary>
    /// Returns the refusal code of the CaRejectedException the call must throw.
    /// </summary>
    static string Refusal(Action countersign) => Assert.Throws<CaRejectedException>(countersign).Code;

    /// <summary>No network: every request fails as an unreachable host does.</summary>
    sealed class Unreachable : HttpMessageHandler
    {
        /// <summary>
        /// Throws as a failed connection does, before any response exists.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("unreachable");
    }
}
