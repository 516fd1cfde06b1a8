using Prisara.Core.Names;

namespace Prisara.Core.Markup;

/// <summary>
///     The navigation and subresource gates for sealed documents, so the renderer cannot
///     silently regain sockets or network navigation.
/// </summary>
public static class SealedSurfacePolicy
{
    /// <summary>The device address scheme of the Prisara sealed web.</summary>
    public const string Scheme = "jttp";

    /// <summary>Sealed surfaces execute no scripts — runnable code is WebAssembly, not JS.</summary>
    public const bool JavaScriptEnabled = false;

    /// <summary>No sealed document may request anything from a classical network.</summary>
    public const bool NetworkRequestsAllowed = false;

    /// <summary>Strict on-device surfaces: opaque media only, no JavaScript, no framing.</summary>
    public const string ContentSecurityPolicy = "default-src 'none'; script-src 'none'; object-src 'none'; base-uri 'none'; connect-src 'none'; img-src data:; style-src 'none'; font-src 'none'; frame-src 'none'; form-action 'none'; frame-ancestors 'none'";

    /// <summary>True for the trusted <c>jttp</c> scheme, in any letter case.</summary>
    public static bool IsSecureScheme(string scheme)
    {
        // Case is ignored, so "JTTP" passes too.
        return string.Equals(scheme, Scheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     True when <paramref name="address" /> parses as a Prisara address through the route
    ///     grammar — never for file or classical network URLs.
    /// </summary>
    public static bool AllowsTopLevelNavigation(string address)
    {
        // Only the route grammar decides; both parsed parts are discarded.
        return JttpUrl.TryParse(address, out _, out _);
    }

    /// <summary>True when a sealed document may create an attributed, non-request-bearing subresource.</summary>
    public static bool AllowsSubresource(string reference)
    {
        // Blank references fail before either check; a reference passes as inline image data or as
        // a sealed reference.
        return !string.IsNullOrWhiteSpace(reference) && (InlineHtml.IsSafeImageData(reference) || InlineHtml.IsSealedReference(reference));
    }

    /// <summary>Always false; a URI is never dereferenced here.</summary>
    public static bool AllowsNetworkRequest(Uri _)
    {
        // The argument is ignored; the result is the constant, so every URI is refused.
        return NetworkRequestsAllowed;
    }
}
