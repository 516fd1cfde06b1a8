using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Relay;

/// <summary>
/// The browser's Relay identity: an RSA key that exists nowhere else (unlike the passkey signing key,
/// it never syncs to an IdP — requests arrive from the phone, responses leave as signed text).
/// The private key is envelope-encrypted under a key held only by the unlocked profile core: HKDF from
/// the master with a fresh salt, then AEAD with the device id as additional data.
/// </summary>
public sealed class RelayIdentity : IDisposable
{
    internal RelayIdentity(RSA rsa, string deviceId, byte[] publicKeySpki)
    {
        Rsa = rsa;
        DeviceId = deviceId;
        PublicKeySpki = publicKeySpki;
    }

    public RSA Rsa { get; }
    public string DeviceId { get; }
    public byte[] PublicKeySpki { get; }

    public void Dispose() => Rsa.Dispose();
}

public static class DeviceRelayKey
{
    private const string Info = "prisara/v1/relay-key";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Load the profile's Relay identity, generating and wrapping it on first use.</summary>
    public static RelayIdentity Ensure(DataPaths paths, byte[] master)
    {
        if (File.Exists(paths.RelayKey))
        {
            return Load(paths, master);
        }

        // Only the first-use path creates the directory; Load expects the file to exist already.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.RelayKey)!);
        // Eight random bytes give sixteen lowercase hex digits, so every device id is the prefix
        // plus 16 characters.
        var deviceId = "kb1d" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var rsa = RSA.Create(3072);
        var privatePkcs8 = rsa.ExportPkcs8PrivateKey();
        var spki = rsa.ExportSubjectPublicKeyInfo();
        var salt = RandomNumberGenerator.GetBytes(16);
        // The fresh salt per file means the same master never yields the same wrapping key for two
        // relay files.
        var key = Hkdf.Derive(master, salt, Info, Aead.KeySize);
        // The device id is bound as additional data, so editing DeviceId in the file makes Load
        // fail authentication rather than accept the key under another id.
        var (nonce, wrapped) = Aead.Seal(key, privatePkcs8, Utf8.Bytes($"prisara/v1/relay-key|{deviceId}"));
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(privatePkcs8);

        var file = new RelayFile
        {
            DeviceId = deviceId,
            Salt = salt,
            Nonce = nonce,
            WrappedPrivateKey = wrapped,
            PublicKeySpki = spki,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O")
        };
        // Writing to a temporary file and moving it over the target means a crash never leaves a
        // half-written relay file in place.
        var temp = paths.RelayKey + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(file, Json));
        File.Move(temp, paths.RelayKey, overwrite: true);
        // Restriction is applied after the move, so the final file gets it whatever the temporary
        // file had.
        FileProtection.Restrict(paths.RelayKey);
        return new RelayIdentity(rsa, deviceId, spki);
    }

    /// <summary>The device id from a Relay file without unwrapping its private key (public information — enrollment ids).</summary>
    public static bool TryReadDeviceId(DataPaths paths, out string deviceId)
    {
        deviceId = "";
        try
        {
            var file = JsonSerializer.Deserialize<RelayFile>(File.ReadAllText(paths.RelayKey));
            // A file lacking V deserializes with the default of 1, so only an explicit other
            // version is rejected here.
            if (file is not { V: 1 } || string.IsNullOrEmpty(file.DeviceId))
            {
                return false;
            }
            deviceId = file.DeviceId;
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static RelayIdentity Load(DataPaths paths, byte[] master)
    {
        RelayFile file;
        try
        {
            file = JsonSerializer.Deserialize<RelayFile>(File.ReadAllText(paths.RelayKey))!;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            throw new InvalidOperationException("The device relay key is unreadable.", ex);
        }
        // An empty WrappedPrivateKey would reach Aead.Open with nothing to authenticate, so it is
        // reported as damaged first.
        if (file is not { V: 1 } || file.WrappedPrivateKey.Length == 0)
        {
            throw new InvalidOperationException("The device relay key is missing or damaged.");
        }
        var key = Hkdf.Derive(master, file.Salt, Info, Aead.KeySize);
        byte[] privatePkcs8;
        try
        {
            // The additional data must match the string used in Ensure exactly, or every existing
            // key stops opening.
            privatePkcs8 = Aead.Open(key, file.Nonce, file.WrappedPrivateKey, Utf8.Bytes($"prisara/v1/relay-key|{file.DeviceId}"));
        }
        catch (CryptographicException)
        {
            // The CryptographicException is not kept as inner, so callers see only that
            // authentication failed.
            throw new InvalidOperationException("The device relay key failed authentication.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        try
        {
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(privatePkcs8, out _);
            // The public key comes from the file, not from the imported private key, so the two
            // are not checked against each other here.
            return new RelayIdentity(rsa, file.DeviceId, file.PublicKeySpki);
        }
        finally
        {
            // The plaintext private key is wiped even when the import throws.
            CryptographicOperations.ZeroMemory(privatePkcs8);
        }
    }

    private sealed class RelayFile
    {
        public int V { get; set; } = 1;
        public string DeviceId { get; set; } = "";
        public byte[] Salt { get; set; } = [];
        public byte[] Nonce { get; set; } = [];
        public byte[] WrappedPrivateKey { get; set; } = [];
        public byte[] PublicKeySpki { get; set; } = [];
        public string CreatedUtc { get; set; } = "";
    }
}
