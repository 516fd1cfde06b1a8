using System.Security.Cryptography;
using Prisara.Core.Documents;
using Prisara.Core.Identity;
using Prisara.Core.Markup;
using Prisara.Core.Mesh;
using Prisara.Core.Privacy;
using Prisara.Core.Registry;
using Prisara.Core.Relay;
using Prisara.Core.Stego;
using Prisara.Core.Util;

namespace Prisara.Tests;

/// <summary>The core's public calls that the app does not reach.</summary>
public class CoreCallsTests
{
    /// <summary>
    /// The h1 and the p become the two sealed regions (0 and 1). The "secret" blob is protected,
    /// which the folder publish needs in order to issue an access key.
    /// </summary>
    private const string Site = """
        <kml v="1"><head><title>Field notes</title>
          <meta name="headline" content="Notes from the field"/><meta name="tags" content="notes, field"/></head>
        <body><h1>Day one</h1><p>We walked north.</p><hr/>
          <blob id="diary" mime="text/plain"/><blob id="secret" mime="text/plain" access="protected"/></body></kml>
        """;

    [Fact]
    public void PngCarrierEmbedsAndExtractsUnderItsKeyOnly()
    {
        // 40 × 30 pixels at 3 bytes each is 3,600 bytes of RGB.
        var rgb = RandomNumberGenerator.GetBytes(40 * 30 * 3);
        var png = PngCarrier.Write(40, 30, rgb, new Dictionary<string, string> { ["note"] = "hi" });
        var image = PngCarrier.Read(png);
        Assert.Equal((40, 30, "hi"), (image.Width, image.Height, image.Text["note"]));
        Assert.Equal(rgb, image.Rgb);

        var key = RandomNumberGenerator.GetBytes(32);
        var carrier = PngCarrier.Embed(png, "hidden words"u8.ToArray(), key);
        Assert.Equal("hidden words"u8.ToArray(), PngCarrier.Extract(carrier, key));
        Assert.Equal("hi", PngCarrier.Read(carrier).Text["note"]);

        Assert.Throws<StegoException>(() => PngCarrier.Extract(carrier, RandomNumberGenerator.GetBytes(32)));
        // 500 bytes is more than this 40×30 carrier can hold, so Embed must refuse rather than
        // truncate.
        Assert.Throws<StegoException>(() => PngCarrier.Embed(png, new byte[500], key));
        carrier[40] ^= 1;
        // A single flipped byte must make Read fail instead of returning altered pixels.
        Assert.Throws<StegoException>(() => PngCarrier.Read(carrier));
    }

    [Fact]
    public void StegoCacheOpensOnlyInItsSessionAndRekeysOnLoad()
    {
        using var dir = new TempDir();
        var master = RandomNumberGenerator.GetBytes(32);
        using var session = SessionSecret.Create(master);
        var cache = new StegoCache(new DataPaths(dir.Path).StegoRoot);
        var path = cache.Store(session, new CacheEnvelope { Site = "notes.example", Title = "Notes", Content = "cached page" });

        Assert.Equal("cached page", cache.Read(session, path).Content);
        var before = File.ReadAllBytes(path);
        Assert.Equal("Notes", cache.Load(session, path).Title);
        // Load writes the entry back under fresh keying, so the file bytes change while Read still
        // opens it.
        Assert.NotEqual(before, File.ReadAllBytes(path));
        Assert.Equal("notes.example", cache.Read(session, path).Site);

        // A second session from the same master key is a different session, and it cannot read the
        // entry.
        using var other = SessionSecret.Create(master);
        Assert.Throws<StegoException>(() => cache.Read(other, path));
    }

