namespace Prisara.Core.Names;

/// <summary>Where omnibox input goes: a jttp site, the system browser, or a PFS search.</summary>
public enum InputLane
{
    Invalid,
    Jttp,
    OpenWeb,
    Search,
}

/// <summary>The lane, the canonical address for it, and why an address was refused.</summary>
public sealed record NavigationTarget(InputLane Lane, string? Url, string? Reason = null);

public static class InputClassifier
{
    /// <summary>
    /// <c>jttp://…</c> and bare <c>name.tld</c> open a site, absolute http(s) goes to the open web,
    /// and anything else (words, partial names) is a search. A jttp address that does not parse is
    /// refused with the parser's reason.
    /// </summary>
    public static NavigationTarget Classify(string input)
    {
        var text = (input ?? "").Trim();
        if (text.StartsWith("jttp://", StringComparison.OrdinalIgnoreCase))
            return JttpUrl.TryParse(text, out var url, out var error)
                ? new NavigationTarget(InputLane.Jttp, url!.ToString())
                : new NavigationTarget(InputLane.Invalid, null, error);
        if (Uri.TryCreate(text, UriKind.Absolute, out var web) && (web.Scheme == Uri.UriSchemeHttp || web.Scheme == Uri.UriSchemeHttps))
            return new NavigationTarget(InputLane.OpenWeb, web.AbsoluteUri);
        if (text.Length > 0 && !text.Any(char.IsWhiteSpace) && JttpUrl.TryParse("jttp://" + text, out var bare, out _))
            return new NavigationTarget(InputLane.Jttp, bare!.ToString());
        return new NavigationTarget(InputLane.Search, null);
    }
}
