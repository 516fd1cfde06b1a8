using System.Security.Cryptography;
using Prisara.Core.Ownership;
using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>A receipt the CA will not countersign, with a code and a reason for the refusal.</summary>
public sealed class CaRejectedException : Exception
{
    /// <summary>
    /// Code is a short tag such as "expired", "stale" or "conflict" that callers can branch on. The
    /// message is meant for people.
    /// </summary>
    public CaRejectedException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}

/// <summary>One row of the public ledger. <see cref="LeafText"/> is exactly the text that was hashed — nothing is ever re-serialised into a log entry.</summary>
public sealed class LedgerEntry
{
    public int Seq { get; set; }
    public string Site { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public string TokenCommitment { get; set; } = "";
    public string LeafText { get; set; } = "";
    public CaSeal Seal { get; set; } = new();
}

/// <summary>Keeps the ledger and the alerts in memory; nothing survives a restart.</summary>
public sealed class MemoryCaStore : ICaStore
{
    private readonly List<LedgerEntry> _entries = [];
    public IReadOnlyList<LedgerEntry> Entries => _entries;
    public List<(string Kind, string Detail)> Alerts { get; } = [];
    public void Append(LedgerEntry entry) => _entries.Add(entry);
    public void Alert(string kind, string detail) => Alerts.Add((kind, detail));
}

/// <summary>The CA's durable memory: an append-only ledger it never rewrites, and an alert log the operator reviews.</summary>
public sealed class FileCaStore : ICaStore, IDisposable
{
    private readonly string _ledger;
    private readonly string _alerts;
    private readonly FileStream _lock;
    private readonly List<LedgerEntry> _entries = [];

