using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Prisara.Core.Identity;

/// <summary>
/// The 60-digit symmetric safety number two people read aloud to each other. Order-independent:
/// both sides compute the identical 12×5-digit groups. It authenticates the PUBLIC identity
/// material (both addresses and both KEM keys), so nothing here touches the private side.
/// </summary>
public static partial class SafetyNumber
{
    private const string Domain = "prisara/safety/v1";
    private const int Digits = 60;
    private const int Groups = 12;
    private const int GroupSize = 5;

    /// <summary>The 60-digit safety number as 12 space-separated groups of five digits.</summary>
    public static string Compute(string addressA, string addressB, byte[] kemA, byte[] kemB)
    {
        ArgumentNullException.ThrowIfNull(kemA);
        ArgumentNullException.ThrowIfNull(kemB);
        if (!IdentityAddress.TryDecode(addressA, out var a, out var error)) throw new ArgumentException(error, nameof(addressA));
        if (!IdentityAddress.TryDecode(addressB, out var b, out error)) throw new ArgumentException(error, nameof(addressB));
        if (kemA.Length == 0 || kemB.Length == 0)
            throw new ArgumentException("Both KEM public keys are required.");

        // Sorted, so both sides hash the same bytes.
        var keyLow = CompareKeys(kemA, kemB) <= 0 ? kemA : kemB;
        var keyHigh = keyLow == kemA ? kemB : kemA;
        var addrLow = Compare(a, b) <= 0 ? a : b;
        var addrHigh = addrLow == a ? b : a;

        var domain = Encoding.UTF8.GetBytes(Domain);
        // The decoded address digests; TryDecode always yields exactly DigestSize bytes.
        var input = new byte[domain.Length + IdentityAddress.DigestSize + IdentityAddress.DigestSize + keyLow.Length + keyHigh.Length];
        var offset = 0;
        domain.CopyTo(input, offset); offset += domain.Length;
        addrLow.CopyTo(input, offset); offset += addrLow.Length;
        addrHigh.CopyTo(input, offset); offset += addrHigh.Length;
        keyLow.CopyTo(input, offset); offset += keyLow.Length;
        keyHigh.CopyTo(input, offset);
        byte[] hash;
        try
        {
            hash = SHA256.HashData(input);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }

        // The first 25 bytes of the hash, reduced mod 10^60.
        var value = new BigInteger(hash.AsSpan(0, 25), isUnsigned: true, isBigEndian: true) % BigInteger.Pow(10, Digits);
        // Leading zeros are restored so the number is always exactly 60 digits, e.g. 7 becomes 59
        // zeros then 7.
        var digits = value.ToString().PadLeft(Digits, '0');
        var result = new StringBuilder(Digits + Groups - 1);
        for (var i = 0; i < Groups; i++)
        {
            if (i > 0) result.Append(' ');
            result.Append(digits, i * GroupSize, GroupSize);
        }
        return result.ToString();
    }

    private static int CompareKeys(byte[] a, byte[] b) => Compare(a, b);
}
