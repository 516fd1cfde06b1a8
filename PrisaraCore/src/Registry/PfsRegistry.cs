using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Markup;
using Prisara.Core.Util;

namespace Prisara.Core.Registry;

/// <summary>
/// An ephemeral per-query channel to the local registry. ECDH P-256 → HKDF‑SHA‑384 → AES-256‑GCM, with
/// the direction and a monotonic counter bound into every AAD. IPC never carries a durable key because
/// the channel is discarded with its process.
/// </summary>
internal static class LookupKdf
{
    public const string Info = "prisara/v1/jttp-lookup";
    public const int SaltSize = 16;

    /// <summary>
    /// Yields a 32-byte key for AES-256-GCM. Both ends must pass the same salt, which the server
    /// sends in its hello.
    /// </summary>
    public static byte[] Derive(ReadOnlySpan<byte> rawSecret, ReadOnlySpan<byte> salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA384, rawSecret.ToArray(), Aead.KeySize, salt.ToArray(), Utf8.Bytes(Info));

    /// <summary>
    /// Every message's AAD names the session, the direction and that direction's counter, so a
    /// sealed message replayed, reordered or reflected back to its sender fails to open. For
    /// example, the third query of session "ab12" is bound to
    /// "prisara/v1/jttp-lookup|ab12|query|3".
    /// </summary>
    public static byte[] Aad(string sessionId, string direction, uint counter) =>
        Utf8.Bytes($"{Info}|{sessionId}|{direction}|{counter}");
}

/// <summary>
/// The local registry's end of <c>lookup/1</c>. One keypair per session, so a compromise of this
/// session reveals only this session's queries.
/// </summary>
public sealed class PfsRegistryServer : IDisposable
{
    private sealed class Session
    {
        public required byte[] Key;
        public required DateTimeOffset Expires;
        public uint QueryCounter;
        public uint ResponseCounter;
    }

    private readonly List<RegistryRecord> _records;
    private readonly TimeSpan _ttl;
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public PfsRegistryServer(RegistryFile registry, TimeSpan? ttl = null)
    {
        _records = registry.Records.ToList();
        _ttl = ttl ?? TimeSpan.FromHours(1);
    }

    public PfsServerHello Initiate(byte[] clientPublicKeySpki)
    {
        // A new keypair is made for every session and disposed on return. Only the derived key is
        // kept, so a later leak of this process's state cannot rebuild earlier sessions.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var client = ECDiffieHellman.Create();
        client.ImportSubjectPublicKeyInfo(clientPublicKeySpki, out _);

        byte[] secret = ephemeral.DeriveRawSecretAgreement(client.PublicKey);
        byte[] salt = RandomNumberGenerator.GetBytes(LookupKdf.SaltSize);
        byte[] key = LookupKdf.Derive(secret, salt);
        // The raw agreement is zeroed once the key is derived. If derivation throws, it is not
        // zeroed.
        CryptographicOperations.ZeroMemory(secret);

        // The session id is 16 random bytes as 32 lowercase hex characters. It also becomes part
        // of every AAD.
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Expired sessions are dropped only when a query touches them or on Dispose. Sessions that
        // are never queried again stay in memory until then.
        _sessions[id] = new Session { Key = key, Expires = DateTimeOffset.UtcNow + _ttl };

        return new PfsServerHello
        {
            SessionId = id,
            ServerPublicKeySpki = ephemeral.ExportSubjectPublicKeyInfo(),
            Salt = salt,
        };
    }