    public FileCaStore(string dir)
    {
        Directory.CreateDirectory(dir);
        _ledger = Path.Combine(dir, "ledger.jsonl");
        _alerts = Path.Combine(dir, "alerts.log");
        // Held open with FileShare.None for as long as the store lives. A second FileCaStore on
        // the same directory fails here instead of appending to the same ledger.
        _lock = new FileStream(Path.Combine(dir, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The ledger is read once, at construction, and Entries is served from memory after that.
        // Empty lines are skipped, so the trailing newline after the last entry does not become a
        // row.
        // A ledger that fails to read releases the lock, so the directory can be opened again.
        try
        {
            if (File.Exists(_ledger))
                foreach (string line in File.ReadLines(_ledger).Where(l => l.Length > 0))
                    _entries.Add(System.Text.Json.JsonSerializer.Deserialize<LedgerEntry>(line, TrustJson.Options)
                        ?? throw new InvalidDataException("The CA ledger is corrupt."));
        }
        catch
        {
            _lock.Dispose();
            throw;
        }
    }

    public IReadOnlyList<LedgerEntry> Entries => _entries;

    public void Append(LedgerEntry entry)
    {
        // Each entry is one unindented line, because the ledger is read back one line per entry.
        // The file is written before the list is updated, so a failed write leaves Entries
        // unchanged.
        File.AppendAllText(_ledger, System.Text.Json.JsonSerializer.Serialize(entry, new System.Text.Json.JsonSerializerOptions(TrustJson.Options) { WriteIndented = false }) + "\n");
        _entries.Add(entry);
    }

    /// <summary>
    /// Each alert is one tab-separated line: a UTC timestamp in round-trip format, the kind, then
    /// the detail.
    /// </summary>
    public void Alert(string kind, string detail) =>
        File.AppendAllText(_alerts, $"{DateTimeOffset.UtcNow:O}\t{kind}\t{detail}\n");

    public void Dispose() => _lock.Dispose();
}

/// <summary>
/// The CA: checks a fresh owner's receipt — signed by a shop the CA trusts, live, and not
/// for a name already countersigned for someone else — logs it, and countersigns it.
///
/// <para>First owner wins: the log is consulted before anything is signed, and since the
/// store is append-only no seal already issued can be withdrawn from it.</para>
///
/// <para>Signing happens in memory and the entry is written once, with its final index: the
/// seal commits to its position in the log.</para>
/// </summary>
public sealed class CaService
{
    private readonly HybridSigner _issuerKey;
    private readonly IssuerCertificate _issuer;
    private readonly ICaStore _store;
    private readonly IReadOnlyList<string> _shopKeys;
    private readonly RegistrySigningKey _root;

    public CaService(HybridSigner issuerKey, IssuerCertificate issuer, RegistrySigningKey root,
        IEnumerable<string> trustedShopKeysSpki, ICaStore store)
    {
        _issuerKey = issuerKey;
        _issuer = issuer;
        _root = root;
        _store = store;
        // Copied once, so later changes to the caller's sequence never change which shops are
        // trusted.
        _shopKeys = trustedShopKeysSpki.ToList();
        if (_shopKeys.Count == 0)
            throw new ArgumentException("The CA needs at least one shop key to trust.", nameof(trustedShopKeysSpki));
        // Seals carry this certificate, so it must name the key that actually signs them.
        // Otherwise no seal could verify against it.
        if (!string.Equals(issuer.Key.Fingerprint, issuerKey.Public.Fingerprint, StringComparison.Ordinal))
            throw new ArgumentException("The issuer certificate is for a different key.", nameof(issuer));
    }

    /// <summary>Checks and countersigns a receipt, or throws why it will not.</summary>
    public CaSeal Countersign(OwnershipCert receipt, DateTimeOffset now, RevocationList? revocations = null)
    {
        // This runs first on every call, retries included. An expired or revoked issuing key
        // therefore stops all countersigning, even for requests that already have a seal.
        var own = CaTrust.VerifyIssuer(_root, _issuer, now, revocations);
        if (!own.Verified)
            throw new CaRejectedException("issuer-invalid", "The CA's own issuing key is not valid: " + own.Reason);

        // One trusted shop key verifying the receipt is enough.
        if (!_shopKeys.Any(k => SiteClaims.Verify(receipt, k)))
            throw new CaRejectedException("bad-receipt", "The receipt is not signed by a shop this CA trusts.");

        // Expiry is in Unix seconds. A receipt that expires exactly at now counts as expired.
        if (receipt.Expires <= now.ToUnixTimeSeconds())
            throw new CaRejectedException("expired", "The receipt has expired.");

        if (receipt.Seq < 1 || string.IsNullOrWhiteSpace(receipt.Site))
            throw new CaRejectedException("bad-receipt", "The receipt does not name a site and claim number.");

        // Checked before the idempotence path: a revoked claim must stop producing seals.
        if (revocations is not null && revocations.Revokes(receipt.Site, receipt.Seq))
            throw new CaRejectedException("revoked", $"The claim on jttp://{receipt.Site}/ was revoked.");

        // The receipt hash tells a retry apart from a rival receipt. Only the token's hash is
        // kept; the token itself is never stored.
        string receiptHash = TrustJson.Sha256Hex(receipt.Payload());
        string tokenCommitment = TrustJson.Sha256Hex(receipt.Token);

        // The one check that cannot live in the shop: an entry for the same name and claim
        // number already carries a sealed claim, and signing a different one would give two
        // verified owners.
        var existing = _store.Entries.Where(e => string.Equals(e.Site, receipt.Site, StringComparison.OrdinalIgnoreCase)).ToList();
        // Any higher claim number for the site means this receipt has been superseded, even if
        // that later claim was never sealed here.
        if (existing.Any(e => e.Seq > receipt.Seq))
            throw new CaRejectedException("stale", $"jttp://{receipt.Site}/ has been claimed again since this receipt.");
        foreach (var e in existing)
        {
            if (e.Seq != receipt.Seq) continue;
            // An equal hash means an identical payload. Returning the stored seal keeps a retry
            // from adding a second log entry.
            if (e.ReceiptHash == receiptHash)
                return e.Seal;                     // a retry of the same request is the same answer

            // Only the first 16 hex characters of the commitment go into the operator's alert.
            _store.Alert("conflict", $"{receipt.Site} seq {receipt.Seq}: a second, different receipt (commitment {tokenCommitment[..16]}) was presented");
            throw new CaRejectedException("conflict",
                $"jttp://{receipt.Site}/ already has a different, sealed claim with this number. The CA has logged the attempt.");
        }

        // A shop-bound receipt carries its owner binding in the Bound* fields, any other in the
        // Owner* fields. Neither side may be half-filled.
        var bound = receipt.IsShopBound;
        // The empty-string fallback binds to the Owner* operand only, because ?? takes precedence
        // over ?:.
        string salt = bound ? receipt.BoundSalt : receipt.OwnerSalt ?? "";
        string binding = bound ? receipt.BoundBinding : receipt.OwnerBinding ?? "";
        string kdf = bound ? receipt.BoundKdf : receipt.OwnerKdf ?? "";
        // A binding counts as present if either the salt or the binding is non-empty. A receipt
        // with neither gets a seal whose three owner fields are all empty.
        bool hasBinding = binding.Length > 0 || salt.Length > 0;
        if (hasBinding && !OwnerBinding.IsWellFormed(salt, binding, kdf))
            throw new CaRejectedException("bad-receipt", "The owner binding is malformed.");

        var seal = new CaSeal
        {
            OwnerSalt = hasBinding ? salt : "",
            OwnerBinding = hasBinding ? binding : "",
            OwnerKdf = hasBinding ? kdf : "",
            Issuer = _issuer,
            Site = receipt.Site,
            Seq = receipt.Seq,
            ReceiptHash = receiptHash,
            TokenCommitment = tokenCommitment,
            ReceiptExpires = receipt.Expires,
            IssuedAt = now.ToUnixTimeSeconds(),
        };

        // Leaf hashes are rebuilt from every stored LeafText, and the new leaf goes last. Its
        // index is therefore the number of earlier entries: with 4 entries, LogIndex is 4 and
        // TreeSize is 5.
        var leaf = seal.LeafText();
        var leaves = _store.Entries.Select(e => CaSeal.LeafHash(e.LeafText)).ToList();
        leaves.Add(CaSeal.LeafHash(leaf));
        var index = leaves.Count - 1;

        seal.LogIndex = index;
        seal.TreeSize = leaves.Count;
        seal.TreeRoot = TrustJson.Hex(MerkleLog.Root(leaves));
        seal.Proof = MerkleLog.InclusionProof(leaves, index).Select(TrustJson.Hex).ToList();
        // The head is stamped with the issue time, so it describes the tree exactly as it stood
        // when this leaf joined it.
        seal.HeadTime = seal.IssuedAt;
        seal.HeadSig = _issuerKey.Sign("prisara/v1/ca-log-head", seal.HeadPayload());

        // The seal is signed only after every log field has been filled in.
        seal.Sig = _issuerKey.Sign("prisara/v1/ca-seal", seal.Payload());

        // Nothing is written until both signatures exist. LeafText is stored as the exact string
        // that was hashed, so an audit never re-serialises it.
        _store.Append(new LedgerEntry
        {
            Site = seal.Site,
            Seq = seal.Seq,
            ReceiptHash = receiptHash,
            TokenCommitment = tokenCommitment,
            LeafText = leaf,
            Seal = seal,
        });
        return seal;
    }

    /// <summary>The log as a whole, signed. This is what an auditor fetches and keeps.</summary>
    public (int Size, string Root, long Time, string Sig) Head(DateTimeOffset now)
    {
        // This is computed from the current entries at call time. An empty log gives Size 0.
        var leaves = _store.Entries.Select(e => CaSeal.LeafHash(e.LeafText)).ToList();
        var root = TrustJson.Hex(MerkleLog.Root(leaves));
        var time = now.ToUnixTimeSeconds();
        return (leaves.Count, root, time, _issuerKey.Sign("prisara/v1/ca-log-head", CaSeal.HeadPayloadFor(leaves.Count, root, time)));
    }

    /// <summary>Re-derives every leaf and every Merkle root. An entry no seal commits to is exactly the log quietly rewritten.</summary>
    public IReadOnlyList<string> Audit() => AuditEntries(_store.Entries);

    /// <summary>Replays a log read from anywhere, such as a copy kept by an auditor.</summary>
    public static IReadOnlyList<string> AuditEntries(IReadOnlyList<LedgerEntry> entries)
    {
        var problems = new List<string>();
        // Leaves come from the stored LeafText, and each seal's own LeafText() is compared against
        // them. A row whose text and seal disagree is reported.
        var leaves = entries.Select(e => CaSeal.LeafHash(e.LeafText)).ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e.Seal.LogIndex != i)
                problems.Add($"entry {i}: seal says position {e.Seal.LogIndex}");
            if (!CaSeal.LeafHash(e.Seal.LeafText()).AsSpan().SequenceEqual(leaves[i]))
                problems.Add($"entry {i}: leaf does not match its seal");
            // Each seal's root must still be the root of the first TreeSize leaves. For example, a
            // seal issued when the log held 3 leaves must match the root over leaves 0 to 2 of
            // today's log.
            if (TrustJson.Hex(MerkleLog.Root(leaves.Take(e.Seal.TreeSize).ToList())) != e.Seal.TreeRoot)
                problems.Add($"entry {i}: the root it was sealed under is not a prefix of today's log");
        }
        // An empty list means no discrepancy was found. Problems are collected and reported, never
        // thrown.
        return problems;
    }

