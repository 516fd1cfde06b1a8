// Stand-in for the Prisara CA's server (the "prisara-ca" console its messages name is not in this
// repository). It serves the project's own CA logic, CaService, under /ca: POST a receipt (the
// ownership certificate's JSON) -> the seal, or {code, message} with a 4xx status; GET -> the
// current revocation notice (404 while nothing is revoked). It trusts only the shop key its
// operator names with --ca-shop-key, and runs only when --ca-dir is given.
using System.Text.Json;
using Prisara.Core.Ownership;
using Prisara.Core.Registry;
using Prisara.Core.Trust;

namespace Prisara.Stubs;

public static class CaStandIn
{
    /// <summary>
    /// Sets up (or reuses) the CA in <c>--ca-dir</c> with <see cref="CaOps.Setup"/>, its root in
    /// the CA directory's name plus "-root", and maps it under /ca.
    /// </summary>
    public static void Map(WebApplication app, string[] args)
    {
        if (StandIns.Arg(args, "--ca-dir") is not { } caDir) return;
        var rootDir = Path.GetFullPath(caDir).TrimEnd('/', '\\') + "-root";
        // The shop key is its base64 SPKI, or a file holding it (such as a shop's shop-key.spki).
        var shopKey = StandIns.Arg(args, "--ca-shop-key");
        if (shopKey is not null && File.Exists(shopKey)) shopKey = File.ReadAllText(shopKey).Trim();

        var l = new CaLayout(caDir);
        // A CA set up before keeps its own settings.
        var config = File.Exists(l.Config) ? Read<CaConfig>(l.Config) : new CaConfig();
        var setup = CaOps.Setup(caDir, config, rootDir, null, shopKey, DateTimeOffset.UtcNow);
        var root = Read<RegistrySigningKey>(l.RootPublic);
        var shopKeys = File.ReadAllLines(l.ShopKeys).Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        var issuerKey = HybridSigner.LoadFrom(l.IssuerDir);
        var store = new FileCaStore(l.Data);
        app.Lifetime.ApplicationStopped.Register(() => { store.Dispose(); issuerKey.Dispose(); });
        var ca = shopKeys.Count > 0
            ? new CaService(issuerKey, Read<IssuerCertificate>(l.IssuerCert), root, shopKeys, store)
            : null;
        app.Logger.LogWarning("CA stand-in: {Message} Root {Root}", setup.Message, root.Fingerprint);

        app.MapPost("/ca", async (HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            try
            {
                if (ca is null)
                    throw new CaRejectedException("bad-receipt", "This CA trusts no shop key yet; start it with --ca-shop-key.");
                var receipt = OwnershipCert.Parse(body.ToArray());
                var now = DateTimeOffset.UtcNow;
                lock (store) return Results.Json(ca.Countersign(receipt, now, Revocations(l, root, now)), Json);
            }
            catch (CaRejectedException e)
            {
                return Results.Json(new { code = e.Code, message = e.Message }, Json, statusCode: 403);
            }
            catch (ClaimException e)
            {
                return Results.Json(new { code = "bad-receipt", message = e.Message }, Json, statusCode: 400);
            }
        });

        app.MapGet("/ca", () => File.Exists(l.Revocations)
            ? Results.Json(new RevocationNotice
            {
                Revocations = Read<RevocationList>(l.Revocations),
                Issuer = Read<IssuerCertificate>(l.IssuerCert),
            }, Json)
            : Results.NotFound());
    }

    /// <summary>The CA's own list, when it verifies under its root, for countersigning.</summary>
    static RevocationList? Revocations(CaLayout l, RegistrySigningKey root, DateTimeOffset now)
    {
        if (!File.Exists(l.Revocations)) return null;
        var list = Read<RevocationList>(l.Revocations);
        return CaTrust.VerifyRevocations(root, list, Read<IssuerCertificate>(l.IssuerCert), now) ? list : null;
    }

    static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? throw new InvalidDataException($"'{path}' is empty.");

    static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;
}
