using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Prisara.Core.Util;

/// <summary>
/// The plumbing of this device's own listeners (mail delivery, game seeding): Kestrel serving
/// HTTPS with one certificate, TLS 1.3 only, on one port of every interface.
/// </summary>
internal static class TlsHost
{
    /// <summary>Starts a host serving the routes <paramref name="map"/> adds.</summary>
    /// <exception cref="SocketException">The port is taken.</exception>
    public static WebApplication Start(X509Certificate2 certificate, int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // The default lifetime would take the process's Ctrl+C and SIGTERM for this host alone.
        builder.Services.AddSingleton<IHostLifetime, NoSignals>();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(port, listen =>
            listen.UseHttps(certificate, https => https.SslProtocols = SslProtocols.Tls13)));
        var app = builder.Build();
        map(app);
        try
        {
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch (IOException ex) when (ex.InnerException is AddressInUseException)
        {
            ((IDisposable)app).Dispose();
            throw new SocketException((int)SocketError.AddressAlreadyInUse);
        }
        return app;
    }

    /// <summary>
    /// Stops taking connections; requests still running get two seconds to finish. The stop runs
    /// off the caller's synchronization context, so a UI thread waiting here does not deadlock.
    /// </summary>
    public static void Stop(WebApplication app)
    {
        using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        Task.Run(() => app.StopAsync(grace.Token)).GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
    }

    private sealed class NoSignals : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
