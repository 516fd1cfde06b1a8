namespace Prisara.Core.Markup;

/// <summary>Which bitcoin network a Base58 address belongs to.</summary>
public readonly record struct BitcoinAddressInfo(BitcoinNetwork Network, string Kind);
