namespace Prisara.Core.Names;

using System.Text.RegularExpressions;

/// <summary>
/// A parsed <c>jttp://</c> address. A jttp host is exactly <c>name.tld</c>
/// (LDH labels, lowercased). Addresses with any other shape are rejected.
/// </summary>
public sealed record JttpUrl(string Host, string Path, string? Query, string? Fragment)
{
    // Invariant, RFC 1035-style label; total label count is fixed at exactly
    // two so there is no ambiguity or nesting in the jttp namespace.
    private static readonly Regex Label = new("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Host belongs to the user namespace (<c>*.custom</c>).</summary>
    public bool IsCustomNamespace =>
        Host.EndsWith(".custom", StringComparison.Ordinal);

    /// <summary>
    /// Rebuilds the canonical form: host already lowercased, path always starting with '/', and a
    /// query or fragment only when non-empty, so a bare "?" or "#" is dropped.
    /// </summary>
    public override string ToString()
    {
        var s = $"jttp://{Host}{Path}";
        if (!string.IsNullOrEmpty(Query)) s += $"?{Query}";
        if (!string.IsNullOrEmpty(Fragment)) s += $"#{Fragment}";
        return s;
    }

    public static bool TryParse(string? input, out JttpUrl? url, out string? error)
    {
        url = null;
        error = null;
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Empty address.";
            return false;
        }

        var rest = input.Trim();
        const string scheme = "jttp://";
        if (!rest.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            error = "jttp addresses must start with jttp://.";
            return false;
        }

        rest = rest[scheme.Length..];

        string? fragment = null;
        // The fragment is cut off before the query is searched, so a '?' inside the fragment never
        // starts a query.
        var hashIndex = rest.IndexOf('#');
        if (hashIndex >= 0)
        {
            fragment = rest[(hashIndex + 1)..];
            rest = rest[..hashIndex];
        }

        string? query = null;
        var queryIndex = rest.IndexOf('?');
        if (queryIndex >= 0)
        {
            query = rest[(queryIndex + 1)..];
            rest = rest[..queryIndex];
        }

        var pathIndex = rest.IndexOf('/');
        var authority = pathIndex >= 0 ? rest[..pathIndex] : rest;
        var path = pathIndex >= 0 ? rest[pathIndex..] : "/";

        if (authority.Length == 0)
        {
            error = "Missing host.";
            return false;
        }

        // Rejecting '@' and ':' outright keeps the host from being read as userinfo or a port
        // before the label check runs.
        if (authority.Contains('@') || authority.Contains(':'))
        {
            error = "Userinfo and ports are not supported in jttp addresses.";
            return false;
        }

        var host = authority.ToLowerInvariant();
        var parts = host.Split('.');
        // Exactly two labels: "a.b.c" and a bare "a" both fail, and an empty label from "a." or
        // ".b" fails the regex.
        if (parts.Length != 2 || parts.Any(l => !Label.IsMatch(l)))
        {
            error = "A jttp host is exactly name.tld (LDH labels, no leading/trailing hyphen).";
            return false;
        }

        // Certain names in the user namespace are reserved and never addressable.
        if (parts[1] == "custom" && parts[0] is "home" or "help" or "mail" or "chat"
            or "settings" or "registry" or "security" or "vault" or "panic"
            or "about" or "debug")
        {
            error = "Reserved namespace.";
            return false;
        }

        // Currently unreachable, since the path is either "/" or cut at the first '/'; it keeps
        // the rule explicit if the split changes.
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }

        // Only whole ".." segments are refused; "/..x" or "/a..b" pass, and a query or fragment is
        // not checked.
        if (path.Contains("/../", StringComparison.Ordinal)
            || path.EndsWith("/..", StringComparison.Ordinal))
        {
            error = "Path traversal is not allowed.";
            return false;
        }

        // Collapse empty query/fragment to null so a bare "?" or "#" means
        // no component at all.
        url = new JttpUrl(host, path,
            string.IsNullOrEmpty(query) ? null : query,
            string.IsNullOrEmpty(fragment) ? null : fragment);
        return true;
    }
}
