using System.Security.Cryptography;
using System.Text;
using Prisara.Core.Crypto;
using Prisara.Core.Markup;
using Prisara.Core.Registry;
using Prisara.Core.Relay;
using Prisara.Core.Util;

namespace Prisara.Core.Documents;

public sealed class SiteNotFoundException : Exception
{
    public SiteNotFoundException(string host) : base($"jttp://{host}/ is not in the phonebook on this device.") => Host = host;

    public string Host { get; }
}
public sealed class IntegrityException : Exception { public IntegrityException(string message) : base(message) { } }
public sealed class AccessKeyRequiredException : Exception
{
    // The message names the page location, which is the name itself —
    // never anything fetched from the network. jttp:// is the explicit
    // prefix (JTTP.md §11.2).
    public AccessKeyRequiredException(string host) : base($"jttp://{host}/ has protected content. Enter its access key to open it.") { }
}

public sealed class ContentIntegrityException : Exception
{
    public string? Host { get; }
    public string? Expected { get; }
    public string? Actual { get; }
    public int Count { get; }

    public ContentIntegrityException(string host, string expected, string actual, int count)
        : base($"jttp://{host}/ package hash mismatch: the registry expects {Short(expected)} but the package hashes to {Short(actual)}. Local attack counter: {count}.")
    {
        Host = host;
        Expected = expected;
        Actual = actual;
        Count = count;
    }

    private static string Short(string value) =>
        value.Length > 16 ? value[..16] + "…" : value;
}

/// <summary>
/// A blob handed to Publish: its type and bytes. The source file is read and
/// zeroed by Publish itself.
/// </summary>
public sealed record PendingBlob(string Mime, byte[] Bytes);

/// <summary>
/// Builds and opens .prisara/data documents as defined by PRODUCT.md §10-11 and
/// CRYPTO.md: a random per-document K sealed under the network master key, each
/// blob sealed under K with its name as AAD. A blob the author seals for
/// entitled visitors is sealed under a fresh KE instead, and KE is wrapped
/// under the access key — the `protected` section below.
/// </summary>
public static class DocumentStore
{
    /// <summary>
    /// A document larger than any site package may be is refused before it is
    /// parsed. Those packages are markup, images and sound; nobody publishes a
    /// site near this, and reading an unbounded file invites unbounded memory.
    /// </summary>
    public const long MaxDocumentBytes = 64L * 1024 * 1024;

    /// <summary>
    /// A document with more blobs than this is refused. The limit is far above
    /// any real site, and far below what a forged document can demand.
    /// </summary>
    public const int MaxBlobs = 512;

    /// <summary>
    /// A blob larger than this is refused. Images, sounds and data a site
    /// loads are large; a page is not.
    /// </summary>
    public const long MaxBlobBytes = 32L * 1024 * 1024;

    /// <summary>Reads and length-checks a document file before anything parses it.</summary>
    internal static SealedDocument ReadDocumentFile(string path)
    {
        var info = new FileInfo(path);
        // The length is checked from file metadata before any text is read, so an oversized file
        // is never loaded into memory.
        if (info.Length > MaxDocumentBytes)
            throw new IntegrityException("The document is larger than any site package may be.");
        var doc = System.Text.Json.JsonSerializer.Deserialize<SealedDocument>(File.ReadAllText(path))
                  ?? throw new IntegrityException("The document is unreadable.");
        ValidateShape(doc);
        return doc;
    }

    public static void ValidateShape(SealedDocument doc)
    {
        if (doc.Blobs.Count > MaxBlobs)
            throw new IntegrityException($"The document claims {doc.Blobs.Count} blobs; the limit is {MaxBlobs}.");
        long total = 0;
        foreach (var (_, blob) in doc.Blobs)
        {
            if (blob.Ciphertext.Length > MaxBlobBytes)
                throw new IntegrityException("A blob in the document is larger than any blob may be.");
            total += blob.Ciphertext.Length;
        }
        // Without the total cap, 512 blobs at the 32 MiB per-blob limit could add up to 16 GiB.
        if (total > MaxDocumentBytes)
            throw new IntegrityException("The document's blobs together are larger than any site package may be.");
        // The page text is limited to 1 MiB of sealed markup ciphertext.
        if (doc.SealedMarkup is not null && doc.SealedMarkup.Ciphertext.Length > 1L * 1024 * 1024)
            throw new IntegrityException("The document's page text is larger than any page may be.");
    }

