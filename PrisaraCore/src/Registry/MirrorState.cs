namespace Prisara.Core.Registry;

/// <summary>The verifier a mirror checks each snapshot with before it parses it.</summary>
public interface IRegistrySnapshotVerifier
{
    bool Verify(ReadOnlySpan<byte> payload, string? signature);
}

/// <summary>The outcome of applying a snapshot, also the status of a registry sync.</summary>
public enum SnapshotStatus
{
    NoVerifier,
    BadSignature,
    Malformed,
    Stale,
    BadRoot,
    AlreadyCurrent,
    Equivocation,
    Accepted,
}

public enum PinVerdict
{
    Unpinned,
    FirstSeen,
    Unchanged,
    Changed,
}

public sealed record PinChange(string Name, PinVerdict Verdict, string? Fingerprint = null);

public sealed record SnapshotResult(SnapshotStatus Status, string Detail, IReadOnlyList<PinChange> Changes);

/// <summary>The owner fingerprint pinned for one name, and a changed one waiting for approval.</summary>
public sealed class RegistryPin
{
    public string Name { get; set; } = "";
    public string OwnerFingerprint { get; set; } = "";
    public string? PendingFingerprint { get; set; }
    public long FirstSeenUtc { get; set; }
    public long PinnedUtc { get; set; }
    public long? ChangedUtc { get; set; }
}

/// <summary>What the mirror has accepted so far: the snapshot version and root, and the pins.</summary>
public sealed class MirrorState
{
    public int Version { get; set; }
    public string RootHash { get; set; } = "";
    public long GeneratedAt { get; set; }
    public Dictionary<string, RegistryPin> Pins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
