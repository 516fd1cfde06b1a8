using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>
/// What the shop CA is pointed at: its URLs, its directory, and the certificate
/// lifecycle policy.
/// </summary>
public sealed class CaConfig
{
    public string? ShopUrl { get; set; }
    public string? PublicUrl { get; set; }
    public string? RootDir { get; set; }
    /// <summary>Routine issuance period in days.</summary>
    public int IssuerDays { get; set; } = 90;
    /// <summary>Renewal is due when fewer days than this remain.</summary>
    public int RenewBeforeDays { get; set; } = 21;
    public string IssuerName { get; set; } = "Prisara CA issuing key";
}

/// <summary>Filesystem layout of a CA directory.</summary>
public sealed class CaLayout
{
    /// <summary>
    /// The path is resolved once at construction, so every derived path is absolute and a later
    /// working-directory change has no effect.
    /// </summary>
    public CaLayout(string dir) => Dir = System.IO.Path.GetFullPath(dir);

    public string Dir { get; }
    public string IssuerDir => System.IO.Path.Combine(Dir, "issuer");
    public string IssuerCert => System.IO.Path.Combine(Dir, "issuer-cert.json");
    /// <summary>Root public half.</summary>
    public string RootPublic => System.IO.Path.Combine(Dir, "root-public.json");
    /// <summary>Shop-key chain.</summary>
    public string ShopKeys => System.IO.Path.Combine(Dir, "shop-keys.txt");
    public string Data => System.IO.Path.Combine(Dir, "data");
    /// <summary>
    /// Ledger and alerts go under "data", while the other files sit directly in Dir.
    /// </summary>
    public string Ledger => System.IO.Path.Combine(Data, "ledger.jsonl");
    public string Alerts => System.IO.Path.Combine(Data, "alerts.log");
    public string Revocations => System.IO.Path.Combine(Dir, "revocations.json");
    public string Config => System.IO.Path.Combine(Dir, "ca.config.json");
    public string PendingKeys => System.IO.Path.Combine(Dir, "issuer.pending");
    /// <summary>
    /// This file sits in a "pending" subdirectory, which must exist before it can be written.
    /// </summary>
    public string PendingRequest => System.IO.Path.Combine(Dir, "pending", "renewal-request.json");
    public string Retired => System.IO.Path.Combine(Dir, "retired");
    public string Status => System.IO.Path.Combine(Dir, "status.json");
    public string Log => System.IO.Path.Combine(Dir, "maintain.log");
}

/// <summary>
/// A renewal request for the issuer certificate.
/// </summary>
public sealed class RenewalRequest
{
    public int V { get; set; } = 1;
    public string Name { get; set; } = "";
    public long Serial { get; set; }
    public int Days { get; set; }
    public long RequestedAt { get; set; }
    /// <summary>Next shop signing key.</summary>
    public RegistrySigningKey Key { get; set; } = new();
}

/// <summary>
/// Holds the health reports from before and after maintenance, and NeedsHuman marks a result the
/// actions could not settle alone.
/// </summary>
public sealed record MaintainResult(
    HealthReport Before,
    HealthReport After,
    IReadOnlyList<string> Actions,
    bool NeedsHuman);
