using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Prisara.Core.Util;

namespace Prisara.Core.Games;

/// <summary>
/// Gives this install's games to others: on every interface, TLS 1.3 only under the pinned
/// self-signed certificate, <c>GET /v1/game/&lt;sha256&gt;</c> answers the module's bytes, or 404
/// when <paramref name="serveBySha"/> has none.
/// </summary>
public sealed class GameSeedServer(X509Certificate2 certificate, int port, Func<string, byte[]?> serveBySha) : IDisposable
{
    private WebApplication? _app;

    public int Port => port;

    public bool IsRunning => _app is not null;

    /// <exception cref="SocketException">The port is taken.</exception>
    public void Start() => _app ??= TlsHost.Start(certificate, port, app =>
        app.MapGet("/v1/game/{sha}", (string sha) =>
            serveBySha(sha) is { } module ? Results.Bytes(module, "application/wasm") : Results.NotFound()));

    public void Dispose()
    {
        var app = Interlocked.Exchange(ref _app, null);
        if (app is not null) TlsHost.Stop(app);
    }
}
