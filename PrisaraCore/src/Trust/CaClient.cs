using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Prisara.Core.Ownership;

namespace Prisara.Core.Trust;

/// <summary>
/// The browser's half of <see cref="CaService.Countersign"/>: the receipt is POSTed to the CA as
/// its certificate JSON, and the CA answers with the seal, or with <c>{code, message}</c> and a 4xx
/// status when it will not countersign.
/// </summary>
public static class CaClient
{
    /// <exception cref="CaRejectedException">The CA refused the receipt.</exception>
    public static async Task<CaSeal> CountersignAsync(HttpClient http, string caUrl, OwnershipCert cert,
        CancellationToken ct = default)
    {
        using var body = new ByteArrayContent(cert.ToBytes());
        body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.PostAsync(caUrl, body, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 400 and < 500)
        {
            Refusal? refusal = null;
            try { refusal = await response.Content.ReadFromJsonAsync<Refusal>(TrustJson.Options, ct).ConfigureAwait(false); }
            catch (JsonException) { }
            if (refusal is { Code.Length: > 0 }) throw new CaRejectedException(refusal.Code, refusal.Message);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CaSeal>(TrustJson.Options, ct).ConfigureAwait(false)
            ?? throw new JsonException("The CA answered without a seal.");
    }

    private sealed class Refusal
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
    }
}

/// <summary>
/// What the CA serves about revocations: its latest signed list, and its issuing certificate,
/// which an issuer-signed list is checked with.
/// </summary>
public sealed class RevocationNotice
{
    public RevocationList? Revocations { get; set; }
    public IssuerCertificate? Issuer { get; set; }
}
