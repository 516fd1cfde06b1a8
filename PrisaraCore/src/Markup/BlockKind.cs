namespace Prisara.Core.Markup;

/// <summary>What a page block is; SealedPage binds the name into its AAD, so each kind has one spelling.</summary>
public enum BlockKind
{
    Heading,
    Paragraph,
    Code,
    Quote,
    Divider,
    Blob,
    File,
    Game,
    Button,
    Image,
    Html,
    Ad,
    Shop,
}

/// <summary>Which bitcoin network an address belongs to.</summary>
public enum BitcoinNetwork
{
    Mainnet,
    Testnet,
}
