namespace Prisara.Core.Util;


public static class B64u {
    public static string Encode(ReadOnlySpan<byte> data) {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');
    }
    public static byte[] Decode(string value) {
        var s = value.Replace('-', '+').Replace('_', '/');
        s = (s.Length % 4) switch {
            2 => s + "==",
            3 => s + "=",
            0 => s,
            _ => throw new FormatException("Invalid base64url length.")
        };
        return Convert.FromBase64String(s);
    }
}
