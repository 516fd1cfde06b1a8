/*
 * Checks whether a string is a Bitcoin address and, if so, reports its network and address type,
 * or returns null. Parse screens length and characters, then sends strings starting with bc1 or
 * tb1 (any case) to the bech32 path and all others to the Base58 path. The Base58 path rebuilds a
 * 25-byte payload and verifies a double-SHA-256 checksum. The bech32 path verifies a BCH checksum
 * through HrpExpand and Polymod and regroups the witness program with ConvertBits.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Prisara.Core.Markup;

/// <summary>
/// Offline Bitcoin address validator — decodes the encoding and verifies its checksum
/// (Base58Check for Legacy/Nested-SegWit, bech32/bech32m for the Bech32 family) while
/// classifying the network and address type. Detection only: no address derivation, no
/// network access.
/// </summary>
public static class BitcoinAddress
{
    const string Base58Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    const string Bech32Charset = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

    public const int MaxLength = 90;

    /// <summary>Validates and classifies a candidate. Returns null unless the encoding AND
    /// its checksum successfully verify.</summary>
    public static BitcoinAddressInfo? Parse(string? address)
    {
        // Strings shorter than 14 or longer than 90 characters are rejected before any decoding.
        if (string.IsNullOrEmpty(address) || address.Length < 14 || address.Length > MaxLength) return null;
        // No control / whitespace / non-ASCII characters.
        if (address.Any(c => c > 126 || c < 33)) return null;
        var lower = address.ToLowerInvariant();
        // The prefix test ignores case, but ParseSegwit still rejects mixed-case strings.
        if (lower.StartsWith("bc1", StringComparison.Ordinal) || lower.StartsWith("tb1", StringComparison.Ordinal))
            return ParseSegwit(address);
        return ParseBase58(address);
    }

    static BitcoinAddressInfo? ParseBase58(string address)
    {
        var num = BigInteger.Zero;
        foreach (var c in address)
        {
            var v = Base58Alphabet.IndexOf(c);
            if (v < 0) return null;
            num = num * 58 + v;
        }
        // Big-endian magnitude bytes, then one zero byte per leading '1'.
        var numBytes = num.ToByteArray(isUnsigned: true, isBigEndian: true);
        // Each leading '1' stands for a zero byte that the big-integer value cannot keep.
        var leadingZeros = address.TakeWhile(c => c == '1').Count();
        var decoded = new byte[leadingZeros + numBytes.Length];
        numBytes.CopyTo(decoded, leadingZeros);
        // A zero value would still yield one magnitude byte, so only the leading-zero bytes are
        // kept.
        if (num.IsZero) decoded = new byte[leadingZeros];
        // 25 bytes means one version byte, a 20-byte hash and a 4-byte checksum.
        if (decoded.Length != 25) return null;

        // The checksum is the first four bytes of SHA-256 applied twice to the version byte and
        // hash.
        var checksum = SHA256.HashData(SHA256.HashData(decoded.AsSpan(0, 21)))[..4];
        if (!CryptographicOperations.FixedTimeEquals(checksum, decoded.AsSpan(21, 4))) return null;

        return decoded[0] switch
        {
            0x00 => new BitcoinAddressInfo(BitcoinNetwork.Mainnet, "P2PKH"),
            0x05 => new BitcoinAddressInfo(BitcoinNetwork.Mainnet, "P2SH"),
            0x6F => new BitcoinAddressInfo(BitcoinNetwork.Testnet, "P2PKH"),
            0xC4 => new BitcoinAddressInfo(BitcoinNetwork.Testnet, "P2SH"),
            _ => null,
        };
    }

    static BitcoinAddressInfo? ParseSegwit(string address)
    {
        // Mixed case is never valid bech32; normalize to lowercase for decoding.
        if (address.Any(char.IsUpper) && address.Any(char.IsLower)) return null;
        var addr = address.ToLowerInvariant();
        var sep = addr.LastIndexOf('1');
        // The separator must have at least one character before it and at least six checksum
        // characters after it.
        if (sep < 1 || sep + 7 > addr.Length) return null;
        var hrp = addr[..sep];
        if (hrp != "bc" && hrp != "tb") return null;

        var data = new int[addr.Length - sep - 1];
        for (var i = 0; i < data.Length; i++)
        {
            var v = Bech32Charset.IndexOf(addr[sep + 1 + i]);
            if (v < 0) return null;
            data[i] = v;
        }

        var polymod = Polymod(HrpExpand(hrp).Concat(data));
        var witnessVersion = data[0];
        // Each character maps to 0–31, so versions 17–31 are rejected here.
        if (witnessVersion > 16) return null; // invalid witness version
        // Version 0 must produce the bech32 constant 1, and later versions the bech32m constant.
        var expected = witnessVersion == 0 ? 1u : 0x2bc830a3u;  // bech32 (v0) : bech32m (v1+)
        if (polymod != expected) return null;

        // Drops the version character and the six checksum characters. Example: P2WPKH has 32 data
        // characters, 32×5 = 160 bits, which makes exactly 20 bytes.
        var program = ConvertBits(data.AsSpan(1, data.Length - 1 - 6), from: 5, to: 8, pad: false);
        if (program is null) return null;

        string? type = (witnessVersion, program.Length) switch
        {
            (0, 20) => "P2WPKH",
            (0, 32) => "P2WSH",
            (1, 32) => "P2TR",
            _ => null,
        };
        if (type is null) return null;
        return new BitcoinAddressInfo(hrp == "bc" ? BitcoinNetwork.Mainnet : BitcoinNetwork.Testnet, type);
    }

    /// <summary>
    /// Expands the prefix into the high bits of each character, a zero separator, then the low five
    /// bits, as the checksum input.
    /// </summary>
    static IEnumerable<int> HrpExpand(string hrp)
    {
        foreach (var c in hrp) yield return c >> 5;
        yield return 0;
        foreach (var c in hrp) yield return c & 31;
    }

    static uint Polymod(IEnumerable<int> values)
    {
        uint[] generator = [0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3];
        uint chk = 1;
        foreach (var v in values)
        {
            // Takes the top five bits of the 30-bit state; each set bit selects a generator value
            // to XOR in after the shift.
            var top = chk >> 25;
            chk = ((chk & 0x1ffffff) << 5) ^ (uint)v;
            for (var i = 0; i < 5; i++)
                if (((top >> i) & 1) != 0) chk ^= generator[i];
        }
        return chk;
    }

    /// <summary>Regroup bits from group size <paramref name="from"/> to <paramref name="to"/>;
    /// null on a malformed group or non-zero padding bits.</summary>
    static byte[]? ConvertBits(ReadOnlySpan<int> data, int from, int to, bool pad)
    {
        var acc = 0;
        var bits = 0;
        var maxv = (1 << to) - 1;
        var result = new List<byte>();
        foreach (var value in data)
        {
            if (value < 0 || (value >> from) != 0) return null;
            acc = (acc << from) | value;
            bits += from;
            while (bits >= to)
            {
                bits -= to;
                result.Add((byte)((acc >> bits) & maxv));
            }
            acc &= (1 << bits) - 1;
        }
        if (pad) { if (bits > 0) result.Add((byte)((acc << (to - bits)) & maxv)); }
        else if (bits >= from || ((acc << (to - bits)) & maxv) != 0) return null;
        return [.. result];
    }
}
