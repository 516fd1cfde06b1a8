using System.Text.Json;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class RegistryTests
{
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Builds a snapshot whose root hash is computed from its own records, so it passes the
    /// mirror's root check. GeneratedAt differs with each version, so two versions never serialise
    /// alike.
    /// </summary>
    private static byte[] Snapshot(int version, params RegistryRecord[] records)
    {
        var snapshot = new RegistrySnapshot { Version = version, GeneratedAt = 1000 + version, Records = records.ToList() };
        snapshot.RootHash = Hashing.Hex(snapshot.ComputeRoot());
        return JsonSerializer.SerializeToUtf8Bytes(snapshot, Camel);
    }

    [Fact]
    public void SignedSnapshotIsAppliedTamperingIsRefusedAndAChangedOwnerIsFlagged()
    {
        using var issuer = RegistrySigningKeyPair.Generate();
        using var verifier = issuer.Public.CreateVerifier();
        var state = new MirrorState();

        var first = Snapshot(1, new RegistryRecord { Name = "quiet.custom", OwnerId = "kb1alice" });
        var applied = RegistryMirror.Apply(state, first, issuer.Sign(first), verifier);
        Assert.Equal(SnapshotStatus.Accepted, applied.Status);
        Assert.Equal(PinVerdict.FirstSeen, Assert.Single(applied.Changes).Verdict);

        var second = Snapshot(2, new RegistryRecord { Name = "quiet.custom", OwnerId = "kb1mallory" });
        var signature = issuer.Sign(second);
        var tampered = (byte[])second.Clone();
        // Flips one bit in the signed bytes after signing, so the signature no longer matches. The
        // refused snapshot must leave the mirror at version 1.
        tampered[^3] ^= 1;
        Assert.Equal(SnapshotStatus.BadSignature, RegistryMirror.Apply(state, tampered, signature, verifier).Status);
        Assert.Equal(1, state.Version);

        var changed = RegistryMirror.Apply(state, second, signature, verifier);
        Assert.Equal(PinVerdict.Changed, Assert.Single(changed.Changes).Verdict);
        // The lookup uses another case on purpose, because pins are keyed case-insensitively. The
        // new owner waits as pending until the change is approved.
        Assert.NotNull(state.Pins["QUIET.custom"].PendingFingerprint);
        // A flagged owner change still counts as a successful sync.
        Assert.True(new RegistrySyncResult(changed.Status, changed.Detail, 2, changed.Changes).Ok);

        Assert.True(RegistryMirror.ApproveChange(state, "quiet.custom"));
        Assert.Equal(changed.Changes[0].Fingerprint, state.Pins["quiet.custom"].OwnerFingerprint);
    }

    [Fact]
    public void MirrorRefusesUnverifiedStaleForkedAndInconsistentSnapshots()
    {
        using var issuer = RegistrySigningKeyPair.Generate();
        using var verifier = issuer.Public.CreateVerifier();
        var state = new MirrorState();
        var v2 = Snapshot(2, new RegistryRecord { Name = "a.custom", OwnerId = "kb1a" });
        Assert.Equal(SnapshotStatus.NoVerifier, RegistryMirror.Apply(state, v2, issuer.Sign(v2), null).Status);
        Assert.Equal(SnapshotStatus.Accepted, RegistryMirror.Apply(state, v2, issuer.Sign(v2), verifier).Status);
        Assert.Equal(SnapshotStatus.AlreadyCurrent, RegistryMirror.Apply(state, v2, issuer.Sign(v2), verifier).Status);

        // Same version as the applied snapshot but different records: this is equivocation, not
        // AlreadyCurrent.
        var fork = Snapshot(2, new RegistryRecord { Name = "b.custom" });
        Assert.Equal(SnapshotStatus.Equivocation, RegistryMirror.Apply(state, fork, issuer.Sign(fork), verifier).Status);
        var old = Snapshot(1);
        Assert.Equal(SnapshotStatus.Stale, RegistryMirror.Apply(state, old, issuer.Sign(old), verifier).Status);

        // A root hash that cannot match the records, with the snapshot otherwise valid and newer.
        var badRoot = JsonSerializer.SerializeToUtf8Bytes(new RegistrySnapshot { Version = 3, RootHash = new string('0', 64), Records = [new RegistryRecord { Name = "a.custom" }] }, Camel);
        Assert.Equal(SnapshotStatus.BadRoot, RegistryMirror.Apply(state, badRoot, issuer.Sign(badRoot), verifier).Status);
        // Two names that differ only by case count as duplicates, so the snapshot is malformed.
        var twice = JsonSerializer.SerializeToUtf8Bytes(new RegistrySnapshot { Version = 3, Records = [new RegistryRecord { Name = "a.custom" }, new RegistryRecord { Name = "A.custom" }] }, Camel);
        Assert.Equal(SnapshotStatus.Malformed, RegistryMirror.Apply(state, twice, issuer.Sign(twice), verifier).Status);
    }

    [Fact]
    public void ShieldStateRoundTripsWithCaseInsensitivePins()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path);
        // After the round trip, the upper-case lookup shows the case-insensitive comparer survives
        // saving and loading.
        var state = new MirrorState { Version = 4, RootHash = "ab" };
        state.Pins["quiet.custom"] = new RegistryPin { Name = "quiet.custom", OwnerFingerprint = "f1", PendingFingerprint = "f2" };
        RegistryStateStore.Save(paths, state);

        var loaded = RegistryStateStore.Load(paths);
        Assert.Equal(4, loaded.Version);
        Assert.Equal("f2", loaded.Pins["QUIET.CUSTOM"].PendingFingerprint);
    }
}
