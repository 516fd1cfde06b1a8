/*
 * Provides the Trust namespace's shared helpers for lowercase hex, SHA-256 digests of text and
 * JSON settings, plus a health report that gathers named status items, derives an overall level
 * and renders them as aligned text.
 */
using System.Linq;
using System.Text.Json;

namespace Prisara.Core.Trust;

internal static class TrustJson
{
    /// <summary>
    /// Lowercases the hex, so bytes {0xAB, 0x01} become "ab01".
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    public static string Sha256Hex(string text)
        => Hex(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Writes camelCase property names but reads them case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}

public sealed record HealthItem(string Name, HealthLevel Level, string Detail);

/// <summary>Readiness/status report; the overall level is the worst item's level.</summary>
public sealed class HealthReport
{
    public DateTimeOffset CheckedAt { get; init; }
    public List<HealthItem> Items { get; } = new();

    /// <summary>
    /// An empty report counts as Ok; otherwise Max picks the highest HealthLevel value among the
    /// items.
    /// </summary>
    public HealthLevel Overall => Items.Count == 0 ? HealthLevel.Ok
        : Items.Max(i => i.Level);

    public void Add(string name, HealthLevel level, string detail) =>
        Items.Add(new HealthItem(name, level, detail));

    public string ToText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var item in Items)
        {
            // Every level other than Ok or Warn renders as "BAD ". Each mark is four characters
            // wide so the columns line up.
            string mark = item.Level switch
            {
                HealthLevel.Ok => "ok  ",
                HealthLevel.Warn => "WARN",
                _ => "BAD ",
            };
            // Pads the name to 14 characters; a longer name pushes the detail to the right.
            sb.AppendLine($"  {mark}  {item.Name,-14} {item.Detail}");
        }
        sb.Append($"overall: {Overall}");
        return sb.ToString();
    }
}
