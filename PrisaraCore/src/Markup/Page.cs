/*
 * Holds a parsed page as an ordered list of typed blocks, with shop products attached to shop
 * blocks, and turns it into a plain-text view. Render first writes a header: site, title, an
 * underline, and name-verification and ownership lines. It then writes one or more lines per
 * block, chosen by its Kind. Blob blocks print their text only when the caller lists their id in
 * unlocked and supplies the text in texts; otherwise they print a sealed placeholder.
 */
namespace Prisara.Core.Markup;

/// <summary>
/// One item in a shop block. PriceSats is shown both as sats and as BTC. BlobId, when set, is
/// printed as a sealed file reference.
/// </summary>
public sealed class ProductInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public required long PriceSats { get; init; }
    public string? BlobId { get; init; }
}

/// <summary>
/// Holds fields for every block kind, and each kind reads only some of them in Render. For example,
/// Shop reads Text, Address, Testnet and Products, while Blob reads Id, Mime and Bytes. Products
/// defaults to an empty array, so an unset shop lists no items.
/// </summary>
public sealed class PageBlock
{
    public BlockKind Kind { get; init; }
    public string? Text { get; set; }
    public string? Id { get; set; }
    public string? Mime { get; set; }
    public string? Html { get; set; }
    public string? Publisher { get; set; }
    public string? Site { get; set; }
    public string? Space { get; set; }
    public string? Token { get; set; }
    public int Bytes { get; set; }
    public IReadOnlyList<ProductInfo> Products { get; set; } = Array.Empty<ProductInfo>();
    public bool Protected { get; set; }
    public int Level { get; set; }
    public string? Address { get; set; }
    public bool Testnet { get; set; }
}

public sealed class PageView
{
    public required string Site { get; init; }
    public required string Title { get; init; }
    public required List<PageBlock> Blocks { get; init; }

    /// Text rendering. Sealed blocks stay redacted unless their id is listed
    /// as unlocked.
    public string Render(string address, bool verified, IReadOnlySet<string> unlocked,
        IReadOnlyDictionary<string, string> texts, bool owned = false, string? ownerId = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"jttp://{Site}/");
        sb.AppendLine(Title);
        // The underline is the title length plus 12, clamped to 24..72: a 5-char title gets 24
        // dashes, a 30-char title 42, and a 100-char title 72.
        sb.AppendLine(new string('─', Math.Min(72, Math.Max(24, Title.Length + 12))));
        sb.AppendLine(verified
            ? "name: verified (registry + TXT proof)"
            : "name: unverified (no _prisara TXT proof)");
        // ownerId is printed as given, so an owned page with a null ownerId shows an empty owner
        // field.
        sb.AppendLine(owned
            ? $"owner: {ownerId} · paid title · badge active"
            : "owner: no paid title (name can be created and closed, not traded)");
        sb.AppendLine();
        // Blocks are written in list order, and a Kind matched by no case writes nothing.
        foreach (var block in Blocks)
        {
            switch (block.Kind)
            {
                case BlockKind.Heading:
                    // Level is clamped to 1..4 marks, so level 0 prints "#" and level 7 prints
                    // "####".
                    sb.AppendLine(new string('#', Math.Clamp(block.Level, 1, 4)) + " " + block.Text);
                    break;
                case BlockKind.Paragraph:
                    sb.AppendLine(block.Text);
                    break;
                case BlockKind.Code:
                    // Replacing each newline with newline-plus-indent prefixes every line of the
                    // block, not just the first. A null Text prints only the prefix.
                    sb.AppendLine("    " + block.Text?.Replace("\n", "\n    "));
                    break;
                case BlockKind.Quote:
                    sb.AppendLine("  │ " + block.Text?.Replace("\n", "\n  │ "));
                    break;
                case BlockKind.Divider:
                    sb.AppendLine(new string('·', 40));
                    break;
                case BlockKind.Button:
                    sb.AppendLine($"[ {block.Text} ]  (native action)");
                    break;
                case BlockKind.File:
                    sb.AppendLine($"[ file {block.Id} · {block.Mime} · {block.Bytes} B ]  sealed attachment");
                    break;
                case BlockKind.Image:
                    sb.AppendLine($"[ image {block.Id ?? "(remote)"} · {block.Text ?? ""} ]");
                    break;
                case BlockKind.Html:
                    sb.AppendLine("[ inline html/svg visual · scripts and external requests removed ]");
                    break;
                case BlockKind.Ad:
                    sb.AppendLine($"[ AD · {block.Publisher} · {block.Space} · NCKL ]");
                    break;
                case BlockKind.Game:
                    sb.AppendLine($"[ game {block.Id} · {block.Text} · WebAssembly sandbox · {block.Bytes} B ]  press play in the browser");
                    break;
                case BlockKind.Shop:
                    sb.AppendLine($"[ shop {block.Text} · pays to {block.Address}{(block.Testnet ? " · TESTNET, no real money" : "")} ]");
                    foreach (var product in block.Products)
                    {
                        // Each product prints its price twice, adds the sealed file id only when
                        // BlobId is set, and adds a description line only when the description is
                        // non-empty.
                        sb.AppendLine($"    {product.Name} · {BtcAmount.Sats(product.PriceSats)} sats ({BtcAmount.Btc(product.PriceSats)} BTC)" +
                            (product.BlobId is null ? "" : $" · sealed file {product.BlobId}"));
                        if (product.Description.Length > 0) sb.AppendLine("        " + product.Description);
                    }
                    sb.AppendLine("    Prisara cannot see payments; the seller confirms them and hands over any access key.");
                    break;
                case BlockKind.Blob:
                    // An unlocked id with no entry in texts prints only the UNLOCKED header and a
                    // blank line.
                    if (unlocked.Contains(block.Id!))
                    {
                        sb.AppendLine($"[ {block.Id} · UNLOCKED · {block.Mime} ]");
                        if (texts.TryGetValue(block.Id!, out var t)) sb.AppendLine("    " + t.Replace("\n", "\n    "));
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.AppendLine($"[ {block.Id} · sealed · {block.Mime} · {block.Bytes} B ]");
                        // A sealed block shows the command needed to unlock it instead of its
                        // content.
                        sb.AppendLine($"    unlock: prisara unlock {block.Id} --pin <pin>");
                        sb.AppendLine();
                    }
                    break;
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Article metadata; Render's output does not include these fields.
    /// </summary>
    public string Headline { get; init; } = "";
    public string Author { get; init; } = "";
    public string Published { get; init; } = "";
    public string Location { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}
