namespace Prisara.Core.Util;

using System.Text.RegularExpressions;

public static partial class SafeNames {
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")]
    private static partial Regex HostPattern();

    public static string RequireHost(string value) => Require(value, HostPattern());

    private static string Require(string value, Regex pattern) {
        if (string.IsNullOrWhiteSpace(value) || !pattern.IsMatch(value)) {
            throw new ArgumentException("Invalid safe value.");
        }
        return value;
    }
}
