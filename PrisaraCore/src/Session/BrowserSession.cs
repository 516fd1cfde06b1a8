using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Prisara.Core.Ads;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Games;
using Prisara.Core.Markup;
using Prisara.Core.Names;
using Prisara.Core.Ownership;
using Prisara.Core.Privacy;
using Prisara.Core.Registry;
using Prisara.Core.Relay;
using Prisara.Core.Trust;
using Prisara.Core.Util;

namespace Prisara.Core.Session;

/// <summary>
/// One browsing session: unlock the keystore, then open <c>jttp://name/</c>.
///
/// The name resolves through a sealed query to the local registry server over a
/// per-lookup session. The article comes from its origin device over a direct
/// fetch exchange when the record names one, otherwise from the local document
/// store, and is authenticated against the content hash in the registry record.
/// </summary>
public sealed class BrowserSession : IDisposable
{
    byte[]? _master;
    SessionSecret? _session;
    byte[]? _docKey;
    byte[]? _protectedKey;
    SealedDocument? _document;
    JttpUrl? _current;

    public BrowserSession(string dataRoot, string profileId = "local")
    {
        Paths = new DataPaths(dataRoot, profileId);
        Paths.Ensure();
    }

    public DataPaths Paths { get; }
    public SealedDocument? Document => _document;
    public JttpUrl? Current => _current;
    public bool IsUnlocked => _session?.IsAlive == true;
    public string? SessionId => _session?.IdHex;
    /// <summary>How the current document arrived.</summary>
    public string? LastTransport { get; private set; }
    public string? LastTransportFingerprint { get; private set; }

    /// <summary>The current session's keys.</summary>
    /// <exception cref="InvalidOperationException">Locked.</exception>
    public SessionSecret SessionSecret => _session
        ?? throw new InvalidOperationException("The session is locked.");

    /// <summary>The session's public exchange key, in SPKI form.</summary>
    /// <exception cref="InvalidOperationException">Locked.</exception>
    public byte[] SessionPublicKeySpki => SessionSecret.SessionPublicKeySpki;

    /// <summary>Whether this data root has a keystore profile at all, so a shell
    /// can distinguish "no profile yet" from "locked".</summary>
    public bool HasProfile => Keystore.Exists(Paths);

    /// <summary>
    /// Bind bytes to this session's profile master so they can only be read back
    /// while the master is in memory. The master itself never leaves this object.
    /// </summary>
    /// <exception cref="InvalidOperationException">Locked.</exception>
    public byte[] ProtectProfileData(string purpose, ReadOnlySpan<byte> plaintext)
    {
        if (_master is null)
            throw new InvalidOperationException("Unlock the profile before accessing private data.");
        return ProfileDataCipher.Protect(_master, purpose, plaintext);
    }

    /// <summary>Inverse of <see cref="ProtectProfileData"/> for the same unlocked profile.</summary>
    /// <exception cref="InvalidOperationException">Locked.</exception>
    public byte[] OpenProfileData(string purpose, ReadOnlySpan<byte> envelopeBytes)
    {
        if (_master is null)
            throw new InvalidOperationException("Unlock the profile before accessing private data.");
        return ProfileDataCipher.Open(_master, purpose, envelopeBytes);
    }

    public void CreateProfile(string pin)
    {
        if (HasProfile) throw new InvalidOperationException("A profile already exists.");
        Keystore.Create(Paths, pin);
    }

    public void Unlock(string pin)
    {
        // Already unlocked means the pin is not checked again and the existing master and session
        // stay.
        if (IsUnlocked) return;
        _master = Keystore.Unlock(Paths, pin);
        _session = SessionSecret.Create(_master);
    }