    /// <summary>
    /// Publishes an issuer-signed revocation list with the next number. Revoking an issuing
    /// key itself takes the root (see <see cref="RevokeAsRoot"/>).
    /// </summary>
    public RevocationList Revoke(RevocationList? previous, IEnumerable<RevokedSeal> seals, DateTimeOffset now)
    {
        // Numbers rise by one from the previous list and start at 1 when there is none.
        var list = new RevocationList
        {
            Number = (previous?.Number ?? 0) + 1,
            GeneratedAt = now.ToUnixTimeSeconds(),
            RevokedIssuerSerials = previous?.RevokedIssuerSerials.ToList() ?? [],
            RevokedSeals = previous?.RevokedSeals.ToList() ?? [],
            SignedBy = "issuer",
            SignerFingerprint = _issuer.Key.Fingerprint,
        };
        // An issuer-signed list may not revoke issuing keys.
        list.RevokedIssuerSerials.Clear();
        // A site and claim number that are already revoked are skipped, so revoking the same claim
        // twice adds nothing.
        foreach (var s in seals)
            if (!list.Revokes(s.Site, s.Seq)) list.RevokedSeals.Add(s);
        list.Sig = _issuerKey.Sign("prisara/v1/ca-revocations", list.Payload());
        return list;
    }