    /// <summary>Answers one query over its established session.</summary>
    public PfsSealed HandleQuery(string sessionId, PfsSealed request)
    {
        Session s = LiveSession(sessionId);
        // The counter advances before the open is attempted, so a request that fails
        // authentication still uses up its number. Client and server stay in step only while each
        // query is sent once and in order.
        s.QueryCounter++;

        byte[] plain;
        try
        {
            plain = Aead.Open(s.Key, request.Nonce, request.Ciphertext, LookupKdf.Aad(sessionId, "query", s.QueryCounter));
        }
        catch (CryptographicException)
        {
            // Every failure to open collapses into one message, so a caller learns nothing about
            // why authentication failed.
            throw new CryptographicException("The lookup request failed authentication.");
        }

        LookupRequest req;
        try
        {
            req = JsonSerializer.Deserialize<LookupRequest>(plain)
                  ?? throw new CryptographicException("The lookup request is unreadable.");
        }
        catch (JsonException)
        {
            throw new CryptographicException("The lookup request is unreadable.");
        }
        finally
        {
            // The decrypted request is zeroed whether or not it parsed.
            CryptographicOperations.ZeroMemory(plain);
        }

        // Any kind other than "search" is handled as a host lookup, including the client's "name".
        if (string.Equals(req.Kind, "search", StringComparison.OrdinalIgnoreCase))
        {
            // A fresh view over the same record list is built on each search, so search ranking
            // and the closed-site filter come from Phonebook alone.
            var result = Phonebook.Search(new RegistryFile { Records = _records }, req.Value);
            return SealResponse(s, sessionId, result);
        }
        // The host is trimmed and lowercased before matching, and a miss echoes back this
        // normalized form, not what the client sent.
        string host = req.Value.Trim().ToLowerInvariant();
        RegistryRecord? record = _records.FirstOrDefault(r => string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase));
        var response = record is null
            ? new LookupResponse { Found = false, Host = host }
            : new LookupResponse
            {
                Found = true,
                Host = record.Name,
                Status = record.Status,
                DocFile = record.DocFile,
                OwnerId = record.OwnerId,
                BadgeId = record.BadgeId,
                Version = record.Version,
                Title = record.Title,
                Headline = record.Headline,
                StoryAuthor = record.StoryAuthor,
                StoryDate = record.StoryDate,
                StoryLocation = record.StoryLocation,
                Tags = record.Tags,
                UpdatedUtc = record.UpdatedUtc,
                ContentHash = record.ContentHash,
                OriginDeviceId = record.OriginDeviceId,
                DirectPublicKey = record.DirectPublicKey,
                DirectEndpoint = record.DirectEndpoint,
            };
        return SealResponse(s, sessionId, response);
    }
    private static PfsSealed SealResponse(Session session, string sessionId, object value)
    {
        // Responses count separately from queries, so the first response of a session is bound to
        // counter 1 no matter how many queries came before it.
        session.ResponseCounter++;
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var (nonce, ct) = Aead.Seal(session.Key, plain, LookupKdf.Aad(sessionId, "response", session.ResponseCounter));
            return new PfsSealed { Nonce = nonce, Ciphertext = ct };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Zeroes one query's session key explicitly, rather than waiting for the TTL sweep or process exit.</summary>
    public bool Invalidate(string sessionId)
    {
        if (_sessions.Remove(sessionId, out Session? s))
        {
            CryptographicOperations.ZeroMemory(s.Key);
            return true;
        }
        return false;
    }

    private Session LiveSession(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out Session? s))
        {
            throw new InvalidOperationException("Unknown or already-destroyed lookup session.");
        }
        // The check is strict, so a session is still usable at the exact expiry instant.
        if (s.Expires < DateTimeOffset.UtcNow)
        {
            // An expired session's key is zeroed before the caller is told, so it cannot be used
            // again.
            Invalidate(sessionId);
            throw new InvalidOperationException("The lookup session expired.");
        }
        return s;
    }

    public void Dispose()
    {
        foreach (Session s in _sessions.Values)
        {
            CryptographicOperations.ZeroMemory(s.Key);
        }
        _sessions.Clear();
    }
}

/// <summary>The client's <c>lookup/1</c> endpoint. One instance per established query session.</summary>
public sealed class PfsLookupClient : IDisposable
{
    private readonly ECDiffieHellman _ephemeral;
    private byte[]? _key;
    private string? _sessionId;
    private uint _queryCounter;
    private uint _responseCounter;

