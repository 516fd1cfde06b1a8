namespace Prisara.Core.Util;

using System.Security.Cryptography;

public static class Hashing {
    public static byte[] Sha256(params byte[][] parts) {
        using var h = SHA256.Create();
        foreach (var p in parts) h.TransformBlock(p, 0, p.Length, null, 0);
        h.TransformFinalBlock([], 0, 0);
        return h.Hash!;
    }
    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(data).ToLowerInvariant();
}
