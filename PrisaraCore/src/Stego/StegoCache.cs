using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Privacy;
using Prisara.Core.Util;

namespace Prisara.Core.Stego;

public sealed class CacheEnvelope
{
    public int V { get; set; } = 1;
    public string Site { get; set; } = "";
    public string Path { get; set; } = "/";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
}

/// <summary>Stores authenticated offline cache envelopes inside deterministic images.</summary>
public sealed class StegoCache
{
    private readonly string _root;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Creates the root directory up front so Store can write into it.
    /// </summary>
    public StegoCache(string root)
    {
        _root = root;
        Directory.CreateDirectory(root);
    }

    public string Root => _root;

    /// <summary>
    /// Each purpose label yields an independent 32-byte key from the session key, salted by the
    /// per-carrier seed.
    /// </summary>
    private static byte[] Subkey(SessionSecret session, byte[] seed, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, session.Key.ToArray(), 32, seed, Utf8.Bytes(info));

    public string Store(SessionSecret session, CacheEnvelope envelope, string? path = null)
    {
        // A fresh seed per store gives new payload and permutation keys on every write, including
        // rewrites of the same path.
        var seed = RandomNumberGenerator.GetBytes(32);
        var payloadKey = Subkey(session, seed, "prisara/v1/stego-payload");
        var permutationKey = Subkey(session, seed, "prisara/v1/stego-permutation");
        var plain = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        byte[] sealed_ = [];
        try
        {
            var (nonce, cipher) = Aead.Seal(payloadKey, plain, Utf8.Bytes("prisara/v1/stego"));
            sealed_ = new byte[nonce.Length + cipher.Length];
            nonce.CopyTo(sealed_, 0);
            cipher.CopyTo(sealed_, nonce.Length);
            var rgb = CarrierImage(seed, envelope.Site);
            // The seed is stored in clear, as it only salts key derivation and the session key is
            // still required.
            var png = PngCarrier.Write(512, 384, rgb, new Dictionary<string, string> { [PngCarrier.SeedKey] = Convert.ToHexString(seed).ToLowerInvariant() });
            // 512×384×3 = 589,824 channel bytes, so the sealed payload can hold up to 73,703
            // bytes.
            png = PngCarrier.Embed(png, sealed_, permutationKey);
            if (path is null) path = Path.Combine(_root, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ".png");
            // Ensures the parent directory exists for caller-supplied paths outside the root.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, png);
            return path;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadKey);
            CryptographicOperations.ZeroMemory(permutationKey);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(sealed_);
        }
    }

    public CacheEnvelope Load(SessionSecret session, string path, bool refresh = true)
    {
        var envelope = Read(session, path);
        // Rewrites the file in place with a new seed, so every load also re-keys the stored copy.
        if (refresh) Store(session, envelope, path);
        return envelope;
    }

    public CacheEnvelope Read(SessionSecret session, string path)
    {
        var png = File.ReadAllBytes(path);
        if (!PngCarrier.Read(png).Text.TryGetValue(PngCarrier.SeedKey, out var seedText))
            throw new StegoException("The carrier has no Prisara cache seed.");
        var seed = Convert.FromHexString(seedText);
        var payloadKey = Subkey(session, seed, "prisara/v1/stego-payload");
        var permutationKey = Subkey(session, seed, "prisara/v1/stego-permutation");
        byte[] sealed_ = [];
        try
        {
            sealed_ = PngCarrier.Extract(png, permutationKey);
            // The sealed blob is a 12-byte nonce followed by ciphertext with at least a 16-byte
            // tag.
            if (sealed_.Length < Aead.NonceSize + Aead.TagSize) throw new StegoException("The cache payload is too short.");
            var nonce = sealed_.AsSpan(0, Aead.NonceSize);
            var cipher = sealed_.AsSpan(Aead.NonceSize);
            var plain = Aead.Open(payloadKey, nonce, cipher, Utf8.Bytes("prisara/v1/stego"));
            try { return JsonSerializer.Deserialize<CacheEnvelope>(plain, Json) ?? throw new StegoException("The cache envelope is unreadable."); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadKey);
            CryptographicOperations.ZeroMemory(permutationKey);
            CryptographicOperations.ZeroMemory(sealed_);
        }
    }

    /// <summary>Random identifier; unrelated to any session subkey.</summary>
    public static string CarrierId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Derives the picture from seed and site only; changing this formula changes the carrier
    /// pixels but not whether older files can be read.
    /// </summary>
    private static byte[] CarrierImage(byte[] seed, string site)
    {
        var material = new byte[seed.Length + System.Text.Encoding.UTF8.GetByteCount(site)];
        seed.CopyTo(material, 0);
        System.Text.Encoding.UTF8.GetBytes(site).CopyTo(material, seed.Length);
        var digest = SHA256.HashData(material);
        var output = new byte[512 * 384 * 3];
        // Pattern cell size ranges from 28 to 79 pixels.
        var spacing = 28 + digest[0] % 52;
        for (var y = 0; y < 384; y++)
        for (var x = 0; x < 512; x++)
        {
            var offset = (y * 512 + x) * 3;
            var r = (byte)(((x * 255 / 512) + digest[1]) & 0xFF);
            var g = (byte)(((y * 255 / 384) + digest[2]) & 0xFF);
            var b = (byte)((((x * y) / 31) + digest[3]) & 0xFF);
            if (((x / spacing + y / spacing + digest[4]) % 3) == 0)
            {
                r = (byte)((r / 3) + 32);
                g = (byte)((g / 2) + 48);
                b = (byte)((b / 4) + 64);
            }
            output[offset] = r;
            output[offset + 1] = g;
            output[offset + 2] = b;
        }
        return output;
    }
}
