namespace Prisara.Core.Session;

/// <summary>
/// Ownership check result; Verified and VerifiedDetail default to unverified and empty, so callers
/// may omit them.
/// </summary>
public sealed record OwnershipStatus(
    bool Owned,
    string OwnerId,
    string BadgeId,
    string Detail,
    bool Verified = false,
    string VerifiedDetail = "");
