using System.Net;
using System.Net.Sockets;

namespace Prisara.Core.Mail;

/// <summary>Where a mail node listens, and how to reach the one you are talking to.</summary>
public static class MailEndpoint
{
    /// <summary>The path mail is delivered to on a mail endpoint.</summary>
    public const string Path = "/v1/mail/deliver";

    /// <summary>The well-known mail port, used when nothing else on this machine holds it.</summary>
    public const int DefaultPort = 25;

    /// <summary>This machine's mail endpoint on a specific port.</summary>
    public static string LocalBaseOn(int port)
    {
        return $"https://{LocalAddress()}:{port}";
    }

    /// <summary>Any free port, chosen by the system.</summary>
    public static int PickFreePort() => FreePort();

    /// <summary>This machine's mail endpoint on the port <see cref="PreferredPort"/> picks.</summary>
    public static string LocalBase()
    {
        return $"https://{LocalAddress()}:{PreferredPort()}";
    }

    /// <summary>
    /// When set, <see cref="PreferredPort"/> does not try <see cref="DefaultPort"/> and always picks
    /// a free port.
    /// </summary>
    internal static bool UseFreePortInstead { get; set; }

    /// <summary>
    /// The well-known port when it can be bound right now, otherwise a free one. The port is only
    /// probed, not held: the probe releases it again at once.
    /// </summary>
    public static int PreferredPort()
    {
        // Set, this skips the probe of port 25 altogether, so the result is always a system-chosen
        // port.
        if (UseFreePortInstead) return FreePort();
        try
        {
            // Binding on all interfaces fails when another process holds port 25 or this process
            // may not bind it, and either case falls through to a free port.
            var probe = new TcpListener(IPAddress.Any, DefaultPort);
            probe.Start();
            // The port is released here, so another process can take it before the caller binds;
            // the result is a hint, not a reservation.
            probe.Stop();
            return DefaultPort;
        }
        catch (SocketException)
        {
            return FreePort();
        }
    }

    /// <summary>Pins a mail endpoint: the same host and port, with the key pin as its fragment.</summary>
    public static string WithPin(string endpoint, string pin)
    {
        // The endpoint box asks for host:port, which has no scheme yet.
        if (!endpoint.Contains("://", StringComparison.Ordinal)) endpoint = "https://" + endpoint.Trim();
        // Trim is applied both here and below, so surrounding whitespace never reaches the
        // authority check.
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not "http" and not "https")
            throw new ArgumentException("The mail endpoint must be an address like host:port.", nameof(endpoint));

        // The authority as written must name its own port; Uri would otherwise fill in the
        // scheme's default.
        var authority = endpoint.Trim()[(endpoint.Trim().IndexOf("://", StringComparison.Ordinal) + 3)..];
        // Only the part before any path, fragment or query is checked, so "host:443/x" passes and
        // "host/x:1" does not.
        var hostPart = authority.Split('/', '#', '?')[0];
        // "host:" ends in a colon with no digits and is refused here instead of getting the
        // scheme's default port from Uri.
        if (!hostPart.Contains(':', StringComparison.Ordinal) || hostPart.EndsWith(':'))
            throw new ArgumentException("The mail endpoint needs a port.", nameof(endpoint));

        // 43 characters is the unpadded base64url length of a 32-byte value; only the length is
        // checked here, and Secure checks the alphabet.
        if (pin.Length != 43)
            throw new ArgumentException("That is not a TLS pin.", nameof(pin));

        var port = uri.Port is >= 1 and <= 65535
            ? uri.Port
            : throw new ArgumentException("The mail endpoint has no usable port.", nameof(endpoint));

        // Always written as https, even when the input said http, and any path or query is
        // dropped.
        return $"https://{uri.Host}:{port}#pin={pin}";
    }

    /// <summary>
    /// Splits a pinned mail endpoint into the address to connect to (no fragment — the fragment
    /// never leaves this process) and the pin the certificate must present.
    /// </summary>
    public static (Uri Address, string Pin) Secure(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            throw new FormatException("The recipient mail endpoint is invalid.");

        // The http scheme is refused here rather than upgraded, so an unpinned or plain endpoint
        // never yields an address.
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new FormatException("The recipient advertises an old, unencrypted mail endpoint (http). Mail is only delivered over TLS; ask them to update Prisara and republish.");

        // The fragment must be exactly "#pin=" plus 43 base64url characters (48 in all), with no
        // padding and no further parameters.
        if (!uri.Fragment.StartsWith("#pin=", StringComparison.Ordinal) ||
            uri.Fragment.Length != "#pin=".Length + 43 ||
            !uri.Fragment["#pin=".Length..].All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new FormatException("The recipient's mail endpoint carries no valid TLS key pin, so it cannot be trusted.");

        // GetLeftPart(Authority) keeps scheme, host and port only, so the pin never goes out on
        // the wire.
        var address = new Uri(uri.GetLeftPart(UriPartial.Authority));
        return (address, uri.Fragment["#pin=".Length..]);
    }

    /// <summary>The port a mail endpoint names.</summary>
    public static int PortOf(string endpoint)
    {
        // For an address with no explicit port, Uri supplies the scheme default, e.g. 443 for
        // https.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            uri.Port is < 1 or > 65535)
            throw new FormatException("The mail endpoint has no usable port.");
        return uri.Port;
    }

    /// <summary>A mail endpoint with its host replaced by 127.0.0.1.</summary>
    public static string Loopback(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            throw new FormatException("The recipient mail endpoint is invalid.");

        // Written as WithPin writes an endpoint (no "/" before the fragment), so the two compare.
        return $"{uri.Scheme}://127.0.0.1:{uri.Port}{uri.Fragment}";
    }

    /// <summary>The full delivery URL for a pinned mail endpoint.</summary>
    public static string DeliveryUrl(string endpoint) => new Uri(Secure(endpoint).Address, Path).ToString();

    /// <summary>The first non-loopback IPv4 address of this machine: what a mail node advertises.</summary>
    private static IPAddress LocalAddress()
    {
        try
        {
            // Returns the first match in the order DNS gives, so on a machine with several
            // interfaces the choice follows that order.
            foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    return address;
        }
        catch (SocketException) { }
        return IPAddress.Loopback;
    }

    private static int FreePort()
    {
        // Port 0 lets the system assign a free port; as with PreferredPort, it is released again
        // before return.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

}
