/*
 * Accepts signed registry snapshots into a mutable MirrorState and tracks an owner fingerprint per
 * name, pinned on first sight. Apply checks the verifier and signature, then parses the payload,
 * recomputes the Merkle root and compares it with the claimed root before handing over to
 * AcceptVerified. AcceptVerified rejects older versions and flags a different root under the
 * current version. Otherwise it updates pins and advances version, root and timestamp.
 * EvaluatePins parks fingerprint changes as pending, and ApproveChange promotes them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Registry;

/// <summary>SSH-style pinning over registry identities.</summary>
public static class RegistryMirror
{
    /// <summary>
    /// Accept a signed snapshot. Verification happens before any JSON parsing:
    /// an unverified payload is never trusted as data, not even to be rejected later.
    /// </summary>
    public static SnapshotResult Apply(MirrorState state, byte[] payload, string? signature,
                                       IRegistrySnapshotVerifier? verifier, long? nowUnix = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(payload);

        // Without a verifier every payload is refused. There is no unsigned fallback.
        if (verifier is null)
            return Failure(SnapshotStatus.NoVerifier,
                "No registry verifier is configured; unsigned snapshots are refused.");

        if (!verifier.Verify(payload, signature))
            return Failure(SnapshotStatus.BadSignature, "The registry snapshot signature did not verify.");

        RegistrySnapshot snapshot;
        byte[] rootBytes;
        try
        {
            // Only JsonException and FormatException map to Malformed. Any other exception from
            // parsing or root computation goes to the caller.
            snapshot = RegistrySnapshot.Parse(payload);
            rootBytes = snapshot.ComputeRoot();
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Failure(SnapshotStatus.Malformed, ex.Message);
        }

        if (snapshot.Version < state.Version)
            return Failure(SnapshotStatus.Stale,
                $"Snapshot v{snapshot.Version} is older than the accepted v{state.Version}.");

        // DecodeHex returns an empty array for anything but 64 valid hex characters. A short or
        // garbled claimed root therefore fails the length check and reports BadRoot instead of
        // throwing.
        var claimed = DecodeHex(snapshot.RootHash);
        if (claimed.Length != rootBytes.Length ||
            !CryptographicOperations.FixedTimeEquals(claimed, rootBytes))
            return Failure(SnapshotStatus.BadRoot, "The records do not match the snapshot's Merkle root.");

        // The hex of the locally computed root is stored, not the snapshot's own string. That
        // gives state.RootHash one form for the later ordinal comparison.
        return AcceptVerified(state, snapshot.Version, snapshot.GeneratedAt,
            Hashing.Hex(rootBytes), snapshot.Records, nowUnix);
    }

    /// <summary>Pin changes are evaluated only after signature and root checks pass.</summary>
    public static SnapshotResult AcceptVerified(MirrorState state, int version, long generatedAt,
                                                string rootHex, IReadOnlyList<RegistryRecord> records,
                                                long? nowUnix = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(records);

        if (version < state.Version)
            return Failure(SnapshotStatus.Stale,
                $"Snapshot v{version} is older than the accepted v{state.Version}.");

        // At the same version, an identical root is a no-op and a different root is Equivocation,
        // and neither path touches state. For example, state at v7 with root A given a v7 snapshot
        // with root B returns Equivocation and keeps A.
        if (version == state.Version)
            return string.Equals(rootHex, state.RootHash, StringComparison.Ordinal)
                ? new SnapshotResult(SnapshotStatus.AlreadyCurrent, "This snapshot is already applied.", [])
                : Failure(SnapshotStatus.Equivocation,
                    $"Two different snapshots claim v{version}; trust is frozen until this is resolved.");

        // Pins are updated before the version fields, and everything mutates the passed state in
        // place. Persisting it is left to the caller.
        var changes = EvaluatePins(state, records, nowUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        state.Version = version;
        state.RootHash = rootHex;
        state.GeneratedAt = generatedAt;

        return new SnapshotResult(SnapshotStatus.Accepted, "", changes);
    }

    public static bool ApproveChange(MirrorState state, string name, long? nowUnix = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Returns false and changes nothing when the name is unknown or has no pending
        // fingerprint.
        if (!state.Pins.TryGetValue(name, out var pin) || pin.PendingFingerprint is null) return false;
        var now = nowUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        pin.OwnerFingerprint = pin.PendingFingerprint;
        pin.PendingFingerprint = null;
        pin.PinnedUtc = now;
        // Clearing ChangedUtc lets the next change start a fresh timestamp in EvaluatePins.
        pin.ChangedUtc = null;
        return true;
    }

    public static string FingerprintOf(RegistryRecord record)
    {
        // OwnerId takes precedence over DirectPublicKey. The owner:/direct: prefixes keep an owner
        // id and a direct key with the same text from hashing alike. A record with neither gets an
        // empty fingerprint and is reported as Unpinned.
        var basis = !string.IsNullOrWhiteSpace(record.OwnerId) ? "owner:" + record.OwnerId
                  : !string.IsNullOrWhiteSpace(record.DirectPublicKey) ? "direct:" + record.DirectPublicKey
                  : "";
        return basis.Length == 0 ? "" : Hashing.Hex(SHA256.HashData(Utf8.Bytes(basis)));
    }

    private static List<PinChange> EvaluatePins(MirrorState state, IEnumerable<RegistryRecord> records, long now)
    {
        var changes = new List<PinChange>();
        foreach (var record in records)
        {
            var fp = FingerprintOf(record);
            if (fp.Length == 0)
            {
                changes.Add(new PinChange(record.Name, PinVerdict.Unpinned));
                continue;
            }

            // Pins are keyed by record name. A name repeated within one snapshot meets the pin its
            // first occurrence created, so a differing second fingerprint is reported as Changed.
            if (!state.Pins.TryGetValue(record.Name, out var pin))
            {
                state.Pins[record.Name] = new RegistryPin
                {
                    Name = record.Name, OwnerFingerprint = fp, FirstSeenUtc = now, PinnedUtc = now,
                };
                changes.Add(new PinChange(record.Name, PinVerdict.FirstSeen, fp));
            }
            else if (string.Equals(pin.OwnerFingerprint, fp, StringComparison.Ordinal))
            {
                pin.PendingFingerprint = null;     // change reverted before the user reacted
                pin.ChangedUtc = null;
                changes.Add(new PinChange(record.Name, PinVerdict.Unchanged));
            }
            else
            {
                pin.PendingFingerprint = fp;
                // ??= keeps the time a change was first seen. If a change is seen at 100 and again
                // at 200 with another fingerprint, ChangedUtc stays 100 while PendingFingerprint
                // becomes the newer one.
                pin.ChangedUtc ??= now;
                changes.Add(new PinChange(record.Name, PinVerdict.Changed, fp));
            }
        }
        return changes;
    }

    private static SnapshotResult Failure(SnapshotStatus status, string detail) => new(status, detail, []);

    private static byte[] DecodeHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != 64) return [];
        try { return Convert.FromHexString(hex); } catch (FormatException) { return []; }
    }
}