    public PfsLookupClient() => _ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The public key is available before Establish. The client sends this to the server's
    /// Initiate.
    /// </summary>
    public byte[] ClientPublicKeySpki => _ephemeral.ExportSubjectPublicKeyInfo();

    public string? SessionId => _sessionId;

    public bool IsEstablished => _key is not null;

    public void Establish(PfsServerHello hello)
    {
        using var server = ECDiffieHellman.Create();
        server.ImportSubjectPublicKeyInfo(hello.ServerPublicKeySpki, out _);

        byte[] secret = _ephemeral.DeriveRawSecretAgreement(server.PublicKey);
        // The raw agreement is zeroed even if derivation throws.
        try { _key = LookupKdf.Derive(secret, hello.Salt); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        _sessionId = hello.SessionId;
    }

    public PfsSealed Query(string host) => Send("name", host);

    /// <summary>Free-text tag/name search over this encrypted session.</summary>
    public PfsSealed Search(string query) => Send("search", query);

    private PfsSealed Send(string kind, string value)
    {
        byte[] key = LiveKey();
        // The counter is bumped before sealing and is never rolled back. A query sealed but never
        // delivered leaves the client one ahead, and the server will then reject every later
        // query.
        _queryCounter++;

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new LookupRequest { Kind = kind, Value = value });
        try
        {
            var (nonce, ct) = Aead.Seal(key, plain, LookupKdf.Aad(_sessionId!, "query", _queryCounter));
            return new PfsSealed { Nonce = nonce, Ciphertext = ct };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public LookupResponse ReadResponse(PfsSealed sealedResponse) => Read<LookupResponse>(sealedResponse);

    public SearchResult ReadSearch(PfsSealed sealedResponse) => Read<SearchResult>(sealedResponse);

    private T Read<T>(PfsSealed sealedResponse)
    {
        byte[] key = LiveKey();
        // The counter is bumped before the open, so a response that fails authentication still
        // uses up its number and the next one must carry the following counter.
        _responseCounter++;
        byte[] plain = Aead.Open(key, sealedResponse.Nonce, sealedResponse.Ciphertext,
            LookupKdf.Aad(_sessionId!, "response", _responseCounter));
        try
        {
            return JsonSerializer.Deserialize<T>(plain)
                   ?? throw new CryptographicException("The lookup response is unreadable.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private byte[] LiveKey()
        => _key ?? throw new InvalidOperationException("The lookup session is not established.");

    /// <summary>
    /// The fingerprint is the first 8 bytes of SHA-256 over the key, as 16 lowercase hex
    /// characters. Both ends can compare it without revealing the key itself.
    /// </summary>
    public string KeyFingerprint() =>
        Convert.ToHexString(SHA256.HashData(LiveKey()))[..16].ToLowerInvariant();

    /// <summary>Zeroes the session key and releases the ephemeral keypair.</summary>
    public void Dispose()
    {
        if (_key is not null)
        {
            CryptographicOperations.ZeroMemory(_key);
        }
        // Nulling the key makes IsEstablished false and any later Send or Read throw instead of
        // using a zeroed key.
        _key = null;
        _sessionId = null;
        _ephemeral.Dispose();
    }
}

/// <summary>
/// One phonebook row as a client sees it. This is the same public material a line of the registry
/// feed carries: never a device key, an endpoint, or an origin device.
/// </summary>
public sealed class SiteSummary
{
    public string Host { get; set; } = "";
    public string Title { get; set; } = "";
    public string Headline { get; set; } = "";
    public string Author { get; set; } = "";
    public string StoryDate { get; set; } = "";
    public string Location { get; set; } = "";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string Status { get; set; } = "active";
    public string OwnerId { get; set; } = "";
    public string BadgeId { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public int Version { get; set; }
    public long UpdatedUtc { get; set; }
}

/// <summary>A free-text search over the phonebook, carried over a <c>lookup/1</c> session.</summary>
public sealed class SearchResult
{
    public string Query { get; set; } = "";
    public List<SiteSummary> Results { get; set; } = new();
}

/// <summary>
/// Free-text phonebook search. Separate from
/// <see cref="PfsRegistryServer"/> so the search logic stays exercisable
/// without an ECDH round trip, and so one implementation serves every caller.
/// </summary>
public static class Phonebook
{
    /// <summary>Upper bound on results, so a permissive query cannot dump the phonebook.</summary>
    public const int MaxResults = 50;

    public static SiteSummary SummaryOf(RegistryRecord record) => new()
    {
        Host = record.Name,
        Title = string.IsNullOrWhiteSpace(record.Title) ? record.Name : record.Title,
        Headline = record.Headline,
        UpdatedUtc = record.UpdatedUtc,
        Author = record.StoryAuthor,
        StoryDate = record.StoryDate,
        Location = record.StoryLocation,
        Tags = record.Tags,
        Status = record.Status,
        OwnerId = record.OwnerId,
        BadgeId = record.BadgeId,
        ContentHash = record.ContentHash,
        Version = record.Version,
    };

    /// <summary>
    /// Matches published (not closed) sites against <paramref name="query"/>, ranked
    /// by exact tag match, then most recently changed, then host name. Blank queries
    /// match nothing. Closed sites are left out.
    /// </summary>
    public static SearchResult Search(RegistryFile file, string query)
    {
        // A null query is treated as empty, so it returns an empty result rather than throwing.
        string q = (query ?? "").Trim().ToLowerInvariant();
        var result = new SearchResult { Query = q };
        if (q.Length == 0)
        {
            return result;
        }

        // Exact tag matches sort first, then newer records by UpdatedUtc, then host in ordinal
        // order as a stable tie-break. The cap is applied after ranking.
        result.Results = file.Records
            .Where(r => !LocalRegistry.IsClosed(r))
            .Where(r => Matches(r, q))
            .OrderByDescending(r => r.Tags.Any(t => string.Equals(t, q, StringComparison.OrdinalIgnoreCase)))
            .ThenByDescending(r => r.UpdatedUtc)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .Take(MaxResults)
            .Select(SummaryOf)
            .ToList();
        return result;
    }

    /// <summary>
    /// Tags must match exactly, ignoring case. Name, title and headline match on any substring.
    /// </summary>
    private static bool Matches(RegistryRecord record, string q) =>
        record.Tags.Any(t => string.Equals(t, q, StringComparison.OrdinalIgnoreCase)) ||
        record.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        record.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        record.Headline.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks that the page's declared metadata is acceptable to publish: a headline
    /// and between 1 and 8 valid tags. Throws <see cref="KmlException"/> with
    /// a message a developer can act on otherwise.
    /// </summary>
    public static void ValidateMetadata(string? headline, IReadOnlyList<string> tags)
    {
        if (string.IsNullOrWhiteSpace(headline))
        {
            throw new KmlException("Publishing requires <meta name=\"headline\" content=\"...\"/>.");
        }
        if (tags.Count == 0)
        {
            throw new KmlException("Publishing requires at least one tag in <meta name=\"tags\" content=\"a, b\"/>.");
        }
        // The limit of 8 here must agree with the count stated in the summary and in the message
        // below.
        if (tags.Count > Kml.MaxTags)
        {
            throw new KmlException($"A site may declare at most {Kml.MaxTags} tags.");
        }
        // The first invalid tag throws, so only one bad tag is reported per attempt.
        foreach (string tag in tags)
        {
            if (!Kml.IsValidTag(tag))
            {
                throw new KmlException($"Invalid tag '{tag}': use 2–24 lowercase letters, digits, or hyphens.");
            }
        }
    }
}
