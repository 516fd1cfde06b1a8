using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Ownership;

/// <summary>
/// A certificate protected by a passphrase before it leaves the daemon.
///
/// The ownership token is what lets the bearer present the certificate, and the token is all a buyer's
/// downloaded file needs to transfer the name. Keeping that copy at rest means a lost laptop or a backup
/// of this machine hands the name to whoever finds it. The choice is explicit because it is a real
/// tradeoff: without protection the name can be restored silently after a disk failure, and that silent
/// path is exactly what an attacker wants.
///
/// This is an envelope around the existing wire certificate, not a new certificate format. The inner file
/// is unchanged, so every tool that already verifies a certificate keeps working once it is unsealed.
/// The certificate's own Site is bound in as associated data, so a sealed copy cannot be relabelled as a
/// certificate for another name.
/// </summary>
public static class SealedCert
{
    /// <summary>
    /// The minimum is enforced only when sealing. Open only refuses an empty passphrase and leaves
    /// the rest to the key.
    /// </summary>
    private const int MinPassphrase = 8;

    private sealed class Wire
    {
        public string Prisara { get; set; } = "ownership-cert-sealed";
        public int V { get; set; } = 1;
        public string Site { get; set; } = "";
        public string Kdf { get; set; } = "argon2id-v19-p4";
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Ct { get; set; } = "";
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private const string Marker = "ownership-cert-sealed";

    /// <summary>A sealed copy rather than a raw certificate, decided from the file's own marker.</summary>
    public static bool IsSealed(byte[] file)
    {
        try
        {
            var w = JsonSerializer.Deserialize<Wire>(file, Json);
            // Only the marker decides here. Version, KDF and the other fields are checked by Open.
            return w != null && w.Prisara == Marker;
        }
        catch (JsonException) { return false; }
    }

    public static byte[] Seal(OwnershipCert cert, string passphrase)
    {
        if (passphrase.Length < MinPassphrase)
            throw new ClaimException($"Choose a passphrase of at least {MinPassphrase} characters to protect the copy.");
        // A fresh 16-byte salt per seal gives two copies sealed under the same passphrase
        // different keys.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var key = PinKdf.Derive(passphrase, salt, Aead.KeySize);
        var plaintext = cert.ToBytes();
        try
        {
            // The site is lower-cased in the associated data. A copy relabelled to another name
            // fails to open, while a case-only change to Site still opens.
            var (nonce, ct) = Aead.Seal(key, plaintext, Aad(cert.Site));
            var w = new Wire
            {
                Site = cert.Site,
                Salt = B64u.Encode(salt),
                Nonce = B64u.Encode(nonce),
                Ct = B64u.Encode(ct),
            };
            return JsonSerializer.SerializeToUtf8Bytes(w, Json);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            // The plaintext holds the bearer token, so it is cleared as soon as it has been
            // encrypted, whether sealing succeeded or threw.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Unseals a protected copy. Throws when the file is a certificate rather than a sealed one, when the
    /// passphrase is wrong, or when the copy has been altered: those are three different answers because
    /// three different things went wrong.
    /// </summary>
    public static byte[] Open(byte[] file, string passphrase)
    {
        Wire? w;
        try { w = JsonSerializer.Deserialize<Wire>(file, Json); }
        catch (JsonException) { w = null; }
        // Salt, nonce and ciphertext only have to be non-null here. Empty or bad base64 turns up
        // below as FormatException and is reported the same way as a wrong passphrase.
        if (w == null || w.Prisara != Marker || w.V != 1 || w.Kdf != "argon2id-v19-p4"
            || string.IsNullOrEmpty(w.Site) || w.Salt == null || w.Nonce == null || w.Ct == null)
            throw new ClaimException("That is not a sealed Prisara certificate.");
        // This check comes before the KDF so an empty passphrase gets a prompt rather than the
        // wrong-passphrase message.
        if (passphrase.Length == 0)
            throw new ClaimException("This certificate copy is protected. Enter its passphrase.");
        byte[]? key = null;
        try
        {
            key = PinKdf.Derive(passphrase, B64u.Decode(w.Salt), Aead.KeySize);
            return Aead.Open(key, B64u.Decode(w.Nonce), B64u.Decode(w.Ct), Aad(w.Site));
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
                                   or FormatException or ArgumentException)
        {
            // AEAD cannot tell a wrong key from altered ciphertext, so one message covers both. A
            // file that is not sealed at all was already refused above with its own message.
            throw new ClaimException("Wrong passphrase, or the certificate copy is damaged.");
        }
        finally { if (key != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] Aad(string site) => Utf8.Bytes($"prisara/v1/sealed-cert|{site.ToLowerInvariant()}");
}