    [Fact]
    public void MeshLinkHandshakesBothEndsAndRefusesForgedReplayedOrReflectedFrames()
    {
        using var alice = MeshDevice.Create();
        using var bob = MeshDevice.Create();
        using var initiator = MeshLink.Offer(alice, bob, out var offer);
        // expectedPeerId binds the accept to alice's device; a different id is refused further
        // down.
        using var responder = MeshLink.Accept(bob, offer, out var accept, expectedPeerId: alice.DeviceId);
        initiator.Complete(accept, bob.PublicKeySpki);
        Assert.True(initiator.IsEstablished && responder.IsEstablished);

        var hello = initiator.Send("hello bob"u8);
        Assert.Equal("hello bob"u8.ToArray(), responder.Receive(hello));
        Assert.Equal("hi alice"u8.ToArray(), initiator.Receive(responder.Send("hi alice"u8)));

        // Replaying a received frame is refused, and so is a frame fed back to the end that sent
        // it.
        Assert.Throws<MeshException>(() => responder.Receive(hello));
        Assert.Throws<MeshException>(() => responder.Receive(responder.Send("reflected"u8)));
        var forged = initiator.Send("z"u8);
        forged.Ciphertext[0] ^= 1;
        Assert.Throws<MeshException>(() => responder.Receive(forged));

        Assert.Throws<MeshException>(() => MeshLink.Accept(bob, offer, out _, expectedPeerId: bob.DeviceId));
        // The handshake nonce is covered by the offer's signature, so changing it makes Accept
        // fail.
        offer.HandshakeNonce[0] ^= 1;
        Assert.Throws<MeshException>(() => MeshLink.Accept(bob, offer, out _));
        using var again = MeshLink.Offer(alice, bob, out var offer2);
        MeshLink.Accept(bob, offer2, out var accept2).Dispose();
        // Completing with the wrong peer key (alice's own) must fail, as must a tampered accept
        // signature.
        Assert.Throws<MeshException>(() => again.Complete(accept2, alice.PublicKeySpki));
        accept2.Signature[0] ^= 1;
        Assert.Throws<MeshException>(() => again.Complete(accept2, bob.PublicKeySpki));
    }

    [Fact]
    public void SealedPageRevealsRegionsOnlyInItsSession()
    {
        using var session = SessionSecret.Create(RandomNumberGenerator.GetBytes(32));
        using var page = SealedPage.Seal(Kml.Parse(Site, "notes.example"), session);
        Assert.Equal(2, page.RegionCount);
        Assert.DoesNotContain("We walked north.", page.Render());

        Assert.Equal("We walked north.", page.Reveal(1, session));
        Assert.Contains("We walked north.", page.Render());
        // Only region 1 was revealed; region 0 ("Day one") stays sealed.
        Assert.DoesNotContain("Day one", page.Render());

        using var other = SessionSecret.Create(RandomNumberGenerator.GetBytes(32));
        Assert.ThrowsAny<CryptographicException>(() => page.Reveal(0, other));
        page.Regions[0].Ciphertext[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => page.Reveal(0, session));
    }

    [Fact]
    public void KeystrokeShieldRevealsTypedTextIncludingCharactersOutsideTheBmp()
    {
        using var session = SessionSecret.Create(RandomNumberGenerator.GetBytes(32));
        using var shield = new KeystrokeShield(session, "password");
        // The emoji is a surrogate pair. Backspace removes only the '!', and both halves of the
        // pair must survive Reveal.
        shield.Append("pass😀é");
        shield.Append('!');
        shield.Backspace();
        Assert.Equal("pass😀é", new string(shield.Reveal()));
        // The snapshot must not contain the typed bytes in plain form.
        Assert.DoesNotContain("pass"u8.ToArray(), shield.CiphertextSnapshot());

        shield.Cells[0].Ciphertext[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => shield.Reveal());
    }

