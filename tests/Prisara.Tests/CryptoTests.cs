using System.Security.Cryptography;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Tests;

public class CryptoTests
{
    [Fact]
    public void ProfileKeyIsCreatedAndUnlockedOnlyByItsUserKey()
    {
        using var dir = new TempDir();
        var paths = new DataPaths(dir.Path, "alice");
        // Create writes the keystore once. A second Create on the same paths throws rather than
        // replacing the key.
        Keystore.Create(paths, "1234");

        Assert.True(Keystore.Exists(paths));
        var master = Keystore.Unlock(paths, "1234");
        Assert.Equal(32, master.Length);
        // Unlocking twice must give the same 32 bytes, so the master is stored and recovered
        // rather than drawn fresh on each unlock.
        Assert.Equal(master, Keystore.Unlock(paths, "1234"));
        Assert.Throws<InvalidUserKeyException>(() => Keystore.Unlock(paths, "4321"));
        Assert.Throws<InvalidOperationException>(() => Keystore.Create(paths, "1234"));
    }

    [Fact]
    public void ProfileDataOpensOnlyForItsPurposeAndMaster()
    {
        var master = RandomNumberGenerator.GetBytes(32);
        // The purpose string is bound into the sealed bytes, so opening under another purpose or
        // another master fails.
        var sealedBytes = ProfileDataCipher.Protect(master, "news-sources", "feeds"u8);

        Assert.Equal("feeds"u8.ToArray(), ProfileDataCipher.Open(master, "news-sources", sealedBytes));
        Assert.ThrowsAny<CryptographicException>(() => ProfileDataCipher.Open(master, "game-saves", sealedBytes));
        Assert.ThrowsAny<CryptographicException>(() => ProfileDataCipher.Open(RandomNumberGenerator.GetBytes(32), "news-sources", sealedBytes));
        // Flipping one bit of the last byte must fail authentication rather than return altered
        // plaintext.
        sealedBytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => ProfileDataCipher.Open(master, "news-sources", sealedBytes));
    }

    [Fact]
    public void PinKdfRefusesUnknownTagsAndAgreesAcrossItsCallShapes()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // The two-argument form uses the "argon2id-v19-p4" tag. An unknown tag throws instead of
        // falling back.
        Assert.Equal(PinKdf.Derive("secret", salt), PinKdf.Derive("secret", "argon2id-v19-p4", salt));
        Assert.NotEqual(PinKdf.Derive("secret", salt), PinKdf.Derive("secret!", salt));
        Assert.Throws<CryptographicException>(() => PinKdf.Derive("secret", "pbkdf2-sha256", salt));
    }

    [Fact]
    public void ResolveUnderKeepsPathsInsideTheRoot()
    {
        using var dir = new TempDir();
        // Forward slashes in the relative path become platform separators. Traversal, rooted and
        // empty paths give null.
        Assert.Equal(System.IO.Path.Combine(dir.Path, "profiles", "a", "doc.json"), SafeNames.ResolveUnder(dir.Path, "profiles/a/doc.json"));
        Assert.Null(SafeNames.ResolveUnder(dir.Path, "../outside.json"));
        Assert.Null(SafeNames.ResolveUnder(dir.Path, "/etc/passwd"));
        Assert.Null(SafeNames.ResolveUnder(dir.Path, ""));
    }
}
