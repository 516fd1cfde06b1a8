using System.Text.Json;
using System.Text.Json.Serialization;
using Prisara.Core.Crypto;
using Prisara.Core.Trust;
using Prisara.Core.Util;

namespace Prisara.Core.Documents;

/// A sealed document: every byte a client loads is ciphertext. Markup, blobs,
/// the document key, the access key wraps, and the package signature are
/// sealed; only the outer envelope (the wire representation: host, path,
/// version, the per-host salt the access key derives against, and the signed
/// Integrity line) is plaintext. The integrity hash is a recorded receipt, not
/// the secret.
public sealed class SealedDocument
{
    /// <summary>
    /// Envelope format number, distinct from the document's own Version.
    /// </summary>
    public int V { get; set; } = 3;
    public long Created { get; set; }
    public string Site { get; set; } = "";
    public string Path { get; set; } = "/";
    public string Title { get; set; } = "";
    public int Version { get; set; } = 1;
    public string Markup { get; set; } = "";
    /// Sealed with the document key under `{site}\n{path}\n{version}\nmarkup`.
    public WrappedKey SealedMarkup { get; set; }
    /// <summary>
    /// Keyed by blob id. Markup refers to these ids, as the story image does with "image".
    /// </summary>
    public Dictionary<string, SealedBlob> Blobs { get; set; } = new();
    /// The per-document key, sealed per access mode: one under a random key for
    /// public artifacts, one under the access key for protected ones.
    public WrappedKey DocKey { get; set; } = new();
    public WrappedKey PublicWrap { get; set; } = new();
    /// Slow-KDF envelopes of the per-host puzzle key, created by access requests.
    public AccessKeyWrap? Protected { get; set; }
    /// The curator-signed package covering all sealed asset bytes and mode wraps.
    public CaSeal? Seal { get; set; }
    /// The public access salt the key derives against. It is the one plaintext
    /// cryptographic field: it carries no key material and binds `Integrity`, so
    /// a salt-less protected artifact could not be re-derived by anyone.
    public byte[] PublicSalt { get; set; } = [];
    /// Recorded package receipt: AppTag of the package canonical.
    public string Integrity { get; set; } = "";
    /// Issued access key, never persisted.
    [JsonIgnore] public string? IssuedAccessKey { get; set; }
}

/// One encrypted asset of a sealed document.
public sealed class SealedBlob
{
    /// <summary>
    /// PlainLength and PlainSha256 describe the decrypted bytes, not the ciphertext.
    /// </summary>
    public int PlainLength { get; set; }
    public string Mime { get; set; } = "application/octet-stream";
    public string Label { get; set; } = "";
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
    public string PlainSha256 { get; set; } = "";
    /// <summary>
    /// Defaults to "public" unless set otherwise.
    /// </summary>
    public string Access { get; set; } = "public";
}

/// A key sealed under a slow key-derivation function.
public sealed class AccessKeyWrap
{
    public string Kdf { get; set; } = "";
    public byte[] Salt { get; set; } = [];
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
}

/// A key or payload sealed with AEAD: nonce plus ciphertext and tag.
public sealed class WrappedKey
{
    public byte[] Nonce { get; set; } = [];
    public byte[] Ciphertext { get; set; } = [];
}
