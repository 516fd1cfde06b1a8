using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// This device's mail identity with its private halves: RSA-3072 (unwraps message keys), ML-DSA-65
/// (signs the bundle and every envelope), the listener's TLS certificate, and the token that lets
/// this device alone republish its bundle. Only the vault holds it, sealed.
/// </summary>
public sealed class MailIdentity : IDisposable
{
    private readonly MLDsa _mlDsa;

    private MailIdentity(MailIdentityBundle bundle, string token, RSA rsa, MLDsa mlDsa, X509Certificate2 tlsCertificate)
    {
        Bundle = bundle;
        Token = token;
        Rsa = rsa;
        _mlDsa = mlDsa;
        TlsCertificate = tlsCertificate;
    }

    /// <summary>The signed public bundle, as published.</summary>
    public MailIdentityBundle Bundle { get; private set; }

    /// <summary>The secret behind the token hash the directory keeps.</summary>
    public string Token { get; }

    public RSA Rsa { get; }

    public X509Certificate2 TlsCertificate { get; }

    /// <summary>
    /// A fresh identity. Its id is the SHA-256 of both public keys, its short id eight digits of
    /// that hash, and its endpoint this machine on the preferred port, pinned to the new certificate.
    /// </summary>
    public static MailIdentity Create(string handle)
    {
        var rsa = RSA.Create(3072);
        var mlDsa = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        var certificate = MailTls.CreateSelfSigned();
        var rsaPublic = rsa.ExportSubjectPublicKeyInfo();
        var mlDsaPublic = mlDsa.ExportMLDsaPublicKey();
        var hash = SHA256.HashData([.. rsaPublic, .. mlDsaPublic]);
        var identity = new MailIdentity(new MailIdentityBundle
        {
            Id = Hashing.Hex(hash),
            ShortId = (BinaryPrimitives.ReadUInt64BigEndian(hash) % 100_000_000).ToString("D8"),
            Handle = handle,
            RsaPublicKey = B64u.Encode(rsaPublic),
            MlDsaPublicKey = B64u.Encode(mlDsaPublic),
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        }, B64u.Encode(RandomNumberGenerator.GetBytes(32)), rsa, mlDsa, certificate);
        identity.ChangeEndpoint(MailEndpoint.LocalBase());
        return identity;
    }

    /// <summary>ML-DSA-65 signature of <paramref name="data"/>, base64url.</summary>
    public string Sign(byte[] data) => B64u.Encode(_mlDsa.SignData(data));

    /// <summary>Pins <paramref name="endpoint"/> (host:port or a URL) to the certificate and re-signs the bundle.</summary>
    public void ChangeEndpoint(string endpoint)
    {
        var bundle = new MailIdentityBundle
        {
            Id = Bundle.Id,
            ShortId = Bundle.ShortId,
            Handle = Bundle.Handle,
            Endpoint = MailEndpoint.WithPin(endpoint, MailTls.PinOf(TlsCertificate)),
            RsaPublicKey = Bundle.RsaPublicKey,
            MlDsaPublicKey = Bundle.MlDsaPublicKey,
            CreatedAt = Bundle.CreatedAt
        };
        bundle.Sig = Sign(bundle.CanonicalBytes());
        Bundle = bundle;
    }

    /// <summary>Every part, private keys included, for the vault to seal.</summary>
    public byte[] Export() => JsonSerializer.SerializeToUtf8Bytes(new Stored
    {
        Bundle = Bundle,
        Token = Token,
        Rsa = Rsa.ExportPkcs8PrivateKey(),
        MlDsa = _mlDsa.ExportPkcs8PrivateKey(),
        Tls = MailTls.Export(TlsCertificate)
    }, MailJson.Options);

    public static MailIdentity Import(ReadOnlySpan<byte> exported)
    {
        var stored = JsonSerializer.Deserialize<Stored>(exported, MailJson.Options)
            ?? throw new FormatException("The stored mail identity is empty.");
        var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(stored.Rsa, out _);
        return new MailIdentity(stored.Bundle, stored.Token, rsa, MLDsa.ImportPkcs8PrivateKey(stored.MlDsa), MailTls.Import(stored.Tls));
    }

    public void Dispose()
    {
        Rsa.Dispose();
        _mlDsa.Dispose();
        TlsCertificate.Dispose();
    }

    private sealed class Stored
    {
        public MailIdentityBundle Bundle { get; set; } = new();
        public string Token { get; set; } = "";
        public byte[] Rsa { get; set; } = [];
        public byte[] MlDsa { get; set; } = [];
        public byte[] Tls { get; set; } = [];
    }
}
