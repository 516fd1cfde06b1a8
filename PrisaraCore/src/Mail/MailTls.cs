using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// Self-signed TLS certificates for the listeners, and the pin that binds an address to one:
/// base64url of the SHA-256 of the certificate's public key (SubjectPublicKeyInfo), 43 characters.
/// </summary>
public static class MailTls
{
    public static string PinOf(X509Certificate2 certificate) =>
        B64u.Encode(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>False for no certificate; otherwise whether its key is the pinned one.</summary>
    public static bool PinMatches(X509Certificate? certificate, string pin)
    {
        if (certificate is null) return false;
        using var owned = certificate as X509Certificate2 is null
            ? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()) : null;
        var actual = PinOf(owned ?? (X509Certificate2)certificate);
        return CryptographicOperations.FixedTimeEquals(Utf8.Bytes(actual), Utf8.Bytes(pin));
    }

    /// <summary>A fresh P-256 certificate with its private key, usable by a TLS server.</summary>
    public static X509Certificate2 CreateSelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=prisara", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        // Loaded back from PKCS#12 so the private key is usable by SslStream on every platform.
        return Import(Export(created));
    }

    public static byte[] Export(X509Certificate2 certificate) => certificate.Export(X509ContentType.Pkcs12);

    public static X509Certificate2 Import(byte[] pkcs12) =>
        X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.Exportable);
}