    /// <summary>
    /// Publishes a root-signed revocation list with the next number. Only such a list may
    /// revoke issuing keys.
    /// </summary>
    public static RevocationList RevokeAsRoot(HybridSigner root, RevocationList? previous,
        IEnumerable<long> issuerSerials, IEnumerable<RevokedSeal> seals, DateTimeOffset now)
    {
        var list = new RevocationList
        {
            Number = (previous?.Number ?? 0) + 1,
            GeneratedAt = now.ToUnixTimeSeconds(),
            RevokedIssuerSerials = (previous?.RevokedIssuerSerials ?? []).Union(issuerSerials).ToList(),
            RevokedSeals = previous?.RevokedSeals.ToList() ?? [],
            SignedBy = "root",
            SignerFingerprint = root.Public.Fingerprint,
        };
        foreach (var s in seals)
            if (!list.Revokes(s.Site, s.Seq)) list.RevokedSeals.Add(s);
        list.Sig = root.Sign("prisara/v1/ca-revocations", list.Payload());
        return list;
    }

    /// <summary>Issues a certificate for an issuing key, signed by the root.</summary>
    public static IssuerCertificate IssueIssuer(HybridSigner root, RegistrySigningKey issuerPublic, string name,
        long serial, DateTimeOffset notBefore, TimeSpan lifetime)
    {
        // NotAfter is NotBefore plus the lifetime, both in Unix seconds. For example, NotBefore
        // 1000 with a 60-second lifetime gives NotAfter 1060.
        var cert = new IssuerCertificate
        {
            Serial = serial,
            Name = name,
            Key = issuerPublic,
            NotBefore = notBefore.ToUnixTimeSeconds(),
            NotAfter = notBefore.Add(lifetime).ToUnixTimeSeconds(),
        };
        cert.Sig = root.Sign("prisara/v1/ca-issuer-cert", cert.Payload());
        return cert;
    }
}
