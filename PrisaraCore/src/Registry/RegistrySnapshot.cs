using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Registry;

/// <summary>
/// The signed head of the phonebook: a version, a root hash, the time it was generated, and a signature.
/// </summary>
public sealed class RegistryHead
{
    public int Version { get; set; }
    public string RootHash { get; set; } = "";
    public long GeneratedAt { get; set; }
    public string Sig { get; set; } = "";

    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static RegistryHead? Parse(ReadOnlySpan<byte> payload)
    {
        try
        {
            return JsonSerializer.Deserialize<RegistryHead>(payload, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null rather than an exception. A literal JSON null also yields
            // null.
            return null;
        }
    }
}

/// <summary>
/// One signed increment: the records changed between <see cref="From"/> and <see cref="To"/>, plus the
/// consistency proof that connects the earlier head to the new one. Unknown members are rejected.
/// </summary>
public sealed class RegistryDelta
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    public int From { get; set; }
    public int To { get; set; }
    public string RootHash { get; set; } = "";
    public long GeneratedAt { get; set; }
    public List<RegistryRecord> Records { get; set; } = new();
    public string[] ConsistencyProof { get; set; } = Array.Empty<string>();
    public string Sig { get; set; } = "";

    public byte[] CanonicalPayload()
    {
        using var buf = new MemoryStream();
        using (var w = new Utf8JsonWriter(buf))
        {
            // The canonical payload leaves out ConsistencyProof and Sig, so the signature does not
            // sign itself.
            w.WriteStartObject();
            w.WriteNumber("from", From);
            w.WriteNumber("to", To);
            w.WriteString("rootHash", RootHash);
            w.WriteNumber("generatedAt", GeneratedAt);
            w.WriteStartArray("records");
            // Records are written in ordinal name order, so the bytes do not depend on how the
            // records arrived. Any reordering here changes what the signature covers.
            foreach (RegistryRecord r in Records.OrderBy(r => r.Name, StringComparer.Ordinal))
            {
                RegistrySnapshot.WriteRecord(w, r);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return buf.ToArray();
    }

    public static RegistryDelta? Parse(ReadOnlySpan<byte> payload)
    {
        try
        {
            return JsonSerializer.Deserialize<RegistryDelta>(payload, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The outcome of a registry sync: its status, a detail message, the resulting version, and any pin changes.
/// </summary>
public sealed record RegistrySyncResult(
    SnapshotStatus Status,
    string Detail,
    int Version,
    IReadOnlyList<PinChange> PinChanges)
{
    /// <summary>
    /// Only Accepted and AlreadyCurrent count as success. Every other status is a failure.
    /// </summary>
    public bool Ok => Status is SnapshotStatus.Accepted or SnapshotStatus.AlreadyCurrent;
}

/// <summary>
/// A full signed copy of the phonebook: a version, the Merkle root over its records, the time it
/// was generated, and the records themselves.
/// </summary>
public sealed class RegistrySnapshot
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public int Version { get; set; }
    public string RootHash { get; set; } = "";
    public long GeneratedAt { get; set; }
    public List<RegistryRecord> Records { get; set; } = new();

    /// <summary>Throws JsonException or FormatException when the payload is not a snapshot.</summary>
    public static RegistrySnapshot Parse(byte[] payload)
    {
        var snapshot = JsonSerializer.Deserialize<RegistrySnapshot>(payload, Json)
            ?? throw new FormatException("The registry snapshot is empty.");
        if (snapshot.Records is null || snapshot.Records.Any(r => r is null))
            throw new FormatException("The registry snapshot has no record list.");
        return snapshot;
    }

    /// <summary>
    /// The MerkleLog root over the leaf hashes of the canonical records, in ordinal name order.
    /// A record without a name, or a name listed twice, is malformed.
    /// </summary>
    public byte[] ComputeRoot()
    {
        var leaves = new List<byte[]>(Records.Count);
        string? previous = null;
        foreach (var record in Records.OrderBy(r => r.Name, StringComparer.Ordinal))
        {
            if (string.IsNullOrEmpty(record.Name))
                throw new FormatException("A registry record has no name.");
            if (string.Equals(previous, record.Name, StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"The registry snapshot lists '{record.Name}' twice.");
            previous = record.Name;
            using var buf = new MemoryStream();
            using (var w = new Utf8JsonWriter(buf)) WriteRecord(w, record);
            leaves.Add(MerkleLog.LeafHash(buf.ToArray()));
        }
        return MerkleLog.Root(leaves);
    }

    /// <summary>The canonical form of one record: fixed member order, camelCase names.</summary>
    public static void WriteRecord(Utf8JsonWriter w, RegistryRecord r)
    {
        w.WriteStartObject();
        w.WriteString("name", r.Name);
        w.WriteString("owner", r.Owner);
        w.WriteString("docFile", r.DocFile);
        w.WriteNumber("version", r.Version);
        w.WriteString("sig", r.Sig);
        w.WriteString("status", r.Status);
        w.WriteString("proof", r.Proof);
        w.WriteString("ownerId", r.OwnerId);
        w.WriteString("badgeId", r.BadgeId);
        w.WriteString("originDeviceId", r.OriginDeviceId);
        w.WriteString("directPublicKey", r.DirectPublicKey);
        w.WriteString("directEndpoint", r.DirectEndpoint);
        w.WriteString("title", r.Title);
        w.WriteString("headline", r.Headline);
        w.WriteString("storyAuthor", r.StoryAuthor);
        w.WriteString("storyDate", r.StoryDate);
        w.WriteString("storyLocation", r.StoryLocation);
        w.WriteStartArray("tags");
        foreach (var tag in r.Tags) w.WriteStringValue(tag);
        w.WriteEndArray();
        w.WriteString("contentHash", r.ContentHash);
        w.WriteNumber("titleSeq", r.TitleSeq);
        w.WriteNumber("notAfter", r.NotAfter);
        w.WriteNumber("updatedUtc", r.UpdatedUtc);
        w.WriteEndObject();
    }
}
