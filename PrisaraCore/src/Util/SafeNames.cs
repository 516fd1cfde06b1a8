namespace Prisara.Core.Util;

using System.Text.RegularExpressions;

public static partial class SafeNames {
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")]
    private static partial Regex HostPattern();

    public static string RequireHost(string value) => Require(value, HostPattern());

    /// <summary>
    /// The full path of <paramref name="relative"/> (slashes of either kind) under
    /// <paramref name="root"/>, or null when it is rooted, empty, or climbs out of root.
    /// </summary>
    public static string? ResolveUnder(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) {
            return null;
        }
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? full : null;
    }

    private static string Require(string value, Regex pattern) {
        if (string.IsNullOrWhiteSpace(value) || !pattern.IsMatch(value)) {
            throw new ArgumentException("Invalid safe value.");
        }
        return value;
    }
}
