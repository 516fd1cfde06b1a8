using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>
/// The root's certificate for one issuing key: its serial, name, public key and validity window
/// (Unix seconds), signed by the root under "prisara/v1/ca-issuer-cert".
/// </summary>
public sealed class IssuerCertificate
{
    public long Serial { get; set; }
    public string Name { get; set; } = "";
    public RegistrySigningKey Key { get; set; } = new();
    public long NotBefore { get; set; }
    public long NotAfter { get; set; }
    public string Sig { get; set; } = "";

    /// <summary>The text the root signs.</summary>
    public string Payload() => string.Join('|',
        "prisara/v1/ca-issuer-cert", Serial, Name, Key.Fingerprint, NotBefore, NotAfter);
}

/// <summary>Where the CA keeps its ledger and raises alerts for the operator.</summary>
public interface ICaStore
{
    IReadOnlyList<LedgerEntry> Entries { get; }
    void Append(LedgerEntry entry);
    void Alert(string kind, string detail);
}

/// <summary>Health levels, rising with severity.</summary>
public enum HealthLevel
{
    Ok,
    Warn,
    Bad,
}

/// <summary>How a private key is kept on disk: plain, or wrapped for this machine (Windows DPAPI).</summary>
public enum KeyProtection
{
    None,
    Machine,
}
