// Stand-in for the Pinwheel mail directory (MailClient.DefaultBase), which is outside this
// repository: it keeps each published mail identity by its short id, in memory, and hands it back
// on lookup. A later publish of the same short id must carry the same token hash.
using System.Collections.Concurrent;
using System.Text.Json;
using Prisara.Core.Mail;

namespace Prisara.Stubs;

public static class MailDirectoryStandIn
{
    private sealed record Entry(JsonElement Bundle, string TokenHash);

    /// <summary>Maps <c>v1/mail/identity</c> and <c>v1/mail/lookup</c> under <paramref name="prefix"/>.</summary>
    public static void Map(IEndpointRouteBuilder routes, string prefix)
    {
        var entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
        var group = routes.MapGroup(prefix);

        group.MapPost("/v1/mail/identity", async (HttpRequest request) =>
        {
            MailIdentityBundle bundle;
            string tokenHash;
            JsonElement raw;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                raw = body.RootElement.GetProperty("bundle").Clone();
                tokenHash = body.RootElement.GetProperty("tokenHash").GetString() ?? "";
                // Parse checks the shape, the key sizes and the bundle's own signature, as a lookup would.
                bundle = MailIdentityBundle.Parse(raw.GetRawText());
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                           or FormatException or System.Security.Cryptography.CryptographicException)
            {
                return Error("The mail identity is invalid: " + ex.Message, StatusCodes.Status400BadRequest);
            }
            if (tokenHash.Length != 64 || !tokenHash.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
                return Error("The token hash must be 64 lowercase hex digits.", StatusCodes.Status400BadRequest);

            var entry = new Entry(raw, tokenHash);
            var kept = entries.GetOrAdd(bundle.ShortId, entry);
            if (!ReferenceEquals(kept, entry))
            {
                if (!string.Equals(kept.TokenHash, tokenHash, StringComparison.Ordinal))
                    return Error("That mail id belongs to another token.", StatusCodes.Status403Forbidden);
                entries[bundle.ShortId] = entry;
            }
            return Results.Json(new { shortId = bundle.ShortId });
        });

        group.MapGet("/v1/mail/lookup", (string? @short) =>
        {
            if (@short is not { Length: 8 } || !@short.All(char.IsAsciiDigit))
                return Error("A mail id is exactly eight digits.", StatusCodes.Status400BadRequest);
            return entries.TryGetValue(@short, out var entry)
                ? Results.Json(new { bundle = entry.Bundle })
                : Error("No mail identity is published under that id.", StatusCodes.Status404NotFound);
        });
    }

    private static IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);
}
