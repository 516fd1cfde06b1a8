namespace Prisara.Core.Util;

using System.Text;

public static class Utf8 {
    public static byte[] Bytes(string value) => Encoding.UTF8.GetBytes(value);
}
