/*
 * Converts between raw bytes and bech32m text: a human-readable part, a '1' separator, 5-bit data
 * words drawn from Charset, and a six-character checksum. Encode regroups bytes into 5-bit words
 * with padding, then Checksum runs Polymod over the expanded prefix and the words. TryDecode
 * checks length, characters, case and the separator, maps each character back to a 5-bit value,
 * and requires Polymod to equal Bech32mConstant. It then drops the six checksum values and
 * regroups the rest into bytes without padding. Encode throws on bad input, while TryDecode
 * reports the problem as an error string.
 */
namespace Prisara.Core.Identity;

public static class Bech32m
{
    private const string Charset = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";
    /// <summary>
    /// Polymod XORs in one of these for each of the five state bits shifted out of the top on every
    /// step.
    /// </summary>
    private static readonly uint[] Generator = [0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3];
    /// <summary>
    /// Checksum XORs this into the state, so Polymod over a valid string's prefix, data and
    /// checksum comes out exactly equal to it.
    /// </summary>
    private const uint Bech32mConstant = 0x2bc830a3;
    private const int MaxLength = 90;

    public static string Encode(string humanReadablePart, ReadOnlySpan<byte> data)
    {
        if (!IsValidHrp(humanReadablePart))
            throw new ArgumentException("Invalid bech32m human-readable part.", nameof(humanReadablePart));

        // Padding fills the last word. For example, 21 bytes are 168 bits, which make 33 full
        // words plus 3 leftover bits, so 34 words. A "kb" string is then 2 + 1 + 34 + 6 = 43
        // characters.
        var words = ConvertBits(data, 8, 5, pad: true);
        var text = humanReadablePart + "1" + WordsToString(words) + Checksum(humanReadablePart, words);
        // The length is checked on the finished string, so oversize data throws rather than being
        // truncated.
        if (text.Length > MaxLength) throw new ArgumentException($"Bech32m strings are limited to {MaxLength} characters.", nameof(data));
        return text;
    }

    public static bool TryDecode(string text, out string humanReadablePart, out byte[] data, out string error)
    {
        humanReadablePart = "";
        data = [];
        error = "";
        if (string.IsNullOrEmpty(text))
        {
            error = "The address is empty.";
            return false;
        }
        if (text.Length > MaxLength)
        {
            error = $"Bech32m strings are limited to {MaxLength} characters.";
            return false;
        }

        bool hasLower = false, hasUpper = false;
        foreach (var character in text)
        {
            // Only printable ASCII from '!' to '~' passes, so spaces and non-ASCII characters
            // fail.
            if (character is < '!' or > '~')
            {
                error = "The address contains an invalid character.";
                return false;
            }
            if (character is >= 'a' and <= 'z') hasLower = true;
            if (character is >= 'A' and <= 'Z') hasUpper = true;
        }
        // A string in all upper case is accepted and lowercased below. Only a mix of cases is
        // refused.
        if (hasLower && hasUpper)
        {
            error = "Mixed-case addresses are not valid bech32m.";
            return false;
        }

        var normalized = text.ToLowerInvariant();
        // The last '1' is the separator, because Charset has no '1' but the prefix may contain
        // one. The separator must not be first, so the prefix is non-empty, and at least six
        // checksum characters must follow it.
        var separator = normalized.LastIndexOf('1');
        if (separator < 1 || separator + 7 > normalized.Length)
        {
            error = "The address has no valid separator.";
            return false;
        }
        var hrp = normalized[..separator];
        if (hrp.Length + 7 > MaxLength)
        {
            error = "The address is too long.";
            return false;
        }

        var values = new byte[normalized.Length - separator - 1];
        for (var i = 0; i < values.Length; i++)
        {
            var value = Charset.IndexOf(normalized[separator + 1 + i]);
            if (value < 0)
            {
                error = "The address contains a character outside the bech32m alphabet.";
                return false;
            }
            values[i] = (byte)value;
        }

        var hrpExpanded = HrpExpand(hrp);
        // This checks the checksum characters together with the data, over the same expanded
        // prefix Encode used.
        if (Polymod(hrpExpanded, values) != Bech32mConstant)
        {
            error = "The address checksum is invalid.";
            return false;
        }

        // Drops the six checksum values and regroups without padding. For example, 34 words are
        // 170 bits, giving 21 bytes with 2 leftover bits that must be zero.
        if (!TryConvertBits(values[..^6], 5, 8, out var decoded))
        {
            error = "The address payload is malformed.";
            return false;
        }

        humanReadablePart = hrp;
        data = decoded;
        return true;
    }

