using System.Text.Json;

namespace Prisara.Core.Mail;

/// <summary>
/// Outer transport envelope, carrying the signed sender identity.
/// </summary>
public sealed class MailEnvelope
{
    public int V { get; set; } = 1;
    public string Id { get; set; } = "";
    /// <summary>
    /// ToShortId, FromId and the envelope Id are also bound into the message AAD. Changing any of
    /// them breaks decryption as well as the envelope signature.
    /// </summary>
    public string ToShortId { get; set; } = "";
    public string FromId { get; set; } = "";
    public string FromShortId { get; set; } = "";
    public string FromHandle { get; set; } = "";
    public long CreatedAt { get; set; }
    /// <summary>RSA-OAEP-SHA256 encryption of the 32 random byte message key.</summary>
    public string WrappedKey { get; set; } = "";
    /// <summary>Nonce for the AEAD message payload.</summary>
    public string Nonce { get; set; } = "";
    public string ImageHash { get; set; } = "";
    public MailIdentityBundle SenderBundle { get; set; } = new();
    /// <summary>
    /// Sig covers EnvelopeCanonical, which includes the sender bundle fingerprint rather than the
    /// whole bundle.
    /// </summary>
    public string Sig { get; set; } = "";

    public string ToJson() =>
        JsonSerializer.Serialize(this, MailJson.Options);

    public static MailEnvelope Parse(string json) =>
        JsonSerializer.Deserialize<MailEnvelope>(json, MailJson.Options)
        ?? throw new FormatException("The mail envelope is empty.");
}
