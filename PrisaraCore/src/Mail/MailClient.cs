/*
 * Wraps the HTTP calls for mail: registering and looking up identity bundles against a
 * configurable directory base, and posting a sealed envelope straight to a recipient's own
 * endpoint. Registration and lookup use the shared pooled client and go through the HttpRetry
 * policy. Delivery builds a short-lived pinned client for each call and sends once. Every response
 * passes through ParseAsync, which turns unreadable bodies and non-success statuses into
 * MailServiceException carrying the status code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Prisara.Core.Util;

namespace Prisara.Core.Mail
{
    /// <summary>A Pinwheel lookup or mail-endpoint operation failed with a useful HTTP status.</summary>
    public sealed class MailServiceException : Exception
    {
        /// <summary>
        /// Status stays null for failures that did not come from an HTTP reply, such as a lookup
        /// document with no bundle or a malformed recipient endpoint.
        /// </summary>
        public MailServiceException(string message, HttpStatusCode? status = null, Exception? inner = null)
            : base(message, inner) => Status = status;

        public HttpStatusCode? Status { get; }
    }

    /// <summary>
    /// Resolves the small Pinwheel identity document and submits a mail envelope.
    /// Keep one instance around when sending repeatedly.
    /// </summary>
    public sealed class MailClient : IDisposable
    {
        public const string DefaultBase = "https://mail.example/apicalls";
        internal const int MaxAttempts = 4;

        /// <summary>The Pinwheel base a client uses when none is given; points mail at another directory.</summary>
        public static string BaseUrl { get; set; } = DefaultBase;

        // A short connect timeout treats a hang as a failure (and a retry) rather than a wait.
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Used by RegisterAsync and LookupAsync; DeliverAsync sends through its own pinned client
        /// instead.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Uri _baseUri;
        /// <summary>
        /// True only when the constructor built the client itself; Dispose checks it so a
        /// caller-supplied HttpClient is left for the caller to dispose.
        /// </summary>
        private readonly bool _ownsHttp;

        /// <summary>baseUrl overrides the default Pinwheel base; http replaces the owned client.</summary>
        public MailClient(string? baseUrl = null, HttpClient? http = null)
        {
            _ownsHttp = http is null;
            // With redirects off, a 3xx reply reaches ParseAsync as a non-success status instead
            // of being followed. The 60-second timeout applies to each request, and 8 * 1024 *
            // 1024 = 8,388,608 is the limit handed to HttpLimits.Limit.
            _http = HttpLimits.Limit(http ?? new(new SocketsHttpHandler
            {
                ConnectTimeout = ConnectTimeout,
                AllowAutoRedirect = false,
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(10),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            }) { Timeout = TimeSpan.FromSeconds(60) }, 8 * 1024 * 1024);
            // This adds to the default headers of whichever client is used, including one the
            // caller passed in.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("PrisaraMail/0.1");
            var b = baseUrl ?? BaseUrl;
            // The trailing slash matters for relative resolution: with a base ending in
            // "/apicalls", combining it with "v1/mail/lookup" would replace that last segment,
            // while "/apicalls/" keeps it and yields ".../apicalls/v1/mail/lookup".
            _baseUri = new Uri(b.EndsWith('/') ? b : b + "/", UriKind.Absolute);
        }

        /// <summary>
        /// Puts a device-signed identity bundle on Pinwheel, sending only a SHA-256 hash of the token.
        /// </summary>
        public async Task RegisterAsync(MailIdentityBundle bundle, string token, CancellationToken cancellationToken = default)
        {
            // Only the hex form of the token's 32-byte SHA-256 digest is sent, never the token
            // itself. It is computed once, outside the retry lambda, so every attempt posts the
            // same value.
            var tokenHash = Hashing.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
            await WithRetryAsync(async ct =>
            {
                using var response = await PostJsonAsync(new Uri(_baseUri, "v1/mail/identity"),
                    new { bundle, tokenHash }, ct).ConfigureAwait(false);
                await ReadObjectAsync(response, "identity", ct).ConfigureAwait(false);
                // The value is discarded; WithRetryAsync is generic and needs some result back.
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Runs one operation on the shared transient-failure policy (<see cref="HttpRetry" />).</summary>
        private static Task<T> WithRetryAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
            => HttpRetry.RunAsync(operation, cancellationToken);

        public async Task<MailIdentityBundle> LookupAsync(string shortId, CancellationToken cancellationToken = default)
        {
            // Only the digits of the ID count; canonicalize before the request.
            var normalized = new string([.. shortId.Where(char.IsAsciiDigit)]);
            // Example: "1234-5678" and "1234 5678" both normalise to "12345678", while seven or
            // nine digits are rejected before any request is made.
            if (normalized.Length != 8) throw new ArgumentException("A PFS ID is exactly eight digits.", nameof(shortId));
            // Safe to retry on transient failure: a lookup is an idempotent read.
            using var document = await WithRetryAsync(async ct =>
            {
                // normalized holds only ASCII digits, so it goes into the query string without
                // escaping.
                using var response = await _http.GetAsync(new Uri(_baseUri, $"v1/mail/lookup?short={normalized}"), ct).ConfigureAwait(false);
                // Each attempt disposes its response, but the returned JsonDocument outlives it
                // and is disposed by the outer using after the bundle has been read.
                return await ParseAsync(response, "lookup", ct).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // A success reply whose root lacks a "bundle" object is still treated as a failure,
            // reported without a status.
            if (!document.RootElement.TryGetProperty("bundle", out var bundleElement) || bundleElement.ValueKind != JsonValueKind.Object)
                throw new MailServiceException("The Pinwheel lookup did not return a mail identity.");
            var bundle = bundleElement.Deserialize<MailIdentityBundle>(MailJson.Options)
                ?? throw new MailServiceException("The Pinwheel mail identity is unreadable.");
            // Checked before returning, so callers receive a bundle that has already gone through
            // Validate.
            bundle.Validate();
            return bundle;
        }

        public async Task DeliverAsync(MailIdentityBundle recipient, MailEnvelope envelope, byte[] image, CancellationToken cancellationToken = default)
        {
            // Checked before any network work. The image is sent as Base64, so the request body is
            // roughly four thirds of its length plus the envelope.
            if (image.Length > MailCrypto.MaxImageBytes) throw new ArgumentException("The sealed mail image is too large.", nameof(image));
            if (string.IsNullOrWhiteSpace(recipient.Endpoint)) throw new MailServiceException("The recipient has not advertised a direct mail endpoint.");
            Uri endpointBase; string pin;
            // Secure supplies both the endpoint base and the pin for PinnedHttp; its
            // FormatException is rewrapped so callers deal with a single mail exception type.
            try { (endpointBase, pin) = MailEndpoint.Secure(recipient.Endpoint); }
            catch (FormatException exception) { throw new MailServiceException(exception.Message, inner: exception); }
            // A fresh client for each delivery, disposed when the method returns, with a 30-second
            // timeout and 64 * 1024 = 65,536 as its limit; this request is not retried.
            using var http = PinnedHttp.Create(pin, TimeSpan.FromSeconds(30), 64 * 1024);
            // The leading slash makes "/v1/mail/deliver" an absolute path, so any path in
            // endpointBase is replaced rather than extended. imageLength carries the raw byte
            // count alongside the Base64 text.
            using var response = await PostJsonAsync(http, new Uri(endpointBase, "/v1/mail/deliver"),
                new { envelope, image = Convert.ToBase64String(image), imageLength = image.Length }, cancellationToken).ConfigureAwait(false);
            // Only a success status and a parseable JSON body are required; the reply's content is
            // then discarded.
            await ReadObjectAsync(response, "deliver", cancellationToken).ConfigureAwait(false);
        }

        private Task<HttpResponseMessage> PostJsonAsync(Uri uri, object body, CancellationToken cancellationToken)
            => PostJsonAsync(_http, uri, body, cancellationToken);

        /// <summary>
        /// The request message is disposed on return, while the response passes to the caller, who
        /// must dispose it.
        /// </summary>
        private static async Task<HttpResponseMessage> PostJsonAsync(HttpClient http, Uri uri, object body, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = new StringContent(JsonSerializer.Serialize(body, MailJson.Options), Encoding.UTF8, "application/json");
            return await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<JsonDocument> ParseAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonDocument document;
            // The body is parsed before the status is checked, so a failure reply that is not JSON
            // is reported as unreadable and still carries its status code.
            try { document = JsonDocument.Parse(body); }
            catch (JsonException) { throw new MailServiceException($"The mail endpoint returned an unreadable response for {action} ({(int)response.StatusCode}).", response.StatusCode); }
            if (!response.IsSuccessStatusCode)
            {
                using (document)
                {
                    // The service's "error" string becomes the message when present; otherwise a
                    // generic text with the numeric status is used, e.g. "The mail endpoint
                    // returned 404 for lookup.".
                    var message = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
                    throw new MailServiceException(message ?? $"The mail endpoint returned {(int)response.StatusCode} for {action}.", response.StatusCode);
                }
            }
            // On success the caller owns the document and must dispose it.
            return document;
        }

        private static async Task ReadObjectAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
        {
            using var document = await ParseAsync(response, action, cancellationToken).ConfigureAwait(false);
            // The parsed root is read only to touch it; what matters is ParseAsync's error
            // handling, after which the document is released.
            _ = document.RootElement.ValueKind;
        }

        /// <summary>
        /// Only a client this instance created is disposed; the static BaseUrl and any caller-owned
        /// client are untouched.
        /// </summary>
        public void Dispose() { if (_ownsHttp) _http.Dispose(); }
    }
}
