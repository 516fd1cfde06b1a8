/*
 * Downloads a game's bytes for a signed card by asking peer endpoints one after another.
 * `FetchAsync` first verifies the card, then walks the distinct endpoints, turning each into an
 * address and pin with `MailEndpoint.Secure`. It hands each one to `FetchOneAsync`, which requests
 * /v1/game/{sha256} over a pinned client and accepts only a body of exactly the card's size and
 * hash. The first good answer is returned. Failed sources are collected, and at most the first
 * three of them are named in the final error.
 */
using System.Net.Http;
using System.Security.Authentication;
using Prisara.Core.Mail;

namespace Prisara.Core.Games;

/// <summary>
/// Games arrive from the same people mail does, over the one pinning client.
/// </summary>
public static class GameDownloader
{
    /// <summary>
    /// Counts distinct endpoints that were tried, including those whose address fails to parse.
    /// </summary>
    public const int MaxSourcesTried = 8;

    /// <summary>
    /// The bytes the card names, from the first address that offers them and can prove
    /// it. The bytes are checked against the signed SHA-256 and size before they are
    /// returned, so a liar, a stale copy and a wrong file are the same answer to the
    /// code above: somewhere else to ask.
    /// </summary>
    public static async Task<byte[]> FetchAsync(GameCard card, IEnumerable<string> endpoints,
        Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Verifying first means the Size and Sha256 used below for the URL, buffer and checks are
        // the publisher's signed values.
        if (!card.TryVerify(out var reason))
            throw new GameCardException("This card is not genuine: " + reason);

        var failures = new List<string>();
        var tried = 0;
        foreach (var endpoint in endpoints.Distinct(StringComparer.Ordinal))
        {
            // The post-increment lets eight endpoints through; the ninth distinct one ends the
            // loop.
            if (tried++ >= MaxSourcesTried) break;
            cancellationToken.ThrowIfCancellationRequested();
            Uri address;
            string pin;
            try { (address, pin) = MailEndpoint.Secure(endpoint); }
            catch (FormatException ex) { failures.Add(ex.Message); continue; }

            progress?.Invoke($"asking {address.Host}:{address.Port} …");
            try
            {
                var bytes = await FetchOneAsync(card, address, pin, cancellationToken).ConfigureAwait(false);
                progress?.Invoke($"received {bytes.Length:N0} bytes from {address.Host}");
                return bytes;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or AuthenticationException or IOException or GameCardException or InvalidOperationException)
            {
                // A cancellation requested by the caller is rethrown; a timeout that fires without
                // it is recorded as this source's failure.
                if (cancellationToken.IsCancellationRequested) throw;
                failures.Add($"{address.Host}:{address.Port}: {Describe(ex)}");
            }
        }

        // The list stays empty only when no endpoint was reached at all, for example when the list
        // given was empty.
        throw new GameCardException(failures.Count == 0
            ? "No computer is offering this game right now. Try again when its publisher, or someone who has downloaded it, is online."
            : "No computer could provide this game right now (" + string.Join("; ", failures.Take(3)) + ").");
    }

    private static async Task<byte[]> FetchOneAsync(GameCard card, Uri endpoint, string pin,
        CancellationToken cancellationToken)
    {
        using var http = PinnedHttp.Create(pin, TimeSpan.FromSeconds(45), card.Size + 1);
        using var response = await http.GetAsync(
            new Uri(endpoint, "/v1/game/" + card.Sha256), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new GameCardException($"it answered {(int)response.StatusCode} (it does not hold this game)");

        // A declared length is checked before any body is read; when the header is absent, the
        // read loop below does the size check.
        if (response.Content.Headers.ContentLength is { } length && length != card.Size)
            throw new GameCardException($"it offered {length:N0} bytes but the card says {card.Size:N0}");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // `CheckShape` has bounded Size to between 8 bytes and 2 MiB, so this allocation is
        // bounded too.
        var buffer = new byte[card.Size];
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            filled += read;
        }
        // The extra one-byte read catches a longer body: for a 1000-byte card, a 1001-byte reply
        // fills the buffer but that read returns 1, so it throws.
        if (filled != buffer.Length || await stream.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0)
            throw new GameCardException("it sent a different number of bytes than the card names");
        if (!card.Matches(buffer))
            throw new GameCardException("what it sent is not the file the card names (the SHA-256 differs)");
        return buffer;
    }

    private static string Describe(Exception ex) => ex switch
    {
        AuthenticationException => "it did not present the key its address named",
        TaskCanceledException => "no answer in time",
        HttpRequestException e when e.GetBaseException() is AuthenticationException
            => "it did not present the key its address named",
        HttpRequestException e => e.GetBaseException().Message,
        _ => ex.Message,
    };
}
