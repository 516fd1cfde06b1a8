/*
 * Formats satoshi amounts as BTC strings with eight decimals or grouped whole numbers, and builds
 * bitcoin: payment URIs from them.
 */
using System.Globalization;

namespace Prisara.Core.Markup;

/// <summary>bitcoin:&lt;address&gt; amount/label/message BIP21 payment-URI builder.</summary>
public static class BtcAmount
{
    public const long SatsPerBtc = 100_000_000;
    public const long MaxSats = 2_100_000_000_000_000; // 21,000,000 BTC

    /// <summary>"x.xxxxxxxx" — zero-padded to 8 decimals.</summary>
    public static string Btc(long sats) =>
        string.Create(CultureInfo.InvariantCulture, $"{sats / SatsPerBtc}.{sats % SatsPerBtc:D8}");

    /// <summary>"1,234,567"</summary>
    public static string Sats(long sats) => sats.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>bitcoin:&lt;address&gt;?amount=x.xxxxxxxx&label=..&message=... (BIP21).</summary>
    public static string PaymentUri(string address, long sats, string? label = null, string? message = null)
    {
        var uri = new System.Text.StringBuilder("bitcoin:").Append(address)
            .Append("?amount=").Append(Btc(sats).TrimEnd('0').TrimEnd('.'));
        // Blank labels and messages are left out; others are percent-escaped.
        if (!string.IsNullOrWhiteSpace(label)) uri.Append("&label=").Append(Uri.EscapeDataString(label));
        if (!string.IsNullOrWhiteSpace(message)) uri.Append("&message=").Append(Uri.EscapeDataString(message));
        return uri.ToString();
    }
}
