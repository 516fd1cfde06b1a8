using Prisara.Core.Registry;

namespace Prisara.Core.Trust;

/// <summary>
/// One shop-scoped CA seal over a receipt, witnessed in the registry's
/// append-only log. The record binds to the receipt once
/// (<see cref="LeafText"/>), and its Merkle inclusion is carried as a proof
/// against a signed tree head.
///
/// Domain identifiers: "prisara/v1/ca-leaf" for <see cref="LeafText"/>,
/// "prisara/v1/ca-seal" for <see cref="Payload"/>, and "prisara/v1/ca-log-head"
/// for signed log heads.
/// </summary>
public sealed class CaSeal
{
    public int V { get; set; } = 1;

    /// <summary>The shop's current CA key certificate.</summary>
    public IssuerCertificate Issuer { get; set; } = new();

    public string Site { get; set; } = "";
    public int Seq { get; set; }
    /// <summary>sha256 of the (canonical, unsealed) bytes.</summary>
    public string ReceiptHash { get; set; } = "";
    public string TokenCommitment { get; set; } = "";
    public string OwnerSalt { get; set; } = "";
    public string OwnerBinding { get; set; } = "";
    /// <summary>Empty = legacy owner binding without a named KDF.</summary>
    public string OwnerKdf { get; set; } = "";
    public long ReceiptExpires { get; set; }
    public long IssuedAt { get; set; }

    public int LogIndex { get; set; }
    public int TreeSize { get; set; }
    public string TreeRoot { get; set; } = "";
    public List<string> Proof { get; set; } = new();
    public long HeadTime { get; set; }
    public string HeadSig { get; set; } = "";

    public string Sig { get; set; } = "";

    public string IssuerFingerprint => Issuer.Key.Fingerprint;

    /// <summary>The leaf entry text the registry appends: witnesses the issuer↔site↔seq↔receipt↔token binding.</summary>
    public string LeafText()
    {
        const char Sep = '|';
        // Fields are joined with '|' and never escaped, so a site or hash holding '|' can make two
        // different seals yield the same text.
        string core = string.Join(Sep,
            "prisara/v1/ca-leaf", Site, Seq, ReceiptHash, TokenCommitment,
            ReceiptExpires, IssuedAt, IssuerFingerprint);
        // The suffix is empty when OwnerBinding is empty, so seals without an owner binding keep
        // the plain leaf text.
        return core + BindingSuffix();
    }

    /// <summary>
    /// An empty OwnerKdf gives the legacy "owner:" form and a named KDF gives "owner2:", so older
    /// seals still produce their original text.
    /// </summary>
    private string BindingSuffix() => OwnerBinding.Length == 0 ? ""
        : OwnerKdf.Length == 0 ? "|owner:" + OwnerSalt + ":" + OwnerBinding
        : $"|owner2:{OwnerKdf}:{OwnerSalt}:{OwnerBinding}";

    /// <summary>The seal payload the issuer key signs.</summary>
    public string Payload()
    {
        const char Sep = '|';
        // Includes everything in LeafText plus the log position and proof, so the signature covers
        // both the receipt binding and its inclusion in the log.
        string core = string.Join(Sep,
            "prisara/v1/ca-seal", Site, Seq, ReceiptHash, TokenCommitment,
            ReceiptExpires, IssuedAt, IssuerFingerprint, LogIndex, TreeSize, TreeRoot,
            string.Join(',', Proof));
        return core + BindingSuffix();
    }

    /// <summary>The tree head payload: (size, root, time).</summary>
    public string HeadPayload() => HeadPayloadFor(TreeSize, TreeRoot, HeadTime);

    /// <summary>
    /// Static so a head can be rebuilt from a size, root and time without a seal, e.g. size 5 gives
    /// "prisara/v1/ca-log-head|5|&lt;root&gt;|&lt;time&gt;".
    /// </summary>
    public static string HeadPayloadFor(int size, string root, long time)
        => string.Join('|', "prisara/v1/ca-log-head", size, root, time);

    /// <summary>The registry's leaf hash for a seal's leaf text.</summary>
    public static byte[] LeafHash(string leafText)
        => MerkleLog.LeafHash(System.Text.Encoding.UTF8.GetBytes(leafText));
}
