using System.Security.Cryptography;

namespace Prisara.Core.Identity;

/// <summary>
/// The 8-digit contact-card transfer code: six seed digits followed by two mod-97 check digits
/// (ISO 7064, as IBANs use), so most typing errors are caught.
/// </summary>
public static class ShortCode
{
    public const int Length = 8;
    private const int SeedDigits = Length - 2;
    private const int Modulus = 97;

    /// <summary>The code for a six-digit seed (000000–999999).</summary>
    public static string Create(int seed)
    {
        if (seed is < 0 or >= 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(seed), "The seed must be a six-digit number.");
        // The check digits make the eight-digit number equal 1 mod 97; e.g. seed 0 gives check 98
        // and code "00000098".
        var check = Modulus + 1 - seed * 100 % Modulus;
        return seed.ToString("D" + SeedDigits) + check.ToString("D2");
    }

    /// <summary>A fresh random code.</summary>
    public static string Create() => Create(RandomNumberGenerator.GetInt32(1_000_000));

    /// <summary>
    /// The code for display — "12345678" becomes "1234 5678". Inputs other than eight digits come
    /// back unchanged, so invalid input still looks wrong on screen.
    /// </summary>
    public static string Format(string code)
    {
        var digits = NormalizeDigits(code);
        return digits is { Length: Length } ? $"{digits[..4]} {digits[4..]}" : code;
    }

    /// <summary>Validity only — <see cref="TryParse"/> also returns the code and the reason.</summary>
    public static bool IsValid(string input) => TryParse(input, out _, out _);

    /// <summary>
    /// Accepts the separators space, no-break space and hyphen, or none, so display and typing
    /// formats round-trip.
    /// </summary>
    public static bool TryParse(string input, out string code, out string error)
    {
        code = "";
        var digits = NormalizeDigits(input ?? "");
        if (digits.Length != Length)
        {
            error = $"A short code is exactly {Length} digits.";
            return false;
        }
        // Eight digits fit in a long, and NormalizeDigits already guarantees digits only.
        if (long.Parse(digits) % Modulus != 1)
        {
            error = "The short code check digits are invalid.";
            return false;
        }
        code = digits;
        error = "";
        return true;
    }

    private static string NormalizeDigits(string input)
    {
        Span<char> digits = stackalloc char[Length];
        var count = 0;
        foreach (var character in input)
        {
            switch (character)
            {
                case ' ' or '\u00A0' or '-':
                    continue;
                default:
                    // Any other character makes the whole input invalid, not just skipped.
                    if (character is < '0' or > '9') return "";
                    // A ninth digit returns empty at once, before it would overflow the
                    // eight-character buffer.
                    if (count == Length) return "";
                    digits[count++] = character;
                    break;
            }
        }
        return count == Length ? new string(digits) : "";
    }
}
