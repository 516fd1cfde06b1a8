using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// The receiving side of direct mail: HTTPS (TLS 1.3, the identity's certificate) on the
/// endpoint's port of every interface. <c>POST /v1/mail/deliver</c> hands the envelope and image
/// to <see cref="MailService.AcceptDeliveryAsync"/>; a refusal answers <c>{"error":…}</c> with the
/// service's status.
/// </summary>
public sealed class MailDeliveryServer
{
    private readonly MailService _service;
    private readonly X509Certificate2 _certificate;
    private WebApplication? _app;

    public MailDeliveryServer(MailService service, string endpoint, X509Certificate2 certificate)
    {
        _service = service;
        // A copy of its own: locking the vault disposes the identity's certificate, and a delivery
        // that still arrives must get its 503, not a broken handshake.
        _certificate = MailTls.Import(MailTls.Export(certificate));
        Port = MailEndpoint.PortOf(endpoint);
    }

    /// <summary>The port of the endpoint this server listens on.</summary>
    public int Port { get; }

    public void Start() => _app ??= TlsHost.Start(_certificate, Port,
        app => app.MapPost(MailEndpoint.Path, (Func<HttpContext, Task<IResult>>)DeliverAsync));

    public void Stop()
    {
        if (_app is not { } app) return;
        _app = null;
        TlsHost.Stop(app);
        _certificate.Dispose();
    }

    private async Task<IResult> DeliverAsync(HttpContext context)
    {
        Delivery? delivery;
        byte[] image;
        try
        {
            delivery = await JsonSerializer.DeserializeAsync<Delivery>(context.Request.Body, MailJson.Options, context.RequestAborted).ConfigureAwait(false);
            image = Convert.FromBase64String(delivery?.Image ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Error("The delivery is unreadable.", HttpStatusCode.BadRequest);
        }
        if (delivery?.Envelope is null || image.Length != delivery.ImageLength)
            return Error("The delivery is incomplete.", HttpStatusCode.BadRequest);

        try
        {
            var stored = await _service.AcceptDeliveryAsync(delivery.Envelope, image, context.RequestAborted).ConfigureAwait(false);
            return Results.Json(new { stored });
        }
        catch (MailServiceException ex)
        {
            return Error(ex.Message, ex.Status ?? HttpStatusCode.InternalServerError);
        }
    }

    private static IResult Error(string message, HttpStatusCode status) =>
        Results.Json(new { error = message }, statusCode: (int)status);

    /// <summary>The body <see cref="MailClient.DeliverAsync"/> sends.</summary>
    private sealed class Delivery
    {
        public MailEnvelope? Envelope { get; set; }
        public string? Image { get; set; }
        public int ImageLength { get; set; }
    }
}
