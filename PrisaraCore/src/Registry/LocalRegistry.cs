/*
 * Keeps the device's registry of names as one JSON file at paths.Registry, holding a RegistryFile
 * with a list of RegistryRecord entries. Close, ReopenIfClosed and NoteContentMismatch each load
 * the whole file, change one record found through Resolve, and write the whole file back with
 * Save. Upsert changes an already loaded RegistryFile and leaves saving to its caller. Names are
 * matched ignoring case, and the status predicates only read a record.
 */
using System.Text.Json;

namespace Prisara.Core.Registry;

/// <summary>
/// A local registry record.
/// </summary>
public sealed class RegistryRecord
{
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "kb1dev";
    public string DocFile { get; set; } = "";
    public int Version { get; set; } = 1;
    public string Sig { get; set; } = "";
    public string Status { get; set; } = "active";
    /// <summary>
    /// Null when no proof is held; IsVerified accepts only "txt:" followed by 64 hex digits, 68
    /// characters in all.
    /// </summary>
    public string? Proof { get; set; }
    public string OwnerId { get; set; } = "";
    public string BadgeId { get; set; } = "";
    public string OriginDeviceId { get; set; } = "";
    public string DirectPublicKey { get; set; } = "";
    public string DirectEndpoint { get; set; } = "";
    public string Title { get; set; } = "";
    public string Headline { get; set; } = "";
    public string StoryAuthor { get; set; } = "";
    public string StoryDate { get; set; } = "";
    public string StoryLocation { get; set; } = "";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string ContentHash { get; set; } = "";
    public int TitleSeq { get; set; }
    public long NotAfter { get; set; }
    public long UpdatedUtc { get; set; }
    public int ContentMismatchCount { get; set; }
    public long LastContentMismatchUtc { get; set; }
}

public sealed class RegistryFile
{
    public int Version { get; set; } = 1;
    public List<RegistryRecord> Records { get; set; } = new();
}

public static class LocalRegistry
{
    /// <summary>
    /// Indenting only affects writing; LoadOrEmpty reads with default options, which match the same
    /// PascalCase property names that Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static RegistryFile LoadOrEmpty(Util.DataPaths paths)
    {
        // A missing file, or a file whose JSON is the literal null, yields an empty registry with
        // Version 1; malformed JSON throws from the deserializer.
        if (!File.Exists(paths.Registry))
            return new RegistryFile();
        return JsonSerializer.Deserialize<RegistryFile>(File.ReadAllText(paths.Registry)) ?? new RegistryFile();
    }

    public static void Save(Util.DataPaths paths, RegistryFile file)
    {
        paths.Ensure();
        File.WriteAllText(paths.Registry, JsonSerializer.Serialize(file, Json));
    }

    /// <summary>
    /// Comparison ignores case, and the first record in list order wins.
    /// </summary>
    public static RegistryRecord? Resolve(RegistryFile file, string host) =>
        file.Records.FirstOrDefault(r => string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase));

    /// <summary>True only with a txt: proof followed by 64 hex digits.</summary>
    public static bool IsVerified(RegistryRecord record) =>
        record.Proof is { Length: 68 } p &&
        p.StartsWith("txt:", StringComparison.Ordinal) &&
        p[4..].All(Uri.IsHexDigit);

    /// <summary>True only while the record carries a renewal badge and is not closed.</summary>
    public static bool IsOwned(RegistryRecord record) =>
        !string.IsNullOrWhiteSpace(record.BadgeId) && record.Status != "closed";

    /// <summary>True only for a closed record.</summary>
    public static bool IsClosed(RegistryRecord record) =>
        string.Equals(record.Status, "closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Close is an offline copy change: no package resign, no version increment.</summary>
    public static void Close(Util.DataPaths paths, string host)
    {
        var file = LoadOrEmpty(paths);
        // An unknown host throws instead of creating a record, so Close never adds entries.
        var record = Resolve(file, host) ??
                     throw new KeyNotFoundException($"No record for '{host}'.");
        record.Status = "closed";
        Save(paths, file);
    }

    public static void ReopenIfClosed(Util.DataPaths paths, string host)
    {
        var file = LoadOrEmpty(paths);
        var record = Resolve(file, host);
        // Unlike Close, an unknown host is ignored and nothing is written.
        if (record is null)
            return;
        // Status becomes active whatever it was before, and the file is saved even when the record
        // was not closed.
        record.Status = "active";
        Save(paths, file);
    }

    /// <summary>
    /// Notes one more place whose copy of this name failed its own integrity check.  Never suspends
    /// the name; it only counts and timestamps the mismatch.
    /// </summary>
    public static int NoteContentMismatch(Util.DataPaths paths, string host)
    {
        var file = LoadOrEmpty(paths);
        var record = Resolve(file, host) ??
                     throw new KeyNotFoundException($"No record for '{host}'.");
        record.ContentMismatchCount++;
        record.LastContentMismatchUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Save(paths, file);
        return record.ContentMismatchCount;
    }

    /// <summary>
    /// Changes only the in-memory file. A new host starts at Version 1; an existing record keeps
    /// its other fields, takes the new DocFile and goes up one version, for example from 3 to 4.
    /// </summary>
    public static RegistryRecord Upsert(RegistryFile file, string host, string docFile)
    {
        var existing = Resolve(file, host);
        if (existing is null)
        {
            var record = new RegistryRecord { Name = host, DocFile = docFile, Version = 1 };
            file.Records.Add(record);
            // Both branches re-sort by ordinal, case-sensitive name so the saved file keeps a
            // stable order, even though Resolve ignores case.
            file.Records.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return record;
        }

        existing.DocFile = docFile;
        existing.Version += 1;
        file.Records.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return existing;
    }
}
