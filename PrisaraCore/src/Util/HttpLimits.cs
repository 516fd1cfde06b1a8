namespace Prisara.Core.Util;

/// <summary>Caps on what an HTTP client will read.</summary>
public static class HttpLimits
{
    /// <summary>
    /// Bounds every buffered response body of <paramref name="http"/> to
    /// <paramref name="maxResponseBytes"/>; a larger body fails the request. Returns the same client.
    /// </summary>
    public static HttpClient Limit(HttpClient http, long maxResponseBytes)
    {
        http.MaxResponseContentBufferSize = maxResponseBytes;
        return http;
    }
}