    /// <returns>The page view.</returns>
    public PageView Open(string address, string? pin = null)
    {
        if (!JttpUrl.TryParse(address, out var url, out var error))
            throw new ArgumentException(error ?? "Invalid jttp address.", nameof(address));
        // A supplied pin unlocks before the lookup. Without one, a locked session still opens
        // documents but cannot take the direct-fetch path.
        if (pin is not null) Unlock(pin);

        var lookup = Lookup(url.Host).Response;
        if (!lookup.Found) throw new SiteNotFoundException(url.Host);
        if (string.Equals(lookup.Status, "closed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"jttp://{url.Host}/ was closed by its owner.");

        // Content validation is the browser-side half. Establishing the trusted
        // [acct-name, content-hash] link is the receipt/registry owner's job; this
        // check prevents switching articles once that link exists.
        var document = LoadPackage(lookup, url.Host, out var transport, out var fingerprint);
        // The hash is checked before anything is assigned, so a package that fails integrity
        // throws and leaves the previous document, keys and URL in place.
        VerifyContentHash(url.Host, lookup.ContentHash, document.Integrity);

        _document = document;
        // Drop anything derived from the previous document.
        if (_docKey is not null) CryptographicOperations.ZeroMemory(_docKey);
        _docKey = null;
        if (_protectedKey is not null) CryptographicOperations.ZeroMemory(_protectedKey);
        _protectedKey = null;
        _current = url;
        LastTransport = transport;
        LastTransportFingerprint = fingerprint;

        var page = Kml.Parse(_document.Markup, url.Host);

        Kml.Enrich(page, _document);
        return page;
    }

    SealedDocument LoadPackage(LookupResponse lookup, string host, out string transport, out string fingerprint)
    {
        // Direct fetch needs the master to open the publisher, a record naming both an origin
        // device and its direct key, and an origin that is not a sibling profile on this device.
        // Anything else reads the local store.
        var originIsOtherProfile = OriginIsAnotherLocalProfile(lookup.OriginDeviceId);
        if (_master is not null && !originIsOtherProfile
            && !string.IsNullOrEmpty(lookup.OriginDeviceId) && !string.IsNullOrEmpty(lookup.DirectPublicKey))
        {
            try
            {
                using var publisher = DirectPublisher.Open(Paths, _master);
                using var exchange = DirectFetchClient.Begin(
                    new DirectPeer(lookup.OriginDeviceId, B64u.Decode(lookup.DirectPublicKey)), host);
                var response = publisher.Respond(exchange.Request);
                var result = exchange.Complete(response);
                transport = result.Transport;
                fingerprint = result.Fingerprint;
                return result.Document;
            }
            catch (Exception ex)
            {
                // Every failure of the direct path surfaces as DirectFetchException, with the
                // cause kept as the inner exception. There is no fallback to the local store once
                // the direct path was chosen.
                throw new DirectFetchException(
                    "The origin device did not deliver the article over the direct tunnel.", ex);
            }
        }

        transport = originIsOtherProfile
            ? "local sealed package · origin is another profile on this device"
            : "local sealed package";
        // A locally loaded package has no transport fingerprint; callers get an empty string,
        // never null.
        fingerprint = "";
        return DocumentStore.Load(Paths, host);
    }

    bool OriginIsAnotherLocalProfile(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return false;
        foreach (var profile in ProfileCatalog.List(Paths.Root))
        {
            // The current profile is skipped, so a record naming this profile's own device id does
            // not count as another profile.
            if (!string.Equals(profile, Paths.ProfileId, StringComparison.OrdinalIgnoreCase)
                && DeviceRelayKey.TryReadDeviceId(new DataPaths(Paths.Root, profile), out var id)
                && string.Equals(id, deviceId, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    void VerifyContentHash(string host, string? expected, string actual)
    {
        // A record with no published hash is not checked at all, so any package is accepted for
        // it.
        if (string.IsNullOrEmpty(expected)) return;
        // Start empty so that hex that fails to parse falls through to the 32-byte length test and
        // counts as a mismatch rather than escaping as a FormatException.
        byte[] want = [];
        byte[] got = [];
        try
        {
            want = Convert.FromHexString(expected);
            got = Convert.FromHexString(actual);
        }
        catch (FormatException) { }
        // Only two well-formed 32-byte digests can pass, i.e. 64 hex characters each. Any other
        // length, including an empty actual hash, is a mismatch. FixedTimeEquals keeps the compare
        // time independent of where the bytes differ.
        if (want.Length == 32 && got.Length == 32 && CryptographicOperations.FixedTimeEquals(want, got))
            return;
        // The mismatch is recorded in the local registry before throwing, and the running count
        // travels in the exception.
        var mismatches = LocalRegistry.NoteContentMismatch(Paths, host);
        throw new ContentIntegrityException(host, expected, actual, mismatches);
    }

    // ---- PFS lookup ---------------------------------------------------------
    //
    // The registry record sits in the data directory on this device and gets to
    // the screen through a sealed query/response over a per-lookup session.

    /// <summary>Find a name on this device.</summary>
    public PfsLookupResult Lookup(string host)
    {
        using var server = new PfsRegistryServer(LocalRegistry.LoadOrEmpty(Paths));
        using var client = new PfsLookupClient();

        var clientKey = client.ClientPublicKeySpki;
        var hello     = server.Initiate(clientKey);
        client.Establish(hello);
        var fingerprint = client.KeyFingerprint();

        var query    = client.Query(host);
        var response = server.HandleQuery(hello.SessionId, query);

        // Parse while the client still holds the session.
        var lookup = client.ReadResponse(response);
        // The session is invalidated only after ReadResponse, because the client must still hold
        // the session keys to open the response. Each lookup uses one session, once.
        server.Invalidate(hello.SessionId);

        // Besides the record, the result carries the session id, key, salt and message sizes, and
        // the client's key fingerprint.
        return new PfsLookupResult(
            lookup, hello.SessionId,
            clientKey.Length, hello.ServerPublicKeySpki.Length, hello.Salt.Length,
            query.Nonce.Length + query.Ciphertext.Length,
            response.Nonce.Length + response.Ciphertext.Length,
            fingerprint);
    }

    /// <summary>Search the articles on this device.</summary>
    public SearchResult Search(string query)
    {
        using var server = new PfsRegistryServer(LocalRegistry.LoadOrEmpty(Paths));
        using var client = new PfsLookupClient();
        var hello = server.Initiate(client.ClientPublicKeySpki);
        client.Establish(hello);
        var q   = client.Search(query);
        var rsp = server.HandleQuery(hello.SessionId, q);
        var result = client.ReadSearch(rsp);
        server.Invalidate(hello.SessionId);
        return result;
    }

    // ---- Publishing ---------------------------------------------------------

    /// <summary>
    /// Build a site from a draft, publish it to this profile's local store and
    /// open it.
    /// </summary>
    public PageView CreateSite(StoryDraft draft)
    {
        if (_master is null)
            throw new InvalidOperationException("Unlock the profile before publishing.");

        // Trimmed and lower-cased so that claim checks, certificate lookup and the opened URL all
        // use the same spelling, e.g. " Foo " becomes "foo".
        var host = draft.Host.Trim().ToLowerInvariant();

        // The claim check runs before anything is written, so a name this profile may not publish
        // is refused with nothing stored.
        SiteClaims.EnsureMayPublish(Paths, host, HoldsCert(host));

        SiteComposer.Publish(Paths, draft, _master, HeldCert(host)?.Seal);
        return Open($"jttp://{host}/");
    }

    // ---- Ads ----------------------------------------------------------------

    public IReadOnlyList<NicklesPublisher> NicklesPublishers() =>
        Nickles.Publishers(Paths, _master ?? throw new InvalidOperationException("Unlock the profile first."));

    public NicklesPublisher CreateNicklesPublisher(string site, string space)
    {
        if (_master is null) throw new InvalidOperationException("Unlock the profile before minting a publisher.");
        return Nickles.CreatePublisher(Paths, _master, site, space);
    }

    /// <summary>The ad this profile shows in a publisher's placement.</summary>
    public NicklesSlot NicklesSlot(NicklesPlacement placement)
    {
        if (_master is null) throw new InvalidOperationException("Unlock the profile before serving an ad.");
        return Nickles.ResolveSlot(Paths, _master, placement);
    }

    /// <summary>The ad network's own home slot.</summary>
    public NicklesSlot NicklesHomeSlot()
    {
        if (_master is null) throw new InvalidOperationException("Unlock the profile before serving an ad.");
        return Nickles.ResolveHomeSlot(_master);
    }

    // ---- Reading ------------------------------------------------------------

    /// <summary>Decrypt a text blob referenced from the open document.</summary>
    public string UnlockBlob(string blobId, string? pin = null, string? accessKey = null)
    {
        var bytes = UnlockBlobBytes(blobId, pin, accessKey);
        try
        {
            var text = Encoding.UTF8.GetString(bytes);
            // Bytes that are not valid UTF-8 decode to U+FFFD, which is taken as a sign of binary
            // content. A text blob that really contains U+FFFD is refused the same way.
            if (text.Contains('\uFFFD'))
                throw new InvalidOperationException("Binary blob; use UnlockBlobBytes for images.");
            return text;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Decrypt a blob to raw bytes, e.g. an image.</summary>
    public byte[] UnlockBlobBytes(string blobId, string? pin = null, string? accessKey = null)
    {
        if (!IsUnlocked)
        {
            if (pin is null) throw new InvalidOperationException("The session is locked. Supply the user key.");
            Unlock(pin);
        }
        var doc = _document ?? throw new InvalidOperationException("Open a document first.");
        if (!doc.Blobs.TryGetValue(blobId, out var sealed_))
            throw new KeyNotFoundException($"Blob '{blobId}' is not part of this document.");

        byte[] key;
        // The protected access key is opened once and reused for every protected blob of this
        // document until the next Open or Lock. A later accessKey argument is ignored while it is
        // cached.
        if (sealed_.Access == "protected")
        {
            if (_protectedKey is null)
            {
                // A protected blob with no cached key and no access key raises
                // AccessKeyRequiredException, so a shell can prompt for the key.
                if (string.IsNullOrWhiteSpace(accessKey))
                    throw new AccessKeyRequiredException(doc.Site);
                _protectedKey = DocumentStore.OpenAccessKey(doc, accessKey);
            }
            key = _protectedKey;
        }
        else key = _docKey ?? (_docKey = PublicKeyOf(doc));

        // The associated data binds the ciphertext to its site and blob id. A blob copied under
        // another id or into another site's package fails authentication.
        var aad = Encoding.UTF8.GetBytes($"prisara/v1/blob|{doc.Site}|{blobId}");
        byte[] plain;
        try { plain = Aead.Open(key, sealed_.Nonce, sealed_.Ciphertext, aad); }
        catch (CryptographicException) { throw new CryptographicException("The blob failed authentication (wrong key, wrong session, or tampered)."); }

        // The ciphertext was authenticated under the site's key; the published hash
        // says which plaintext that key is meant to hide, so a key that is genuine
        // but does not belong to these bytes is still not accepted.
        if (!DocumentStore.BlobPlaintextMatches(doc, sealed_, plain))
        {
            CryptographicOperations.ZeroMemory(plain);
            throw new CryptographicException("The blob does not match the content hash the registry published.");
        }
        return plain;
    }

    /// <summary>The resource budget for a site, derived from whether it holds a title.</summary>
    public GameLimits GameLimitsFor(string host) =>
        SiteClaims.ActiveTitle(Paths, host) is not null
            ? GameLimits.Claimed
            : GameLimits.Unclaimed;

    /// <summary>
    /// Instantiate a WebAssembly blob of the open document as a running game, with
    /// this session's save for it already restored.
    /// </summary>
    /// <exception cref="GameRejectedException">Not WebAssembly, or rejected
    /// on load.</exception>
    public WasmGame LoadGame(string blobId, string? accessKey = null)
    {
        var doc = _document ?? throw new InvalidOperationException("Open a document first.");
        if (!doc.Blobs.TryGetValue(blobId, out var sealed_))
            throw new KeyNotFoundException($"Blob '{blobId}' is not part of this document.");
        if (sealed_.Mime != "application/wasm")
            throw new GameRejectedException($"Blob '{blobId}' is {sealed_.Mime}, not a WebAssembly game.");

        // No pin is passed, so a locked session makes this throw instead of prompting.
        var module = UnlockBlobBytes(blobId, accessKey: accessKey);
        try
        {
            // Limits come from whether the site holds a title. A claimed site runs under
            // GameLimits.Claimed, any other under Unclaimed.
            var game = WasmGame.Load(module, GameLimitsFor(doc.Site));
            try
            {
                // If the save cannot be restored, the loaded game is disposed before the exception
                // propagates, so the caller never receives a half-initialised game.
                game.RestoreSave(LoadGameSave(doc.Site, blobId));
                return game;
            }
            catch { game.Dispose(); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(module); }
    }

    /// <summary>A game from the local library, run under the unclaimed limits.</summary>
    /// <exception cref="GameRejectedException">Rejected on load.</exception>
    public WasmGame LoadLibraryGame(GameEntry entry)
    {
        var game = WasmGame.Load(GameLibrary.ReadModule(entry), GameLimits.Unclaimed);
        try
        {
            // Library games save under the fixed LibrarySite namespace, keyed by entry id instead
            // of blob id.
            game.RestoreSave(LoadGameSave(LibrarySite, entry.Id));
            return game;
        }
        catch { game.Dispose(); throw; }
    }

    /// <summary>The save namespace for <see cref="LoadLibraryGame"/>, which has
    /// no site.</summary>
    public const string LibrarySite = "games";

    /// <summary>
    /// At most 64 saved games, each value at most 4096 bytes.
    /// </summary>
    const int MaxGameDataItems = 64, MaxGameDataValueBytes = 4096;

    string GameSavesPath => Path.Combine(Paths.ProfileRoot, "private", "game-saves.kpf");

    Dictionary<string, byte[]> LoadGameSaves()
    {
        // No file yet means no saves. Once the file exists, reading it requires the profile to be
        // unlocked.
        if (!File.Exists(GameSavesPath)) return new(StringComparer.Ordinal);
        var bytes = OpenProfileData("game-saves", File.ReadAllBytes(GameSavesPath));
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, byte[]>>(bytes)
                ?? new(StringComparer.Ordinal);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>The stored save for a game, or empty when there is none.</summary>
    public byte[] LoadGameSave(string site, string blobId) =>
        LoadGameSaves().TryGetValue(site + "|" + blobId, out var d) ? d : [];

    /// <summary>Keep one game's data so it survives the tab closing. Bounded, and
    /// sealed to the profile like every other private file.</summary>
    public void SaveGameData(string site, string blobId, byte[] data)
    {
        // Oversized data is silently truncated, not refused. For example, 5000 bytes keep the
        // first 4096.
        if (data.Length > MaxGameDataValueBytes)
            data = data[..MaxGameDataValueBytes];
        // All games share one file, so cap its entries: without that the file read
        // at every game load could grow without bound.
        var all = LoadGameSaves();
        var key = site + "|" + blobId;
        // Empty data deletes the entry. A new key arriving when 64 entries already exist is
        // dropped without error, while existing keys can still be overwritten.
        if (data.Length == 0) all.Remove(key);
        else if (!all.ContainsKey(key) && all.Count >= MaxGameDataItems) return;
        else all[key] = data;
        var json = JsonSerializer.SerializeToUtf8Bytes(all);
        Directory.CreateDirectory(Path.GetDirectoryName(GameSavesPath)!);
        // The whole file is rewritten on every save and sealed to the profile under the
        // "game-saves" purpose.
        File.WriteAllBytes(GameSavesPath, ProtectProfileData("game-saves", json));
        CryptographicOperations.ZeroMemory(json);
    }

    /// <summary>
    /// The site's document key. A package without a public key carries the site key
    /// wrapped with the profile master; open that one and publish it on the spot.
    /// </summary>
    byte[] PublicKeyOf(SealedDocument doc)
    {
        // Packages that already carry a public key are read without the master.
        if (DocumentStore.PublicKeyOf(doc) is { } key) return key;
        if (_master is null) throw new InvalidOperationException("The session is locked.");
        var aadDoc = Encoding.UTF8.GetBytes($"prisara/v1/doc-key|{doc.Site}");
        byte[] siteKey;
        // The site key is opened with the profile master, and the associated data binds it to this
        // site, so only the authoring profile succeeds.
        try { siteKey = Aead.Open(_master, doc.DocKey.Nonce, doc.DocKey.Ciphertext, aadDoc); }
        catch (CryptographicException)
        {
            throw new CryptographicException(
                $"jttp://{doc.Site}/ is an older package that only its author's profile can open. "
                + "Open it once from the profile that created it and it becomes readable by everyone.");
        }
        // Writing the site key into the package makes later opens, from any profile, take the
        // first branch.
        DocumentStore.OpenToPublic(Paths, doc, siteKey);
        return siteKey;
    }

    public void Lock()
    {
        // Owner proofs are forgotten first, so a later unlock must ask for owner passphrases
        // again.
        _ownerProven.Clear();           // the next visit asks again
        _session?.Dispose(); _session = null;
        // Only the wipe is conditional; the field is set to null either way. The same holds for
        // the two key fields below.
        if (_master is not null) CryptographicOperations.ZeroMemory(_master); _master = null;
        if (_docKey is not null)  CryptographicOperations.ZeroMemory(_docKey);  _docKey  = null;
        if (_protectedKey is not null) CryptographicOperations.ZeroMemory(_protectedKey); _protectedKey = null;
    }

    public void Dispose() => Lock();

    // ------------------------------------------------------------------------

    /// <summary>
    /// Convenience for a shell that wants to place a veil over typed text: feed
    /// text in, get the revealed text back.
    /// </summary>
    public static string ShieldRoundTrip(SessionSecret session, string fieldId, string text)
    {
        using var shield = new KeystrokeShield(session, fieldId);
        shield.Append(text);
        var revealed = shield.Reveal();
        // The revealed characters are cleared once copied into the returned string.
        try { return new string(revealed); }
        finally { Array.Clear(revealed); }
    }

    /// <summary>
    /// Sites for which this session has already proven the owner passphrase.
    /// Cleared on lock.
    /// </summary>
    readonly HashSet<string> _ownerProven = new(StringComparer.OrdinalIgnoreCase);

    // ---- The ownership seal (CA) ---------------------------------------------

    /// <summary>
    /// Is <c>host</c>'s name verified in the local registry?
    /// </summary>
    public bool IsNameVerified(string host)
    {
        var reg = LocalRegistry.LoadOrEmpty(Paths);
        var record = LocalRegistry.Resolve(reg, host);
        return record is not null && LocalRegistry.IsVerified(record);
    }

    /// <summary>
    /// Ownership as this browser sees it: the local title record, plus whether
    /// the CA sealed THIS title at THIS sequence.
    /// </summary>
    public OwnershipStatus OwnershipOf(string host)
    {
        var core = OwnershipCore(host);
        var check = OwnershipVerification(host);
        return core with { Verified = check.Verified, VerifiedDetail = check.Reason };
    }

    public SealCheck OwnershipVerification(string host)
    {
        host = host.ToLowerInvariant();
        // The seal of the open document is preferred when it is for this host; otherwise the held
        // certificate's seal is used.
        var seal = (_document is { } doc && string.Equals(doc.Site, host, StringComparison.OrdinalIgnoreCase)
                ? doc.Seal : null)
            ?? HeldCert(host)?.Seal;
        if (seal is null) return SealCheck.No("not sealed by the CA");

        var root = CaPins.Root(Paths);
        if (root is null) return SealCheck.No("this build has no CA root to check against");

        // The record in hand decides which title a seal must speak for; without it
        // any sealed title would answer, and a superseded one would look current.
        var title = SiteClaims.ActiveTitle(Paths, host);
        // When no title is active, the expected sequence is null, and VerifySeal decides what that
        // means.
        var check = CaTrust.VerifySeal(root, seal, host, DateTimeOffset.UtcNow,
                                       CaPins.CachedRevocations(Paths), title?.Seq);
        // Under the test root, say so rather than let a green ✓ pass for the real one.
        if (check.Verified && CaPins.TestRootInUse)
            return new SealCheck(true, "TEST CA: sealed by a throwaway test CA, not the real Prisara CA");
        return check;
    }

    /// <summary>Fetch the CA's revocation notice, if there is one. Soft-failing.</summary>
    public async Task RefreshCaRevocationsAsync(
        HttpClient? http = null, CancellationToken ct = default)
    {
        // Only a client created here is disposed. A caller's client stays open.
        var own = http is null;
        http ??= CaPins.NewClient(TimeSpan.FromSeconds(15));
        try { await CaPins.RefreshRevocationsAsync(Paths, http, DateTimeOffset.UtcNow, ct); }
        catch (Exception ex) when (ex is
            HttpRequestException
            or TaskCanceledException or JsonException) { }
        finally
        {
            if (own) http.Dispose();
        }
    }

    /// <summary>
    /// Hand this site's certificate to the CA for its countersignature, check the
    /// seal, and keep it with the certificate and the document.
    /// </summary>
    public async Task<SealCheck> SubmitToCaAsync(
        string host, HttpClient? http = null, CancellationToken ct = default,
        // Optional: binds the name to an owner passphrase, unless the shop already
        // bound the certificate.
        string? ownerPassphrase = null)
    {
        host = host.ToLowerInvariant();
        var cert = HeldCert(host)
            ?? throw new ClaimException($"Import the ownership certificate for jttp://{host}/ first; " +
                                        "the CA seals receipts, not names.");

        // Stamp the binding into what the CA is asked to seal.
        if (!string.IsNullOrEmpty(ownerPassphrase) && !cert.IsShopBound)
        {
            // The binding is tied to the token's SHA-256 as lowercase hex, along with the host and
            // sequence, so it cannot be moved to another title.
            var tokenHash = Convert.ToHexString(SHA256.HashData(Utf8.Bytes(cert.Token))).ToLowerInvariant();
            (cert.OwnerSalt, cert.OwnerBinding) =
                OwnerBinding.Create(ownerPassphrase, host, cert.Seq, tokenHash);
        }

        var root = CaPins.Root(Paths)
            ?? throw new ClaimException("This build has no CA root, so it cannot check the CA's answer.");

        var own = http is null;
        http ??= CaPins.NewClient();
        try
        {
            // Refresh the revocation notice first, so the seal is checked against it.
            await CaPins.RefreshRevocationsAsync(Paths, http, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            var seal = await CaClient.CountersignAsync(http, CaPins.CaUrl(), cert, ct);

            // Check it before trusting it or showing it to anyone. A genuine seal
            // over a *different* binding is still not this owner's name.
            var check = CaTrust.VerifySeal(root, seal, host, DateTimeOffset.UtcNow,
                                           CaPins.CachedRevocations(Paths), cert.Seq);
            if (!check.Verified)
                throw new ClaimException($"The CA's answer did not verify, so it was discarded: {check.Reason}");
            // A seal that verifies but does not carry this passphrase's binding is refused,
            // because the name is then bound to something else.
            if (!string.IsNullOrEmpty(ownerPassphrase) && !OwnerBinding.Verify(seal, ownerPassphrase))
                throw new ClaimException(
                    "This name was already sealed without your passphrase (or with another one), so " +
                    "it cannot be bound now.");
            // A throwaway certificate holding only the returned seal asks whether the seal itself
            // carries an owner binding.
            if (cert.IsShopBound && !OwnerBinding.IsBound(new OwnershipCert { Seal = seal }))
                throw new ClaimException(
                    "The CA sealed this receipt without the owner binding the shop signed. " +
                    "It was discarded.");

            // Nothing is stored until every check above has passed.
            cert.Seal = seal;
            // The binding now travels in the seal; clear the request-side fields.
            (cert.OwnerSalt, cert.OwnerBinding, cert.OwnerKdf) = (null, null, null);
            // Entering the passphrase here counts as proving it for this session.
            if (seal.OwnerBinding.Length > 0 && !string.IsNullOrEmpty(ownerPassphrase))
                _ownerProven.Add(host);
            // SaveCert replaces this site's entries with the same or a lower sequence.
            SaveCert(cert);

            // Persist the seal next to the document, so the ✓ survives a restart,
            // and update the document in hand.
            DocumentStore.AttachSeal(Paths, host, seal);
            if (_document is { } d && string.Equals(d.Site, host, StringComparison.OrdinalIgnoreCase))
                d.Seal = seal;
            return check;
        }
        catch (HttpRequestException ex)
        {
            throw new ClaimException($"Could not reach the CA: {ex.Message}");
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    /// <summary>
    /// The owner's badge for a name, as this browser sees it from its local records.
    /// Owned means a current paid title with an active badge; no network call is needed.
    /// </summary>
    OwnershipStatus OwnershipCore(string host)
    {
        var reg = LocalRegistry.LoadOrEmpty(Paths);
        var rec = LocalRegistry.Resolve(reg, host);
        if (rec is null || !LocalRegistry.IsOwned(rec))
            return new(false, null, null, "no paid title", false);

        var tr = OwnershipAuthority.LoadTitle(Paths, host);
        // The title record must name the same badge as the registry record; otherwise the badge
        // counts as missing.
        if (tr is null || tr.BadgeId != rec.BadgeId)
            return new(false, rec.OwnerId, null, "badge record missing", false);
        if (tr.Status is "closed" or "transferred")
            return new(false, tr.OwnerId, null, tr.Status, false);
        // An expiry that cannot be parsed is treated as not lapsed.
        if (DateTimeOffset.TryParse(tr.ExpiresUtc, out var exp) && exp < DateTimeOffset.UtcNow)
            return new(false, tr.OwnerId, tr.BadgeId, "title lapsed (renew at title-renewals.example)", false);

        return new(true, tr.OwnerId, tr.BadgeId, "badge active", false);
    }

    /// <summary>The shop's claim link for a name.</summary>
    public string ClaimShopLink(string host) =>
        SiteClaims.ClaimLink(SiteClaims.ShopUrl(), host.ToLowerInvariant());

    // ---- Deeds --------------------------------------------------------------
    // A paid claim yields a certificate; the profile holding it may publish that
    // title.

    string CertsPath => Path.Combine(Paths.ProfileRoot, "private", "certs.kpf");

    List<OwnershipCert> LoadCerts()
    {
        if (!File.Exists(CertsPath)) return [];
        var bytes = OpenProfileData("ownership-certs", File.ReadAllBytes(CertsPath));
        try { return JsonSerializer.Deserialize<List<OwnershipCert>>(bytes) ?? []; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    void SaveCert(OwnershipCert cert)
    {
        var all = LoadCerts();
        // Same-or-older entries for the site are removed, so re-saving replaces them. Entries with
        // a newer sequence survive, and the site match here is case-sensitive.
        all.RemoveAll(c => c.Site == cert.Site && c.Seq <= cert.Seq);
        all.Add(cert);
        var json = JsonSerializer.SerializeToUtf8Bytes(all);
        Directory.CreateDirectory(Path.GetDirectoryName(CertsPath)!);
        File.WriteAllBytes(CertsPath, ProtectProfileData("ownership-certs", json));
        CryptographicOperations.ZeroMemory(json);
    }

    OwnershipCert? HeldCert(string host)
    {
        // While locked, no certificate is visible, so every owner check answers false.
        if (!IsUnlocked) return null;
        var title = SiteClaims.ActiveTitle(Paths, host);
        if (title is null) return null;                 // nothing replicated: not this site's owner
        // Only a certificate for the title's current sequence that has not expired counts. One
        // left from an earlier title does not.
        return LoadCerts().FirstOrDefault(c =>
            string.Equals(c.Site, host, StringComparison.OrdinalIgnoreCase)
            && c.Seq == title.Seq && !c.IsExpired);
    }

    /// <summary>Whether this profile can publish for the name's current title.</summary>
    public bool HoldsCert(string host)
    {
        // A bound title needs the passphrase proven in THIS session too: likely being
        // the profile that claimed it is not proof of being its owner.
        var c = HeldCert(host);
        // An unbound certificate is enough on its own. A bound one also needs ProveOwner, or a CA
        // submission with the passphrase, in this session.
        return c is not null && (!OwnerBinding.IsBound(c) || _ownerProven.Contains(host));
    }

    /// <summary>Whether the name is bound and this session has not proven the
    /// passphrase yet, which is what decides ASKING rather than failing.</summary>
    public bool NeedsOwnerPassphrase(string host)
    {
        var c = HeldCert(host);
        return c is not null && OwnerBinding.IsBound(c) && !_ownerProven.Contains(host);
    }

    /// <summary>Prove the owner passphrase for a bound name, once per session.</summary>
    /// <exception cref="ClaimException">Wrong.</exception>
    public void ProveOwner(string host, string passphrase)
    {
        host = host.ToLowerInvariant();
        var c = HeldCert(host)
            ?? throw new ClaimException($"This profile holds no certificate for jttp://{host}/.");
        // An unbound certificate needs no proof, so a passphrase given for it is not checked.
        if (!OwnerBinding.IsBound(c)) return;
        if (!OwnerBinding.Verify(c, passphrase))
            throw new ClaimException("That is not the owner passphrase for this name.");
        _ownerProven.Add(host);
    }

    /// <summary>
    /// Whether this profile holds a certificate for the name's current title,
    /// proven or not.
    /// </summary>
    public bool HoldsCertFile(string host) => HeldCert(host) is not null;

    /// <summary>
    /// Whether the name has an active title, and whether this profile may edit it:
    /// an untitled name is editable, a titled one only by the profile holding it.
    /// </summary>
    public (bool IsOwner, bool Editable) EditAccess(string host) =>
        SiteClaims.ActiveTitle(Paths, host) is null
            ? (false, true)
            : (true, HoldsCert(host));

    /// <summary>Re-export a held certificate, e.g. to carry it to another device.</summary>
    /// <exception cref="ClaimException">No certificate is held for the name.</exception>
    public byte[] ExportCert(string host, string passphrase) =>
        SealedCert.Seal(HeldCert(host) ?? throw new ClaimException(
            $"This profile holds no certificate for jttp://{host}/."), passphrase);

    public async Task<OwnershipCert> ImportCertAsync(string host, byte[] file,
        HttpClient? http = null, CancellationToken ct = default,
        string? passphrase = null)
    {
        if (!IsUnlocked) throw new InvalidOperationException("Unlock the profile first.");
        host = host.ToLowerInvariant();

        // A sealed export is opened with its passphrase before anything reads it.
        if (SealedCert.IsSealed(file))
            file = SealedCert.Open(file, passphrase ?? "");
        var cert = OwnershipCert.Parse(file);
        if (!string.Equals(cert.Site, host, StringComparison.OrdinalIgnoreCase))
            throw new ClaimException($"This certificate is for jttp://{cert.Site}/, not jttp://{host}/.");

        // The certificate must carry the signature of a shop this browser trusts:
        // a built-in key when the build has one, otherwise the pinned or fetched key.
        var embedded = SiteClaims.EmbeddedShopKeys();
        string shopKey;
        // When the build embeds shop keys, only those are accepted and the pinned key is never
        // consulted. A key is fetched only when neither embedded nor pinned keys exist.
        if (embedded.Count > 0)
        {
            shopKey = embedded.FirstOrDefault(k => SiteClaims.Verify(cert, k))
                ?? throw new ClaimException(
                    "This certificate was not signed by the Prisara shop this browser trusts. It was refused.");
        }
        else
        {
            shopKey = SiteClaims.PinnedShopKey(Paths);
            if (shopKey is null)
            {
                var own = http is null;
                http ??= CaPins.NewClient();
                try
                {
                    shopKey = await SiteClaims.FetchShopKeyAsync(http, SiteClaims.ShopUrl(), ct);
                }
                catch (HttpRequestException ex)
                {
                    throw new ClaimException(
                        "This device has not met the BTC shop yet and cannot reach it to learn its signing key: "
                        + ex.Message);
                }
                finally
                {
                    if (own) http.Dispose();
                }
            }
        }

        // The last argument tells Accept whether the key came from the embedded set.
        SiteClaims.Accept(Paths, cert, shopKey, host, embedded.Count > 0);
        SaveCert(cert);

        // Keep the CA's seal with the document if it verifies, so it survives a restart.
        if (cert.Seal is { } seal
            && CaPins.Root(Paths) is { } root
            && CaTrust.VerifySeal(root, seal, host, DateTimeOffset.UtcNow,
                                  CaPins.CachedRevocations(Paths), cert.Seq).Verified)
        {
            DocumentStore.AttachSeal(Paths, host, seal);
            if (_document is { } d && string.Equals(d.Site, host, StringComparison.OrdinalIgnoreCase))
                d.Seal = seal;
        }
        return cert;
    }
}

/// <summary>The owner badge state as this browser sees it from its cached registry.</summary>
public sealed record OwnershipStatus(
    // Owned and OwnerName describe the paid title on its own; Verified is whether
    // the CA sealed that title, which is what the badge itself stands on.
    bool Owned,
    string? OwnerName,
    string? BadgeId,
    string Detail,
    bool Verified,
    // Why Verified is what it is.
    string VerifiedDetail = "");
