using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Core.Trust;

/// <summary>
/// What this browser trusts about the Prisara CA: its root key, where the CA answers, and the last
/// revocation list that verified.
///
/// <para>The root is found the way <see cref="Ownership.SiteClaims"/> finds the shop key: the root
/// embedded with the build (resource <c>ca-root.json</c>), else one pinned on this device in
/// <c>shared/ca/root-public.json</c> under the data root. No root ships with the project, so a root
/// in use was pinned by this device's operator: a test root.</para>
/// </summary>
public static class CaPins
{
    /// <summary>The CA's address, a placeholder. A setting, so it can point at a CA on this machine.</summary>
    public static string BaseUrl { get; set; } = "https://ca.example/ca/";

    public static string CaUrl() => BaseUrl;

    /// <summary>True while no root is embedded, so any root in use was pinned on this device.</summary>
    public static bool TestRootInUse => EmbeddedRoot() is null;

    /// <summary>The CA root this browser checks seals against, or null when it has none.</summary>
    public static RegistrySigningKey? Root(DataPaths paths) =>
        EmbeddedRoot() ?? Read<RegistrySigningKey>(Path.Combine(Dir(paths), "root-public.json"), RegistrySigningKey.Json);

    /// <summary>The last revocation list that verified, or null when none was fetched.</summary>
    public static RevocationList? CachedRevocations(DataPaths paths)
    {
        var list = Read<RevocationList>(Path.Combine(Dir(paths), "revocations.json"), TrustJson.Options);
        // An issuer-signed list may not name issuing keys, so the ones the root revoked are kept
        // from the last root-signed list.
        if (list is { SignedBy: not "root" }
            && Read<RevocationList>(Path.Combine(Dir(paths), "root-revocations.json"), TrustJson.Options) is { } byRoot)
            list.RevokedIssuerSerials.AddRange(byRoot.RevokedIssuerSerials);
        return list;
    }

    public static HttpClient NewClient(TimeSpan? timeout = null)
    {
        var http = new HttpClient();
        if (timeout is { } t) http.Timeout = t;
        return http;
    }

    /// <summary>
    /// Fetches the CA's revocation notice and caches its list once it verifies under the root. A
    /// list that does not verify is ignored; a CA with nothing revoked answers 404.
    /// </summary>
    public static async Task RefreshRevocationsAsync(DataPaths paths, HttpClient http, DateTimeOffset now,
        CancellationToken ct = default)
    {
        if (Root(paths) is not { } root) return;
        using var response = await http.GetAsync(CaUrl(), ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
        var notice = await response.Content.ReadFromJsonAsync<RevocationNotice>(TrustJson.Options, ct).ConfigureAwait(false);
        if (notice?.Revocations is not { } list || !CaTrust.VerifyRevocations(root, list, notice.Issuer, now)) return;
        Directory.CreateDirectory(Dir(paths));
        var json = JsonSerializer.Serialize(list, TrustJson.Options);
        if (list.SignedBy == "root") File.WriteAllText(Path.Combine(Dir(paths), "root-revocations.json"), json);
        File.WriteAllText(Path.Combine(Dir(paths), "revocations.json"), json);
    }

    static string Dir(DataPaths paths) => Path.Combine(paths.Root, "shared", "ca");

    static RegistrySigningKey? EmbeddedRoot()
    {
        using var s = typeof(CaPins).Assembly.GetManifestResourceStream("ca-root.json");
        return s is null ? null : JsonSerializer.Deserialize<RegistrySigningKey>(s, RegistrySigningKey.Json);
    }

    static T? Read<T>(string path, JsonSerializerOptions json) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : null;
}
