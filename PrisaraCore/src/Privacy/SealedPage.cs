/*
 * Turns a rendered page into independently sealed text regions and reveals them one at a time.
 * Seal draws a fresh 32-byte seed per page and derives a region key from the session key with
 * HKDF-SHA256, using the seed as salt. Reveal derives the key again from the stored seed, so it
 * needs the same session's key. Each region's AAD binds site, region index, kind and level, so a
 * ciphertext opens only in its own slot. Render shows plaintext only for regions revealed so far
 * and masks the rest.
 */
using System.Security.Cryptography;
using System.Text;
using Prisara.Core.Crypto;
using Prisara.Core.Markup;
using Prisara.Core.Util;

namespace Prisara.Core.Privacy;

/// <summary>
/// Index counts only sealed regions from 0, and BlockIndex points back into the page's block list.
/// Kind is the lowercased BlockKind name, which Reveal parses back to rebuild the AAD.
/// </summary>
public sealed class SealedRegion
{
    public int Index { get; init; }
    public int BlockIndex { get; init; }
    public string Kind { get; init; } = "";
    public int Level { get; init; }
    public byte[] Nonce { get; init; } = [];
    public byte[] Ciphertext { get; init; } = [];
}

/// <summary>
/// A rendered page with per-region blur/reveal. The page keeps sealed blocks and
/// holds plaintext only for regions the user revealed this session.
/// </summary>
public sealed class SealedPage : IDisposable
{
    private readonly byte[] _seed;
    /// <summary>
    /// Holds plaintext of revealed regions, keyed by region Index. Only Reveal adds to it, and
    /// Dispose empties it.
    /// </summary>
    private readonly Dictionary<int, string> _revealed = new();
    private bool _disposed;

    private SealedPage(string site, string title, List<SealedRegion> regions, byte[] seed)
    {
        Site = site;
        Title = title;
        Regions = regions;
        _seed = seed;
    }

    public string Site { get; }
    public string Title { get; }
    public IReadOnlyList<SealedRegion> Regions { get; }
    public int RegionCount => Regions.Count;

    public static SealedPage Seal(PageView page, SessionSecret session)
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var regionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, session.Key.ToArray(), Aead.KeySize, seed, Utf8.Bytes("prisara/v1/regions"));
        try
        {
            var regions = new List<SealedRegion>();
            // idx advances only for sealed blocks. For example, blocks [Heading, another kind,
            // Paragraph] give regions with Index 0 and 1 and BlockIndex 0 and 2.
            var idx = 0;
            for (var blockIndex = 0; blockIndex < page.Blocks.Count; blockIndex++)
            {
                var block = page.Blocks[blockIndex];
                if (block.Text is null) continue;

                // Only reveal-worthy regions are sealed: headings and prose.
                switch (block.Kind)
                {
                    case BlockKind.Heading:
                    case BlockKind.Paragraph:
                    case BlockKind.Quote:
                    case BlockKind.Code:
                        break;
                    default:
                        continue;
                }

                var aad = Aad(page.Site, idx, block.Kind, block.Level);
                var (nonce, sealed_) = Aead.Seal(regionKey, Utf8.Bytes(block.Text), aad);
                regions.Add(new SealedRegion
                {
                    Index = idx, BlockIndex = blockIndex, Kind = block.Kind.ToString().ToLowerInvariant(),
                    Level = block.Level, Nonce = nonce, Ciphertext = sealed_,
                });
                idx++;
            }

            return new SealedPage(page.Site, page.Title, regions, seed);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(regionKey);
        }
    }

    /// <summary>
    /// Seal and Reveal must build byte-identical AAD. Both lowercase the enum name here, so the
    /// stored lowercase Kind parses back to the same string.
    /// </summary>
    private static byte[] Aad(string site, int index, BlockKind kind, int level) =>
        Utf8.Bytes($"prisara/v1/region|{site}|{index}|{kind.ToString().ToLowerInvariant()}|{level}");

    public string Reveal(int regionIndex, SessionSecret session)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Regions are found by Index, not by list position. An unknown index throws
        // KeyNotFoundException before any key is derived.
        var region = Regions.FirstOrDefault(r => r.Index == regionIndex)
            ?? throw new KeyNotFoundException($"No region {regionIndex}.");
        var regionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, session.Key.ToArray(), Aead.KeySize, _seed, Utf8.Bytes("prisara/v1/regions"));
        try
        {
            var kind = Enum.Parse<BlockKind>(region.Kind, ignoreCase: true);
            var plain = Aead.Open(regionKey, region.Nonce, region.Ciphertext, Aad(Site, region.Index, kind, region.Level));
            try
            {
                var text = Encoding.UTF8.GetString(plain);
                _revealed[region.Index] = text;
                return text;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(regionKey);
        }
    }

    public string Render()
    {
        var b = new StringBuilder();
        b.AppendLine($"jttp://{Site}/  ·  sealed page ({Regions.Count} regions)");
        b.AppendLine(Title);
        b.AppendLine(new string('─', 56));

        foreach (var region in Regions)
        {
            var label = region.Kind;
            if (_revealed.TryGetValue(region.Index, out var text))
            {
                // The displayed number is Index + 1, while the reveal hint prints the 0-based
                // Index that Reveal expects.
                b.AppendLine($"[ {region.Index + 1} · revealed {label} ]");
                b.AppendLine(text);
                b.AppendLine();
                continue;
            }

            // Headings get a shorter mask than other kinds. Neither mask depends on the text, so
            // the masked view shows no region length.
            var mask = region.Kind == "heading" ? "████████" : "▒▒▒▒▒▒▒▒▒▒▒▒";
            b.AppendLine($"[ {region.Index + 1} ] {mask}  sealed {label}  ·  reveal {region.Index}");
        }

        b.AppendLine();
        b.Append("plaintext exists only for regions you revealed; the rest is ciphertext");
        return b.ToString();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Wipes the seed and ciphertexts in place, then sets _disposed, so Reveal throws
        // ObjectDisposedException from here on.
        CryptographicOperations.ZeroMemory(_seed);
        foreach (var region in Regions) CryptographicOperations.ZeroMemory(region.Ciphertext);
        _revealed.Clear();
        _disposed = true;
    }
}