    private static string Checksum(string hrp, ReadOnlySpan<byte> words)
    {
        // The trailing six zero slots stand in for the checksum positions before Polymod runs.
        var values = new byte[hrp.Length * 2 + 1 + words.Length + 6];
        var prefix = HrpExpand(hrp);
        prefix.CopyTo(values, 0);
        words.CopyTo(values.AsSpan(prefix.Length));
        var constant = Polymod(values) ^ Bech32mConstant;
        var result = new char[6];
        for (var i = 0; i < 6; i++)
            result[i] = Charset[(int)((constant >> (5 * (5 - i))) & 31)];
        return new string(result);
    }

    private static byte[] HrpExpand(string hrp)
    {
        // The output holds the high 3 bits of each character, then a zero at index hrp.Length,
        // then the low 5 bits. For example, 'k' (107) gives 3 and 11.
        var output = new byte[hrp.Length * 2 + 1];
        for (var i = 0; i < hrp.Length; i++)
        {
            output[i] = (byte)(hrp[i] >> 5);
            output[hrp.Length + 1 + i] = (byte)(hrp[i] & 31);
        }
        return output;
    }

    private static uint Polymod(ReadOnlySpan<byte> hrpExpanded, ReadOnlySpan<byte> words)
    {
        var values = new byte[hrpExpanded.Length + words.Length];
        hrpExpanded.CopyTo(values);
        words.CopyTo(values.AsSpan(hrpExpanded.Length));
        return Polymod(values);
    }

    private static uint Polymod(ReadOnlySpan<byte> values)
    {
        uint checksum = 1;
        foreach (var value in values)
        {
            // These are the five bits above the 25 that the shift keeps.
            var top = checksum >> 25;
            checksum = ((checksum & 0x1ffffff) << 5) ^ value;
            for (var i = 0; i < 5; i++)
                if (((top >> i) & 1) != 0)
                    checksum ^= Generator[i];
        }
        return checksum;
    }

    private static string WordsToString(ReadOnlySpan<byte> words)
    {
        var chars = new char[words.Length];
        for (var i = 0; i < words.Length; i++) chars[i] = Charset[words[i]];
        return new string(chars);
    }

    private static byte[] ConvertBits(ReadOnlySpan<byte> data, int fromBits, int toBits, bool pad)
    {
        if (!TryConvertBits(data, fromBits, toBits, pad, out var result))
            throw new ArgumentException("The value cannot be converted to bech32m groups.");
        return result;
    }

    private static bool TryConvertBits(ReadOnlySpan<byte> data, int fromBits, int toBits, out byte[] result)
        => TryConvertBits(data, fromBits, toBits, false, out result);

    private static bool TryConvertBits(ReadOnlySpan<byte> data, int fromBits, int toBits, bool pad, out byte[] result)
    {
        var output = new List<byte>(data.Length * 8 / toBits + 1);
        var accumulator = 0;
        var bits = 0;
        var maxValue = (1 << toBits) - 1;
        // The mask bounds the accumulator to fromBits + toBits - 1 bits, enough for unflushed bits
        // plus one new value, so the shifts cannot overflow an int.
        var mask = (1 << (fromBits + toBits - 1)) - 1;

        foreach (var value in data)
        {
            if ((value >> fromBits) != 0)
            {
                result = [];
                return false;
            }
            accumulator = ((accumulator << fromBits) | value) & mask;
            bits += fromBits;
            while (bits >= toBits)
            {
                bits -= toBits;
                output.Add((byte)((accumulator >> bits) & maxValue));
            }
        }

        // With padding, leftover bits are left-aligned into a final zero-filled word. Without it,
        // conversion fails if a whole input group remains or any leftover bit is set.
        if (pad)
        {
            if (bits > 0) output.Add((byte)((accumulator << (toBits - bits)) & maxValue));
        }
        else if (bits >= fromBits || ((accumulator << (toBits - bits)) & maxValue) != 0)
        {
            result = [];
            return false;
        }

        result = [.. output];
        return true;
    }

    private static bool IsValidHrp(string hrp)
    {
        // The prefix must be non-empty and leave room for the '1' and six checksum characters. It
        // must also contain no uppercase, since the data characters are lowercase and mixed case
        // would fail TryDecode.
        if (string.IsNullOrEmpty(hrp) || hrp.Length + 7 > MaxLength) return false;
        foreach (var character in hrp)
            if (character is < '!' or > '~' or (>= 'A' and <= 'Z')) return false;
        return true;
    }
}
