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
    /// Only Updated and UpToDate count as success. Every other status is a failure.
    /// </summary>
    public bool Ok => Status is SnapshotStatus.Updated or SnapshotStatus.UpToDate;
}