    /// <summary>
    /// Each purpose gets its own AAD prefix, so a blob ciphertext cannot be opened as a document
    /// key, a markup seal or an access wrap.
    /// </summary>
    private static string BlobAad(string host, string id) => $"prisara/v1/blob|{host}|{id}";
    private static string DocKeyAad(string host) => $"prisara/v1/doc-key|{host}";

    /// <summary>
    /// Publish a site. Files in blobs/ named "&lt;id&gt;.&lt;ext&gt;" are added
    /// with their id as label; `extraBlobs` adds entries with the id the caller
    /// chose, and an id already present is refused. Each blob is sealed with
    /// its id as AAD and a hash for verification. A blob whose id a protected
    /// block names is sealed under the protected content key rather than the
    /// document key.
    /// </summary>
    public static SealedDocument Publish(DataPaths paths, string siteDir, string host,
        byte[] masterKey,
        IReadOnlyDictionary<string, PendingBlob>? extraBlobs = null, string? accessKey = null)
    {
        var markupPath = Path.Combine(siteDir, "site.kml");
        if (!File.Exists(markupPath))
            throw new FileNotFoundException("site.kml is required.", markupPath);
        var markupText = File.ReadAllText(markupPath);
        var sourceFiles = new Dictionary<string, PendingBlob>(StringComparer.Ordinal);
        var sourceDir = Path.Combine(siteDir, "blobs");
        if (Directory.Exists(sourceDir))
            foreach (var f in Directory.EnumerateFiles(sourceDir).OrderBy(f => f, StringComparer.Ordinal))
            {
                var id = Path.GetFileNameWithoutExtension(f);
                // Files sharing a name stem collapse to one id, and the later one in ordinal order
                // wins. For example, logo.png is replaced by logo.svg.
                sourceFiles[id] = new PendingBlob(MimeFor(Path.GetExtension(f)), File.ReadAllBytes(f));
            }
        try
        {
            if (extraBlobs is not null)
                foreach (var (id, pb) in extraBlobs)
                    if (!sourceFiles.TryAdd(id, pb))
                        throw new IntegrityException($"Blob id '{id}' is duplicated.");
            return PublishMarkup(paths, host, markupText, masterKey, sourceFiles, accessKey);
        }
        finally
        {
            // Only the arrays this method read from disk are zeroed. Caller-supplied arrays are
            // recognised by reference and left intact, because the caller owns them. TryAdd
            // refuses a caller id that clashes with a file, so no file array can sit under a
            // caller's id.
            foreach (var (id, pb) in sourceFiles)
                if (extraBlobs is null || !extraBlobs.TryGetValue(id, out var caller) || pb.Bytes != caller.Bytes)
                    CryptographicOperations.ZeroMemory(pb.Bytes);
        }
    }

