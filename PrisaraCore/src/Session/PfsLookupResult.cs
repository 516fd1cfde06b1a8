/*
 * Immutable value-equal record pairing a lookup response with its session ID, key, salt and
 * sealed-message byte sizes.
 */
using Prisara.Core.Registry;

namespace Prisara.Core.Session;

public sealed record PfsLookupResult(
    LookupResponse Response,
    string SessionId,
    int ClientKeyBytes,
    int ServerKeyBytes,
    int SaltBytes,
    int SealedQueryBytes,
    int SealedResponseBytes,
    string KeyFingerprint);