    [Fact]
    public void DirectFetchDeliversThePublishedDocumentFromItsPinnedRelayKey()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        var master = RandomNumberGenerator.GetBytes(32);
        // The protected attribute is dropped so the document can be published without an access
        // key.
        DocumentStore.PublishMarkup(paths, "notes.example", Site.Replace(" access=\"protected\"", ""), master);
        var record = LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), "notes.example")!;
        var peer = new DirectPeer(record.OriginDeviceId, B64u.Decode(record.DirectPublicKey));
        Assert.True(DeviceRelayKey.TryReadDeviceId(paths, out var deviceId) && deviceId == peer.DeviceId);
        // The device relay key is sealed under the master key, so a different key fails to load
        // it.
        Assert.Throws<InvalidOperationException>(() => DeviceRelayKey.Load(paths, RandomNumberGenerator.GetBytes(32)));

        using var publisher = DirectPublisher.Open(paths, master);
        Assert.Equal(peer.DeviceId, publisher.DeviceId);
        using (var exchange = DirectFetchClient.Begin(peer, "notes.example"))
        {
            var result = exchange.Complete(publisher.Respond(exchange.Request));
            Assert.Equal(record.ContentHash, result.Document.Integrity);
            Assert.Contains("We walked north.", result.Document.Markup);
        }

        using (var exchange = DirectFetchClient.Begin(peer, "notes.example"))
        {
            var response = publisher.Respond(exchange.Request);
            response.Ciphertext[0] ^= 1;
            Assert.Throws<DirectFetchException>(() => exchange.Complete(response));
        }
        using (var exchange = DirectFetchClient.Begin(peer, "notes.example"))
        {
            exchange.Request.Ciphertext[0] ^= 1;
            Assert.Throws<DirectFetchException>(() => publisher.Respond(exchange.Request));
        }
        using var stranger = RSA.Create(2048);
        // A request sealed to a key other than the publisher's cannot be opened by the publisher.
        using (var exchange = DirectFetchClient.Begin(peer with { PublicKeySpki = stranger.ExportSubjectPublicKeyInfo() }, "notes.example"))
            Assert.Throws<DirectFetchException>(() => publisher.Respond(exchange.Request));
    }

    [Fact]
    public void IdentityBundleAddressAndSafetyNumberRoundTrip()
    {
        var a = IdentityBundle.Create(RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(800), "alice");
        var b = IdentityBundle.Create(RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(800), "bob");
        var copy = IdentityBundle.FromCanonicalBytes(a.ToCanonicalBytes());
        Assert.Equal(("alice", a.Address), (copy.Handle, copy.Address));
        Assert.StartsWith("kb1", a.Address);
        // An all-upper-case address decodes like the lower-case one; the check below shows that
        // mixed case does not.
        Assert.True(IdentityAddress.TryDecode(a.Address.ToUpperInvariant(), out var digest, out _));
        Assert.Equal(IdentityAddress.Digest(a.ToCanonicalBytes()), digest);
        // A trailing byte makes the canonical form invalid instead of being ignored.
        Assert.Throws<FormatException>(() => IdentityBundle.FromCanonicalBytes([.. a.ToCanonicalBytes(), 0]));

        var number = SafetyNumber.Compute(a.Address, b.Address, a.KemPublicKey, b.KemPublicKey);
        // The safety number is the same whichever side computes it.
        Assert.Equal(number, SafetyNumber.Compute(b.Address, a.Address, b.KemPublicKey, a.KemPublicKey));
        // Twelve groups of five digits: 60 digits in all.
        Assert.Matches(@"^\d{5}( \d{5}){11}$", number);
        Assert.NotEqual(number, SafetyNumber.Compute(a.Address, b.Address, a.KemPublicKey, RandomNumberGenerator.GetBytes(800)));
    }

    [Fact]
    public void IdentityAddressRefusesBadChecksumsOtherPartsAndForeignStrings()
    {
        var address = IdentityAddress.Encode(new byte[20]);
        // Only the last character changes, so the checksum is the only thing that can catch it.
        var typo = address[..^1] + (address[^1] == 'q' ? 'p' : 'q');
        Assert.False(IdentityAddress.TryDecode(typo, out _, out var error));
        Assert.Contains("checksum", error);
        Assert.False(IdentityAddress.TryDecode("Kb1" + address[3..], out _, out _));
        // BIP-350's own valid bech32m vector decodes, but is not a kb1 address.
        Assert.True(Bech32m.TryDecode("A1LQFN3A", out var hrp, out var data, out _) && hrp == "a" && data.Length == 0);
        Assert.False(IdentityAddress.IsValid("A1LQFN3A"));
        Assert.Throws<ArgumentException>(() => SafetyNumber.Compute(typo, address, [1], [2]));
    }

    [Fact]
    public void ShortCodeCatchesTypingErrors()
    {
        var code = ShortCode.Create();
        Assert.True(ShortCode.TryParse(ShortCode.Format(code), out var parsed, out _) && parsed == code);
        // Pins the check-digit scheme: code 0 formats as "00000098".
        Assert.Equal("00000098", ShortCode.Create(0));
        // Moves the fourth digit up by one, wrapping 9 to 0, so the code always changes.
        var typo = (char)('0' + (code[3] - '0' + 1) % 10);
        Assert.False(ShortCode.TryParse(code[..3] + typo + code[4..], out _, out var error));
        Assert.Contains("check digits", error);
        Assert.False(ShortCode.IsValid(code + "1"));
    }

    [Fact]
    public void MerkleLogProvesInclusionAndConsistencyAndRefusesPaddedProofs()
    {
        // Nine leaves test every size from 1 to 9, including sizes that are not powers of two.
        var leaves = Enumerable.Range(0, 9).Select(i => MerkleLog.LeafHash([(byte)i])).ToList();
        for (var n = 1; n <= leaves.Count; n++)
        {
            var tree = leaves.Take(n).ToList();
            var root = MerkleLog.Root(tree);
            for (var i = 0; i < n; i++)
                Assert.True(MerkleLog.VerifyInclusion(tree[i], i, n, MerkleLog.InclusionProof(tree, i), root));
            for (var m = 1; m < n; m++)
            {
                var proof = MerkleLog.ConsistencyProof(m, tree);
                var oldRoot = MerkleLog.Root(leaves.Take(m).ToList());
                Assert.True(MerkleLog.VerifyConsistency(m, n, oldRoot, root, proof));
                // A proof with an extra entry, or one checked against the wrong old root, must
                // fail.
                Assert.False(MerkleLog.VerifyConsistency(m, n, oldRoot, root, [.. proof, proof[0]]));
                Assert.False(MerkleLog.VerifyConsistency(m, n, root, root, proof));
            }
        }
        var full = MerkleLog.Root(leaves);
        var inclusion = MerkleLog.InclusionProof(leaves, 5);
        // The proof for index 5 must reject the leaf at index 4.
        Assert.False(MerkleLog.VerifyInclusion(leaves[4], 5, 9, inclusion, full));
        Assert.False(MerkleLog.VerifyInclusion(leaves[5], 5, 9, [.. inclusion, inclusion[0]], full));
    }

    [Fact]
    public void PublishFromSiteFolderIssuesTheAccessKeyForProtectedBlobs()
    {
        using var dir = new TempDir();
        // CreateDirectory returns "blobs", and its parent is the site folder that Publish reads.
        var siteDir = Directory.CreateDirectory(System.IO.Path.Combine(dir.Path, "site", "blobs")).Parent!.FullName;
        File.WriteAllText(System.IO.Path.Combine(siteDir, "site.kml"), Site);
        File.WriteAllText(System.IO.Path.Combine(siteDir, "blobs", "diary.txt"), "open diary");
        File.WriteAllText(System.IO.Path.Combine(siteDir, "blobs", "secret.txt"), "the treasure");
        var paths = new DataPaths(dir.Path);
        var master = RandomNumberGenerator.GetBytes(32);

        var doc = DocumentStore.Publish(paths, siteDir, "notes.example", master, accessKey: "ABCDE-FGHJK");
        Assert.Equal("ABCDE-FGHJK", doc.IssuedAccessKey);
        Assert.Equal(("public", "protected"), (doc.Blobs["diary"].Access, doc.Blobs["secret"].Access));
        var loaded = DocumentStore.Load(paths, "notes.example");
        Assert.Equal(doc.Integrity, loaded.Integrity);

        // A space in place of the hyphen is accepted as the same key.
        var protectedKey = DocumentStore.OpenAccessKey(loaded, "ABCDE FGHJK");
        var blob = loaded.Blobs["secret"];
        // The associated data must match the blob's context exactly, site and blob id included.
        var plain = Prisara.Core.Crypto.Aead.Open(protectedKey, blob.Nonce, blob.Ciphertext, Utf8.Bytes("prisara/v1/blob|notes.example|secret"));
        Assert.Equal("the treasure", System.Text.Encoding.UTF8.GetString(plain));
        Assert.True(DocumentStore.BlobPlaintextMatches(loaded, blob, plain));
        Assert.ThrowsAny<CryptographicException>(() => DocumentStore.OpenAccessKey(loaded, "ABCDE-FGHJX"));
    }

    [Fact]
    public void LocalRegistryClosesAndReopensAName()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        var file = new RegistryFile();
        LocalRegistry.Upsert(file, "notes.example", "doc.json");
        LocalRegistry.Save(paths, file);

        // Names are matched without case, so "NOTES.example" closes "notes.example".
        LocalRegistry.Close(paths, "NOTES.example");
        Assert.True(LocalRegistry.IsClosed(LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), "notes.example")!));
        LocalRegistry.ReopenIfClosed(paths, "notes.example");
        Assert.False(LocalRegistry.IsClosed(LocalRegistry.Resolve(LocalRegistry.LoadOrEmpty(paths), "notes.example")!));
        // Closing a name that was never registered throws instead of doing nothing.
        Assert.Throws<KeyNotFoundException>(() => LocalRegistry.Close(paths, "other.example"));
    }

    [Fact]
    public void PageViewRendersSealedBlobsUntilUnlocked()
    {
        var page = Kml.Parse(Site, "notes.example");
        // Unverified and with nothing unlocked, the protected blob renders only as a sealed
        // placeholder.
        var text = page.Render("jttp://notes.example/", verified: false, new HashSet<string>(), new Dictionary<string, string>());
        Assert.Contains("# Day one", text);
        Assert.Contains("[ secret · sealed · text/plain", text);
        Assert.DoesNotContain("the treasure", text);

        text = page.Render("jttp://notes.example/", verified: true, new HashSet<string> { "secret" }, new Dictionary<string, string> { ["secret"] = "the treasure" });
        Assert.Contains("[ secret · UNLOCKED · text/plain ]", text);
        Assert.Contains("    the treasure", text);
        Assert.Contains("name: verified", text);
    }
}