    /// <summary>
    /// The seal pass for content already in memory: no markup file read, no
    /// directory scan. `Publish` is this, with the file read done by it.
    ///
    /// `seal`, when present, is the endorsement over the integrity this
    /// computes; it is attached after sealing, and covered by neither.
    /// </summary>
    public static SealedDocument PublishMarkup(DataPaths paths, string host,
        string markup, byte[] masterKey,
        IReadOnlyDictionary<string, PendingBlob>? blobs = null, string? accessKey = null,
        Trust.CaSeal? seal = null)
    {
        var page = Kml.Parse(markup, host);
        Phonebook.ValidateMetadata(page.Headline, page.Tags);
        // A block the author sealed names its content.
        var protectedBlobs = page.Blocks
            .Where(b => b.Protected && b.Id is not null)
            .Select(b => b.Id!)
            .ToHashSet(StringComparer.Ordinal);

        // Each publication gets a fresh 256-bit document key, which is zeroed in the finally
        // block.
        var docKey = RandomNumberGenerator.GetBytes(Aead.KeySize);
        // The protected key exists only when some protected block names an id. Otherwise no
        // Protected section is written and no access key is issued.
        var protectedKey = protectedBlobs.Count > 0 ? RandomNumberGenerator.GetBytes(Aead.KeySize) : null;
        try
        {
            var doc = new SealedDocument { Site = host, Path = "/", Title = page.Title, Version = 1,
                Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Markup = markup };

            foreach (var (id, pending) in blobs?.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                         ?? Enumerable.Empty<KeyValuePair<string, PendingBlob>>())
            {
                if (doc.Blobs.ContainsKey(id))
                    throw new IntegrityException($"Blob id '{id}' is duplicated.");
                // A blob a protected block names is sealed under the protected
                // content key, not the document key.
                bool isProtected = protectedBlobs.Contains(id);
                byte[] keyToUse = isProtected ? protectedKey! : docKey;
                // The AAD binds the blob to this host and id. A ciphertext moved to another id or
                // another site fails to open.
                var (nonce, cipher) = Aead.Seal(keyToUse, pending.Bytes, Encoding.UTF8.GetBytes(BlobAad(host, id)));
                doc.Blobs[id] = new SealedBlob
                {
                    Access = isProtected ? "protected" : "public",
                    Mime = pending.Mime,
                    Label = id,
                    Nonce = nonce,
                    Ciphertext = cipher,
                    PlainLength = pending.Bytes.Length,
                    PlainSha256 = Convert.ToHexString(SHA256.HashData(pending.Bytes)).ToLowerInvariant(),
                };
            }

            var (wn, wc) = Aead.Seal(masterKey, docKey, Encoding.UTF8.GetBytes(DocKeyAad(host)));
            doc.DocKey = new WrappedKey { Nonce = wn, Ciphertext = wc };
            SealPublic(doc, docKey);
            doc.Seal = seal;
            if (protectedKey is not null)
            {
                // The access key issued for this document (JTTP.md §11.3),
                // generated when the author did not hand one in.
                doc.IssuedAccessKey = string.IsNullOrEmpty(accessKey) ? NewAccessKey() : accessKey;
                doc.Protected = WrapAccessKey(host, protectedKey, doc.IssuedAccessKey!);
            }
            // This is computed last, but it covers only site, markup and blobs. The wraps, public
            // salt, protected section and seal do not change it, so AttachSeal and OpenToPublic
            // can rewrite a file without changing its hash.
            doc.Integrity = ComputeIntegrity(doc);

            var docPath = paths.SiteDoc(host);
            Directory.CreateDirectory(Path.GetDirectoryName(docPath)!);
            File.WriteAllText(docPath, Serialize(doc));

            // A site whose registry has nothing for it cannot be opened, so
            // publishing always lands the document in the publisher's registry
            // (PRODUCT.md §7).
            var registry = LocalRegistry.LoadOrEmpty(paths);
            // Forward slashes keep the recorded path the same on every platform.
            var rel = Path.GetRelativePath(paths.Root, docPath).Replace('\\', '/');
            // The record is filled in and saved only after the document file is written.
            var record = LocalRegistry.Upsert(registry, host, rel);
            record.Status = "active";
            record.Title = page.Title;
            record.Headline = page.Headline;
            record.StoryAuthor = page.Author;
            record.StoryDate = page.Published;
            record.StoryLocation = page.Location;
            record.Tags = page.Tags.ToArray();
            record.UpdatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            record.ContentHash = doc.Integrity;
            // The relay identity is disposed once its public values are copied into the record.
            using (var relayIdentity = DeviceRelayKey.Ensure(paths, masterKey))
            {
                record.OriginDeviceId = relayIdentity.DeviceId;
                record.DirectPublicKey = B64u.Encode(relayIdentity.PublicKeySpki);
                record.DirectEndpoint = "device://" + relayIdentity.DeviceId;
            }
            LocalRegistry.Save(paths, registry);
            return doc;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(docKey);
            if (protectedKey is not null) CryptographicOperations.ZeroMemory(protectedKey);
        }
    }

    private static string AccessAad(string host) => $"prisara/v1/access-key|{host}";

