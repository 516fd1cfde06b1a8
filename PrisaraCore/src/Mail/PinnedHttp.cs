using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Prisara.Core.Mail;

/// <summary>An HTTP client that trusts exactly one certificate: the one a contact's card pins.</summary>
public static class PinnedHttp
{
    /// <summary>
    /// Every connection made by this client succeeds only if the presented certificate matches the
    /// pin.
    /// </summary>
    public static HttpClient Create(string pin,
                                    TimeSpan timeout,
                                    long maxResponseBytes) => new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        SslOptions = new SslClientAuthenticationOptions
        {
            // TLS 1.3 only; trust rests on the certificate's key matching the pin.
            EnabledSslProtocols = SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, certificate, _, _) => MailTls.PinMatches(certificate, pin)
        }
    })
    {
        // Timeout covers the whole request, while ConnectTimeout above caps only the TCP connect
        // at ten seconds.
        Timeout = timeout,
        // A response must not be able to exhaust memory: every body read on this client is bounded.
        MaxResponseContentBufferSize = maxResponseBytes
    };
}