    /// 5x5 characters from an unambiguous 32-character set
    /// (0/O/1/I excluded): 25 x 5 bits = 125 bits of key per issued key
    /// (JTTP.md §11.3). Grouped for reading aloud.
    public static string NewAccessKey()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = RandomNumberGenerator.GetBytes(25)
            .Select(b => alphabet[b % alphabet.Length]).ToArray();
        // The result is five groups of five joined by dashes, 29 characters in all, e.g.
        // "ABCDE-FGH23-..." with 4 dashes. Each character carries 5 bits because the set has 32
        // symbols.
        return string.Join('-', Enumerable.Range(0, 5).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>
    /// Dashes and whitespace are stripped, so "ABCDE-FGHJK" and "ABCDE FGHJK" derive the same key.
    /// Letter case is kept, so lowercase entry derives a different key.
    /// </summary>
    private static string NormalizeAccessKey(string key) =>
        new(key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

    /// <summary>
    /// The protected content key wrapped under the access key via the
    /// ordinary PIN KDF (PRODUCT.md §5): the reader's enrolment step derives
    /// the same key from the entered access key.
    /// </summary>
    private static AccessKeyWrap WrapAccessKey(string host, byte[] protectedKey, string accessKey)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = PinKdf.Derive(NormalizeAccessKey(accessKey), "argon2id-v19-p4", salt);
        try
        {
            var (nonce, cipher) = Aead.Seal(key, protectedKey, Encoding.UTF8.GetBytes(AccessAad(host)));
            return new AccessKeyWrap { Kdf = "argon2id-v19-p4", Salt = salt, Nonce = nonce, Ciphertext = cipher };
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Open a document's protected content section with the access key a
    /// reader holds (the enrolment path, PRODUCT.md §5). Returns the
    /// protected content key.
    /// </summary>
    public static byte[] OpenAccessKey(SealedDocument doc, string accessKey)
    {
        var w = doc.Protected ?? throw new InvalidOperationException("This site has no protected content.");
        var key = PinKdf.Derive(NormalizeAccessKey(accessKey), w.Kdf, w.Salt);
        try { return Aead.Open(key, w.Nonce, w.Ciphertext, Encoding.UTF8.GetBytes(AccessAad(doc.Site))); }
        catch (CryptographicException)
        {
            // A wrong key and a damaged wrap both surface as this one message.
            throw new CryptographicException("That access key does not open this site's protected content.");
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Attach an endorsement to every candidate document (planned or
    /// registry-pointed) that exists. Never covered by the integrity hash:
    /// the reader checks it, the seal does not skip any check.
    /// </summary>
    public static bool AttachSeal(DataPaths paths, string host, Trust.CaSeal seal)
    {
        var reg = LocalRegistry.LoadOrEmpty(paths);
        var record = LocalRegistry.Resolve(reg, host);
        bool any = false;
        foreach (var path in DocCandidates(paths, record, host).Where(File.Exists))
        {
            var doc = ReadDocumentFile(path);
            // A candidate file recorded for another site is skipped rather than given this site's
            // seal.
            if (doc is null || !string.Equals(doc.Site, host, StringComparison.OrdinalIgnoreCase)) continue;
            doc.Seal = seal;
            File.WriteAllText(path, Serialize(doc));
            any = true;
        }
        return any;
    }

    private static string MarkupAad(string host) => $"prisara/v1/markup|{host}";

    /// <summary>
    /// The host is lowercased so addresses differing only in case derive the same key. The inputs
    /// are the host and a salt stored in the document, so anyone holding the address can derive it.
    /// </summary>
    private static byte[] PublicKek(string host, byte[] salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(host.ToLowerInvariant()), Aead.KeySize, salt,
            Encoding.UTF8.GetBytes("prisara/v1/public-content"));

    /// <summary>
    /// Publicly readable content (v2): the document key wrapped under a key
    /// derived from the host and a random salt, and the markup sealed under
    /// the document key (CRYPTO.md). Anyone holding the address can open
    /// this; protected blobs stay sealed under the protected content key.
    /// </summary>
    private static void SealPublic(SealedDocument doc, byte[] docKey)
    {
        doc.PublicSalt = RandomNumberGenerator.GetBytes(16);
        var kek = PublicKek(doc.Site, doc.PublicSalt);
        try
        {
            // The "|public" suffix keeps this wrap distinct from the master-key wrap of the same
            // document key.
            var (n, c) = Aead.Seal(kek, docKey, Encoding.UTF8.GetBytes(DocKeyAad(doc.Site) + "|public"));
            doc.PublicWrap = new WrappedKey { Nonce = n, Ciphertext = c };
        }
        finally { CryptographicOperations.ZeroMemory(kek); }
        var (mn, mc) = Aead.Seal(docKey, Encoding.UTF8.GetBytes(doc.Markup), Encoding.UTF8.GetBytes(MarkupAad(doc.Site)));
        doc.SealedMarkup = new WrappedKey { Nonce = mn, Ciphertext = mc };
        // The clear markup is dropped from the stored form by Serialize.
    }

    /// <summary>The document key its public wrap opens, or null (no wrap, or it does not open).</summary>
    public static byte[]? PublicKeyOf(SealedDocument doc)
    {
        // Empty wrap or salt arrays mean the document carries no public wrap, as in a v1 document.
        if (doc.PublicWrap.Ciphertext.Length == 0 || doc.PublicSalt.Length == 0) return null;
        var kek = PublicKek(doc.Site, doc.PublicSalt);
        try { return Aead.Open(kek, doc.PublicWrap.Nonce, doc.PublicWrap.Ciphertext, Encoding.UTF8.GetBytes(DocKeyAad(doc.Site) + "|public")); }
        catch (CryptographicException) { return null; }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    /// <summary>Serialize a document to its stored form: v2 with the markup inside SealedMarkup when present.</summary>
    public static string Serialize(SealedDocument doc)
    {
        if (doc.SealedMarkup is null) return System.Text.Json.JsonSerializer.Serialize(doc, Json);
        // The stored form is made from a JSON round-trip copy, so blanking Markup leaves the
        // caller's document with its clear page text. Blanking the original would lose the text
        // that ComputeIntegrity and the caller still need.
        var clone = System.Text.Json.JsonSerializer.Deserialize<SealedDocument>(System.Text.Json.JsonSerializer.Serialize(doc, Json))!;
        clone.Markup = "";
        return System.Text.Json.JsonSerializer.Serialize(clone, Json);
    }

    /// <summary>Open SealedMarkup into Markup; no-op for v1.</summary>
    private static void OpenMarkup(SealedDocument doc)
    {
        if (doc.SealedMarkup is null) return;
        var dk = PublicKeyOf(doc) ?? throw new IntegrityException("The sealed page cannot be opened.");
        try { doc.Markup = Encoding.UTF8.GetString(Aead.Open(dk, doc.SealedMarkup.Nonce, doc.SealedMarkup.Ciphertext, Encoding.UTF8.GetBytes(MarkupAad(doc.Site)))); }
        catch (CryptographicException) { throw new IntegrityException("The sealed page failed authentication."); }
        finally { CryptographicOperations.ZeroMemory(dk); }
    }

    /// <summary>
    /// Converts the first candidate copy whose wrapped document key matches
    /// `doc` to publicly readable content by sealing it with the document key;
    /// a copy already converted is written back as it is. The author-only
    /// blob files are not needed.
    /// </summary>
    public static void OpenToPublic(DataPaths paths, SealedDocument doc, byte[] docKey)
    {
        var reg = LocalRegistry.LoadOrEmpty(paths);
        var record = LocalRegistry.Resolve(reg, doc.Site);
        foreach (var path in DocCandidates(paths, record, doc.Site).Where(File.Exists))
        {
            var cur = ReadDocumentFile(path);
            // A copy is recognised as this document by its wrapped document key ciphertext. A
            // fresh random key and nonce are drawn for every publication, so another publication's
            // copy does not match.
            if (cur is null || !cur.DocKey.Ciphertext.AsSpan().SequenceEqual(doc.DocKey.Ciphertext)) continue;
            // A copy that already has sealed markup keeps its existing salt and wrap.
            if (cur.SealedMarkup is null) SealPublic(cur, docKey);
            File.WriteAllText(path, Serialize(cur));
            return;
        }
    }

    /// <summary>Load and validate a site document. `host` must match the document's recorded site.</summary>
    public static SealedDocument Load(DataPaths paths, string host)
    {
        var reg = LocalRegistry.LoadOrEmpty(paths);
        var record = LocalRegistry.Resolve(reg, host) ?? throw new SiteNotFoundException(host);

        // The planned document first. The content hash from the installation
        // record settles which copy is this site's: a swapped file has a
        // different hash. This is an integrity measure, not an authenticity
        // one: the record is plaintext in the same trust zone as the document
        // it checks (PRODUCT.md §6), so it detects corruption and a swap that
        // left the record intact, nothing more.
        SealedDocument? doc = null;
        foreach (var path in DocCandidates(paths, record, host).Where(File.Exists))
        {
            var d = ReadDocumentFile(path);
            // The first readable candidate is kept as a fallback when no copy's hash matches the
            // record. That fallback still has to pass the site and integrity checks below.
            doc ??= d;
            if (string.Equals(d.Integrity, record.ContentHash, StringComparison.OrdinalIgnoreCase))
                // This machine has the exact document this name's author
                // put in its registry.
                { doc = d; break; }
        }
        var found = doc ?? throw new SiteNotFoundException(host);
        // Hosts are compared without regard to case, matching the lowercasing in PublicKek.
        if (!string.Equals(found.Site, host, StringComparison.OrdinalIgnoreCase))
            throw new IntegrityException("Document site does not match the requested name.");
        OpenMarkup(found);
        // This check runs after OpenMarkup because the integrity input covers the clear markup. A
        // v2 file stores Markup empty, so hashing it before opening would never match. Both sides
        // are hex from ComputeIntegrity, and FromHexString throws on a malformed stored value.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(found.Integrity), Convert.FromHexString(ComputeIntegrity(found))))
            throw new IntegrityException("Document integrity check failed.");
        return found;
    }

    /// <summary>
    /// Where a site's document may stand on disk, in the order worth looking:
    /// the planned path first, then the file the registry record points at,
    /// when it resolves under the data root.
    /// </summary>
    private static IEnumerable<string> DocCandidates(DataPaths paths, RegistryRecord? record, string host)
    {
        yield return paths.SiteDoc(host);
        if (record is null) yield break;
        // A registry path that does not resolve under the data root yields no candidate.
        var doc = SafeNames.ResolveUnder(paths.Root, record.DocFile);
        if (doc is not null) yield return doc;
    }

    // Integrity input (CRYPTO.md): site || markup || for each entry, ordered
    // by id, id || ciphertext (v1) or id || the entry's recorded PlainSha256,
    // as hex text (v2, whose plaintext is checked per blob against that hash).
    public static string ComputeIntegrity(SealedDocument doc)
    {
        // A v1 document hashes blob ciphertext. From v2 on, the recorded plaintext hash is hashed
        // instead, and each blob's plaintext is checked against it separately.
        bool v1 = doc.V < 2;
        using var sha = SHA256.Create();
        void Feed(byte[] data) => sha.TransformBlock(data, 0, data.Length, null, 0);
        Feed(Encoding.UTF8.GetBytes(doc.Site));
        Feed(Encoding.UTF8.GetBytes(doc.Markup));
        foreach (var (id, blob) in doc.Blobs.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            Feed(Encoding.UTF8.GetBytes(id));
            Feed(v1 ? blob.Ciphertext : Encoding.UTF8.GetBytes(blob.PlainSha256));
        }
        // The final empty block closes the hash after all fields have been fed.
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>Per-blob check at load time (v2 only; v1 documents are verified as one unit).</summary>
    public static bool BlobPlaintextMatches(SealedDocument doc, SealedBlob blob, byte[] plain) =>
        doc.V < 2 || CryptographicOperations.FixedTimeEquals(SHA256.HashData(plain), Convert.FromHexString(blob.PlainSha256));

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string MimeFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".txt" => "text/plain",
        ".md" => "text/markdown",
        ".html" => "text/html",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".json" => "application/json",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream",
    };
}
